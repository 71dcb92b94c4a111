/*
 * Unit tests of the file-transfer pieces without a network: PartFileWriter's overlap, gap and
 * finish rules, ChunkSender's framing and stop callback with FileChunkCodec, and
 * FileTransferManager's naming of clashing offers. All files go to a temporary folder.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class FileRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("couplet-rules-").FullName;

    [Fact]
    public async Task Part_file_rewrites_overlaps_refuses_holes_and_checks_length_before_hash()
    {
        var part = Path.Combine(_dir, "a.part");
        await using (var w = new PartFileWriter(part))
        {
            await w.WriteAsync(0, new byte[] { 1, 2, 3, 4 }, default);
            // Offset 2 overwrites two bytes and adds one: length 5, contents 1, 2, 9, 9, 9.
            await w.WriteAsync(2, new byte[] { 9, 9, 9 }, default);
            Assert.Equal(5, w.Length);
            // Offset 7 is past the length of 5 and would leave a hole, so the write throws.
            var gap = await Assert.ThrowsAsync<IOException>(() => w.WriteAsync(7, new byte[] { 1 }, default));
            Assert.StartsWith("Gap", gap.Message);
            // The expected size 6 does not match the 5 bytes written, so finishing fails with "io"
            // before any hash is compared and returns the part path.
            Assert.Equal((false, part, "io"), await w.FinishAsync(6, "", _dir, "a.bin", default));
        }
        // Reopening takes its length from the existing part file, which allows resuming.
        await using var again = new PartFileWriter(part);
        Assert.Equal(5, again.Length);
        Assert.Equal([1, 2, 9, 9, 9], File.ReadAllBytes(part));
    }

    [Fact]
    public async Task Chunks_carry_their_offset_and_the_sender_stops_when_told()
    {
        var path = Path.Combine(_dir, "f.bin");
        File.WriteAllBytes(path, new byte[SyncWire.ChunkSize + 10]);
        var frames = new List<(byte Type, long Offset, int Length)>();
        Task Send(byte type, ReadOnlyMemory<byte> payload)
        {
            // A chunk payload holds an 8-byte offset header before the data, so the data length is
            // the payload length minus 8.
            frames.Add(type == SyncWire.FileChunk ? (type, FileChunkCodec.Decode(payload.ToArray()).Offset, payload.Length - 8) : (type, -1, 0));
            return Task.CompletedTask;
        }
        // Starting at 5 in a file of ChunkSize + 10 bytes: a full chunk at 5, then 5 bytes at
        // ChunkSize + 5, then FileEnd.
        Assert.True(await ChunkSender.SendAsync(path, 5, Send, _ => true, default));
        Assert.Equal([(SyncWire.FileChunk, 5L, SyncWire.ChunkSize), (SyncWire.FileChunk, SyncWire.ChunkSize + 5L, 5), (SyncWire.FileEnd, -1L, 0)], frames);

        frames.Clear();
        // The callback gets the next offset and allows only 0, so one chunk goes out, no FileEnd
        // follows and SendAsync returns false.
        Assert.False(await ChunkSender.SendAsync(path, 0, Send, next => next == 0, default));
        Assert.Single(frames);
        // Seven bytes cannot hold the offset header.
        Assert.Throws<IOException>(() => FileChunkCodec.Decode(new byte[7]));
    }

    [Fact]
    public async Task Two_offers_of_one_name_get_their_own_part_files_and_names()
    {
        var m = new FileTransferManager(_ => Task.CompletedTask, () => true, () => _dir);
        await m.OnOfferAsync(new FileOfferMsg { Id = "a", Name = "x.txt", Size = 3, Sha256 = "1" });
        // The "../" is stripped to the bare name, and since x.txt.part is taken this offer becomes
        // "x (1).txt".
        await m.OnOfferAsync(new FileOfferMsg { Id = "b", Name = "../x.txt", Size = 3, Sha256 = "2" });
        Assert.Equal(Path.Combine(_dir, "x.txt.part"), m.Get("a")!.PartPath);
        Assert.Equal(Path.Combine(_dir, "x (1).txt.part"), m.Get("b")!.PartPath);
        Assert.Equal("x (1).txt", m.Get("b")!.Name);
    }
}
