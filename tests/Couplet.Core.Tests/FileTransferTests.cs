/*
 * End-to-end transfer tests through a Rig, PC to phone and phone to PC. MakeFile writes random
 * bytes so that byte comparisons catch misplaced data, and DoneAsync subscribes to Completed
 * before a transfer starts so the result is not missed. Tests set the OnChunkWritten hook to
 * tamper with a part file, cancel, or disconnect in the middle of a transfer. The checks cover
 * progress, free names, duplicate offers, hash failure, gaps, rejections, cancelling from either
 * side, resuming after a cut, and expiry. TransferListTests runs a manager with no link against a
 * state file to check that the list survives a reload.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class FileTransferTests
{
    static string MakeFile(Rig rig, string name, int size)
    {
        var path = Path.Combine(rig.Dir, name);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static Task<Transfer> DoneAsync(Rig rig, Func<Transfer, bool>? match = null)
    {
        var done = new TaskCompletionSource<Transfer>();
        // TrySetResult ignores later completions, so the first matching transfer wins; no match
        // filter means any transfer.
        rig.Sync.Files.Completed += t => { if (match?.Invoke(t) ?? true) done.TrySetResult(t); };
        return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task Pc_to_phone_skips_folders_and_reports_progress()
    {
        await using var rig = await Rig.StartAsync();
        var path = MakeFile(rig, "photo.jpg", 700_000);
        var progress = new List<long>();
        // Changed can fire from transfer work, so the list is locked; only Running updates are
        // recorded.
        rig.Sync.Files.Changed += t => { if (t.State == TransferState.Running) lock (progress) progress.Add(t.Bytes); };
        var done = DoneAsync(rig);
        // Of the three paths only the file is sent: the folder and the missing path are skipped,
        // which leaves one transfer.
        await rig.Sync.SendFilesAsync([rig.Dir, path, Path.Combine(rig.Dir, "missing")]);

        var t = await done;
        Assert.Equal((TransferState.Done, TransferDirection.ToPhone, "image/jpeg"), (t.State, t.Direction, t.Mime));
        Assert.Single(rig.Sync.Files.Transfers);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(t.FinalPath!));
        // A 700,000-byte file reports at least one progress value strictly between 0 and its size.
        Assert.Contains(progress, b => b > 0 && b < t.Size);
        // Sending leaves the source file in place.
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task Phone_to_pc_lands_in_the_received_folder_under_a_free_name()
    {
        await using var rig = await Rig.StartAsync();
        Directory.CreateDirectory(rig.Settings.ReceivedFolder);
        // This takes the name, so the incoming file must land as "notes (1).txt".
        File.WriteAllText(Path.Combine(rig.Settings.ReceivedFolder, "notes.txt"), "other content");
        var path = MakeFile(rig, "notes.txt", 600_000);
        var done = DoneAsync(rig);
        var id = await rig.Phone.SendFileAsync(path);

        var t = await done;
        Assert.Equal((id, TransferState.Done), (t.Id, t.State));
        Assert.Equal(Path.Combine(rig.Settings.ReceivedFolder, "notes (1).txt"), t.FinalPath);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(t.FinalPath!));
        await rig.Phone.WaitForAsync("sync.file.accept", m => m.S("id") == id);
        var reply = await rig.Phone.WaitForAsync("sync.file.done", m => m.S("id") == id);
        Assert.True(reply.GetProperty("ok").GetBoolean());
        // A successful receive leaves no part file behind.
        Assert.Empty(Directory.GetFiles(rig.Settings.ReceivedFolder, "*.part"));

        // The same file offered again is answered done at once, with no accept and no channel.
        var again = await rig.Phone.SendFileAsync(path);
        var dup = await rig.Phone.WaitForAsync("sync.file.done", m => m.S("id") == again);
        // The duplicate answer carries the path of the earlier copy, and the accept count below
        // stays at 1.
        Assert.Equal(t.FinalPath, dup.S("path"));
        Assert.Equal(1, rig.Phone.Received.Count(m => m.S("t") == "sync.file.accept"));
    }

    [Fact]
    public async Task A_hash_mismatch_fails_and_keeps_the_bytes()
    {
        await using var rig = await Rig.StartAsync();
        var path = MakeFile(rig, "a.bin", 1000);
        // After a chunk is written, its first byte is inverted, so the finished file no longer
        // matches the offered hash.
        rig.Sync.Files.OnChunkWritten = t =>
        {
            using var f = new FileStream(t.PartPath!, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            f.WriteByte((byte)~f.ReadByte());
        };
        var done = DoneAsync(rig);
        await rig.Phone.SendFileAsync(path);

        var t = await done;
        Assert.Equal((TransferState.Failed, "hash"), (t.State, t.Error));
        // On a hash failure FinalPath points at the part file, which keeps all 1000 bytes.
        Assert.EndsWith(".part", t.FinalPath);
        Assert.Equal(1000, new FileInfo(t.FinalPath!).Length);
        var reply = await rig.Phone.WaitForAsync("sync.file.done");
        Assert.Equal("hash", reply.S("error"));
    }

    [Fact]
    public async Task A_gap_in_the_chunks_is_not_written()
    {
        await using var rig = await Rig.StartAsync();
        var path = MakeFile(rig, "a.bin", 600_000);
        // After the first chunk the part file loses its bytes, so the next chunk would leave a hole.
        rig.Sync.Files.OnChunkWritten = t => { rig.Sync.Files.OnChunkWritten = null; File.WriteAllBytes(t.PartPath!, []); };
        var id = await rig.Phone.SendFileAsync(path);
        // The transfer stops in Waiting instead of writing past the end of the emptied file.
        await Rig.Until(() => rig.Sync.Files.Get(id)?.State == TransferState.Waiting);
        Assert.Equal(0, new FileInfo(rig.Sync.Files.Get(id)!.PartPath!).Length);
    }

    [Fact]
    public async Task The_phone_rejects_for_space_or_declines()
    {
        await using var rig = await Rig.StartAsync();
        // With AutoAccept off the phone sends no answers, so the test sends its own.
        rig.Phone.AutoAccept = false;
        var full = await rig.Sync.Files.SendFileAsync(MakeFile(rig, "a.bin", 10));
        var no = await rig.Sync.Files.SendFileAsync(MakeFile(rig, "b.bin", 10));
        await rig.Phone.SendAsync(new { t = "sync.file.reject", id = full.Id, reason = "space" });
        await rig.Phone.SendAsync(new { t = "sync.file.reject", id = no.Id, reason = "user" });
        await Rig.Until(() => !full.IsActive && !no.IsActive);
        // A rejection for "space" fails with that error; one for "user" counts as Declined.
        Assert.Equal((TransferState.Failed, "space"), (full.State, full.Error));
        Assert.Equal(TransferState.Declined, no.State);
    }

    [Fact]
    public async Task Cancel_from_the_pc_tells_the_phone_and_drops_the_part_file_and_from_the_phone_ends_it()
    {
        await using var rig = await Rig.StartAsync();
        Transfer? incoming = null;
        rig.Sync.Files.OnChunkWritten = t =>
        {
            // Clearing the hook first makes it run for the first chunk only; the cancel task is
            // not awaited inside the hook.
            rig.Sync.Files.OnChunkWritten = null;
            incoming = t;
            _ = rig.Sync.Files.CancelAsync(t.Id);
        };
        var id = await rig.Phone.SendFileAsync(MakeFile(rig, "a.bin", 600_000));
        await rig.Phone.WaitForAsync("sync.file.cancel", m => m.S("id") == id);
        // Cancelling an incoming transfer from the PC deletes its part file.
        Assert.Equal(TransferState.Cancelled, incoming!.State);
        Assert.False(File.Exists(incoming.PartPath));

        rig.Phone.AutoAccept = false;
        var outgoing = await rig.Sync.Files.SendFileAsync(MakeFile(rig, "b.bin", 10));
        await rig.Phone.SendAsync(new { t = "sync.file.cancel", id = outgoing.Id });
        await Rig.Until(() => outgoing.State == TransferState.Cancelled);
    }

    [Fact]
    public async Task An_outgoing_transfer_cut_off_waits_and_resumes_from_the_phone_offset_and_a_queued_one_is_offered()
    {
        await using var rig = await Rig.StartAsync();
        rig.Phone.AutoAccept = false;
        var path = MakeFile(rig, "big.bin", 700_000);
        var t = await rig.Sync.Files.SendFileAsync(path);
        await rig.Phone.WaitForAsync("sync.file.offer");
        // The test accepts by hand at offset 0 to start the send.
        await rig.Phone.SendAsync(new { t = "sync.file.accept", id = t.Id, offset = 0 });
        await Rig.Until(() => t.State == TransferState.Running);
        await rig.Phone.DisconnectAsync();
        // A cut-off transfer goes to Waiting, not Failed.
        await Rig.Until(() => t.State == TransferState.Waiting);
        // A file sent while the phone is away is offered once it is back.
        var later = await rig.Sync.Files.SendFileAsync(MakeFile(rig, "later.bin", 1000));
        // A send while no phone is connected stays Queued.
        Assert.Equal(TransferState.Queued, later.State);

        // The phone kept the first 300,000 bytes.
        Directory.CreateDirectory(rig.Phone.FilesDir);
        // The phone resumes from a part file named after the transfer id; the 300,000 bytes kept
        // here become the offset of its accept.
        File.WriteAllBytes(Path.Combine(rig.Phone.FilesDir, t.Id + ".part"), File.ReadAllBytes(path)[..300_000]);
        rig.Phone.AutoAccept = true;
        var done = DoneAsync(rig);
        await rig.ConnectAsync();
        await done;
        await Rig.Until(() => t.State == TransferState.Done && later.State == TransferState.Done);
        // Three offers: the first, the re-offer of the cut-off transfer after reconnecting, and
        // the queued one.
        Assert.Equal(3, rig.Count("sync.file.offer"));
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(t.FinalPath!));
    }

    [Fact]
    public async Task An_incoming_transfer_cut_off_resumes_from_its_part_file_when_offered_again()
    {
        await using var rig = await Rig.StartAsync();
        var path = MakeFile(rig, "big.bin", 900_000);
        // Disconnect after the first chunk only, since the hook clears itself.
        rig.Sync.Files.OnChunkWritten = t => { rig.Sync.Files.OnChunkWritten = null; _ = rig.Phone.DisconnectAsync(); };
        var id = await rig.Phone.SendFileAsync(path);
        await Rig.Until(() => rig.Sync.Files.Get(id)?.State == TransferState.Waiting);
        var kept = new FileInfo(rig.Sync.Files.Get(id)!.PartPath!).Length;
        // Some bytes but not all of the 900,000 were kept.
        Assert.InRange(kept, 1, 899_999);

        var done = DoneAsync(rig);
        await rig.ConnectAsync();
        var t = await done;
        Assert.Equal(TransferState.Done, t.State);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(t.FinalPath!));
        var accept = await rig.Phone.WaitForAsync("sync.file.accept", m => m.GetProperty("offset").GetInt64() > 0);
        // The PC accepts the new offer at the length of its part file, so only the rest is sent.
        Assert.Equal(kept, accept.GetProperty("offset").GetInt64());
    }

    [Fact]
    public async Task Expired_transfers_fail_on_connect()
    {
        await using var rig = await Rig.StartAsync();
        rig.Phone.AutoAccept = false;
        var t = await rig.Sync.Files.SendFileAsync(MakeFile(rig, "a.bin", 10));
        await rig.Phone.DisconnectAsync();
        await Rig.Until(() => t.State == TransferState.Waiting);
        // A zero give-up time makes any waiting transfer count as expired at the next connect.
        rig.Sync.Files.GiveUpAfter = TimeSpan.Zero;
        await rig.ConnectAsync();
        await Rig.Until(() => t.State == TransferState.Failed);
        Assert.Equal("expired", t.Error);
    }
}

public class TransferListTests
{
    /// <summary>
    /// Static, so the folder is made once for the class.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory("couplet-list-").FullName;

    static string MakeFile(string name)
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public async Task The_list_survives_a_restart_keeps_the_newest_100_and_clears_finished_ones()
    {
        var state = Path.Combine(Dir, "t1", "transfers.json");
        // The connection check returns false and the send callback does nothing, so sends stay
        // queued; the state path makes the list persisted.
        var m = new FileTransferManager(_ => Task.CompletedTask, () => false, () => Dir, state);
        // 101 sends plus the offer below make 102 entries.
        for (var i = 0; i < 101; i++) await m.SendFileAsync(MakeFile("f" + i));
        await m.OnOfferAsync(new FileOfferMsg { Id = "in", Name = "in.bin", Size = 5, Sha256 = "x", Ts = SyncJson.NowMs() + 1000 });
        // Three bytes in the part file; after reloading, the incoming transfer reports 3 bytes in
        // Waiting.
        await File.WriteAllBytesAsync(m.Get("in")!.PartPath!, new byte[3]);
        // Declining one outgoing transfer puts a finished entry in the list.
        m.OnReject(new FileRejectMsg { Id = m.Transfers.Last(t => t.Direction == TransferDirection.ToPhone).Id, Reason = "user" });

        var again = new FileTransferManager(_ => Task.CompletedTask, () => false, () => Dir, state);
        // A second manager on the same state file reloads only 100 of the 102 entries.
        Assert.Equal(100, again.Transfers.Count);
        var incoming = again.Get("in")!;
        Assert.Equal((TransferState.Waiting, 3L), (incoming.State, incoming.Bytes));

        // A negative give-up time expires every waiting transfer on connect.
        again.GiveUpAfter = TimeSpan.FromDays(-1);
        await again.OnConnectedAsync();
        Assert.Equal((TransferState.Failed, "expired"), (incoming.State, incoming.Error));
        // Expiry deletes the part file.
        Assert.False(File.Exists(incoming.PartPath));
        again.ClearFinished();
        // A third reload shows only active transfers, so ClearFinished also saved the list.
        Assert.DoesNotContain(new FileTransferManager(_ => Task.CompletedTask, () => false, () => Dir, state).Transfers, t => !t.IsActive);
    }
}
