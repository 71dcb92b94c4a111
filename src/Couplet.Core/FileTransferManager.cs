using PhoneLink.Core;

namespace Couplet.Core;

/// <summary>
/// Mirror of Android FileTransferManager.kt. Protocol-level behaviour (offer/accept handshake,
/// bytes handshake on data channels, resume, sizes) is wire-compatible with it; within-process
/// threading is necessarily different (C# async instead of single-thread Executor).
/// </summary>
public sealed partial class FileTransferManager
{
    /// <summary>Fires for every state change — the single UI hook for a transfers list.</summary>
    public event Action<Transfer>? Changed;
    /// <summary>Fires when a transfer reaches a terminal state.</summary>
    public event Action<Transfer>? Completed;

    private readonly object _gate = new();
    private readonly List<Transfer> _items = new();
    /// <summary>Test seam: after <c>PartFileWriter.WriteAsync</c> succeeds, before the hash.</summary>
    internal Action<Transfer>? OnChunkWritten;

    /// <summary>
    /// Transfers older than this, counted from CreatedMs rather than the last activity, are failed
    /// as "expired" on the next connect.
    /// </summary>
    public TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromHours(24);
    /// <summary>
    /// Minimum gap between progress frames sent back to the phone while receiving; it also
    /// throttles Changed for FromPhone transfers.
    /// </summary>
    public TimeSpan ProgressEvery { get; set; } = TimeSpan.FromMilliseconds(250);

    private readonly Func<object, Task> _send;
    private readonly Func<bool> _connected;
    private readonly Func<string> _folder;
    private readonly string? _statePath;

    public FileTransferManager(Func<object, Task> send, Func<bool> connected,
                               Func<string> receivedFolder, string? statePath = null)
    {
        _send = send; _connected = connected; _folder = receivedFolder; _statePath = statePath;
        // State is loaded before any handler can run, so the first Save never overwrites the saved
        // list with an empty one.
        Load();
    }

    /// <summary>
    /// Returns a copy, newest first, so callers can enumerate it without holding the gate.
    /// </summary>
    public IReadOnlyList<Transfer> Transfers { get { lock (_gate) return _items.OrderByDescending(t => t.CreatedMs).ToList(); } }
    public Transfer? Get(string id) { lock (_gate) return _items.FirstOrDefault(t => t.Id == id); }

    /// <summary>
    /// Offer a PC file to the phone — the only entry point. <see cref="Transfer.SourcePath"/> is kept:
    /// ToPhone transfers are resendable since the PC owns the original file and knows its hash.
    /// </summary>
    public async Task<Transfer> SendFileAsync(string path, string? name = null,
                                              bool deleteAfter = false, CancellationToken ct = default)
    {
        var t = new Transfer
        {
            Id = SyncIds.New(), Direction = TransferDirection.ToPhone,
            Name = name ?? Path.GetFileName(path), Size = new FileInfo(path).Length,
            SourcePath = path, Mime = MimeOf(path), Sha256 = await ChunkSender.Sha256Async(path, ct).ConfigureAwait(false),
            DeleteSourceAfter = deleteAfter,
        };
        // The hash is computed before the item is listed, so a large file appears only once its
        // hash is known.
        lock (_gate) _items.Add(t);
        Save();
        // When offline the transfer stays Queued until OnConnectedAsync offers it.
        if (_connected()) await OfferAsync(t).ConfigureAwait(false);
        return t;
    }

    /// <summary>Send the offer and wait for the phone's verdict (PHONE.md sequence diagram).</summary>
    private async Task OfferAsync(Transfer t)
    {
        // Both sources are created fresh for each offer so a handshake from an earlier session
        // can't complete the new one; continuations run asynchronously so they don't run inline on
        // the dispatch thread.
        t.Accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        t.DoneTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        t.State = TransferState.Offered;
        Notify(t);                                     // outgoing offer: Save immediately
        Save();
        try
        {
            await _send(new FileOfferMsg { Id = t.Id, Name = t.Name, Size = t.Size,
                                           Mime = t.Mime, Sha256 = t.Sha256, Ts = SyncJson.NowMs() }).ConfigureAwait(false);
        }
        catch (IOException) { t.State = TransferState.Waiting; Notify(t); }  // session died on the way out
    }

    // ---- control-frame dispatch (called from the orchestrator, once per Frame) ----

    public void OnAccept(FileAcceptMsg m)
    {
        var t = Get(m.Id);
        // Only a still-active outgoing transfer can be accepted; a late accept for a cancelled or
        // finished one is ignored.
        if (t == null || t.Direction != TransferDirection.ToPhone || !t.IsActive) return;
        t.Gen++;                                       // a stale data channel's Done is dead now
        // The phone's resume offset is clamped to the file size, so a bad offset can't seek past
        // the end.
        t.Bytes = Math.Clamp(m.Offset, 0, t.Size);
        t.State = TransferState.Running;
        Save();
        t.SpeedMarkTicks = 0;
        Notify(t);
        // This is set last, so the waiting data loop sees Running and the new Gen when it wakes.
        t.Accepted?.TrySetResult(t.Bytes);
    }

    public void OnReject(FileRejectMsg m)
    {
        var t = Get(m.Id);
        if (t == null) return;
        t.Error = m.Reason;
        // Lack of space on the phone is a failure; any other reason counts as the user declining.
        t.State = m.Reason == "space" ? TransferState.Failed : TransferState.Declined;
        t.Accepted?.TrySetCanceled();                  // unblocks a channel waiting on the handshake
        Finish(t);
    }

    public void OnDone(FileDoneMsg m)
    {
        var t = Get(m.Id);
        if (t == null || t.Direction != TransferDirection.ToPhone) return;
        // This wakes the sender loop first; it then sees the state isn't Running and doesn't move
        // the transfer to Waiting.
        t.DoneTcs?.TrySetResult(m);                    // the data loop wakes and exits on its own
        if (m.Ok)
        {
            t.Bytes = t.Size; t.FinalPath = m.Path; t.State = TransferState.Done;
            if (t.DeleteSourceAfter) PartFileWriter.TryDelete(t.SourcePath);
        }
        else { t.Error = m.Error ?? "failed"; t.State = TransferState.Failed; }
        Finish(t);
    }

    public void OnProgress(FileProgressMsg m)
    {
        var t = Get(m.Id);
        if (t == null || t.Direction != TransferDirection.ToPhone || t.State != TransferState.Running) return;
        t.Bytes = Math.Clamp(m.Bytes, 0, t.Size);
        t.UpdateSpeed();
        Notify(t);
    }

    /// <summary>Inbound offer (phone → PC). Conflict-checks under the writer lock, then accepts.</summary>
    public async Task OnOfferAsync(FileOfferMsg m)
    {
        // A repeated offer id reuses the existing item, which keeps its PartPath so the receive
        // can resume.
        var t = Get(m.Id) ?? new Transfer { Id = m.Id, Direction = TransferDirection.FromPhone,
                                            Name = m.Name, Size = m.Size, Mime = m.Mime,
                                            Sha256 = m.Sha256, CreatedMs = m.Ts };
        FileAcceptMsg reply; Transfer toRun;
        lock (_gate)
        {
            if (!_items.Contains(t)) { t.State = TransferState.Waiting; _items.Add(t); }
            // Part files of other active transfers count as taken, so two concurrent offers with
            // the same name never share a part file.
            var parts = _items.Where(x => x.PartPath != null && x.IsActive).Select(x => x.PartPath!).ToHashSet();
            var r = ReceivedFiles.Decide(_folder(), m.Name, m.Size, m.Sha256, t.PartPath,
                                         p => File.Exists(p) || parts.Contains(p));
            switch (r.Verdict)
            {
                case ReceivedFiles.Resolve.Verdict.DuplicateDone: t.FinalPath = r.ExistingPath; t.Bytes = t.Size; t.State = TransferState.Done; break;
                case ReceivedFiles.Resolve.Verdict.FreshRename: m.Name = r.Name; t.PartPath = r.PartPath; break;
                case ReceivedFiles.Resolve.Verdict.ResumePart: t.Name = m.Name; t.PartPath = r.PartPath; t.Bytes = r.Offset; break;
            }
            // A file already received with the same content is answered with Done and no data
            // channel is opened.
            if (t.State == TransferState.Done) { Save(); reply = null!; toRun = null!; }
            else { t.Name = m.Name; t.State = TransferState.Running; Save(); reply = r.Reply(m.Id); toRun = t; }
        }
        if (toRun == null)
        {
            try { await _send(new FileDoneMsg { Id = t.Id, Ok = true, Path = t.FinalPath }).ConfigureAwait(false); }
            catch (IOException) { }
            Finish(t);
            return;
        }
        try { await _send(reply).ConfigureAwait(false); }
        catch (IOException) { t.State = TransferState.Waiting; Save(); return; }
        // If an old channel for this transfer is still unwinding, the resume waits for it so the
        // two loops never write the same part file.
        if (t.ChannelTask != null) _ = t.ChannelTask.ContinueWith(_ => Resume(), TaskScheduler.Default);
        else Resume();
        void Resume() => _ = ResumeRunningAsync(t);
    }

    /// <summary>User cancel (PC side): channel first so its loop unwinds, then notify the phone.</summary>
    public async Task CancelAsync(string id)
    {
        var t = Get(id);
        if (t == null || !t.IsActive) return;
        t.State = TransferState.Cancelled;
        // The channel is closed before Finish so its loop reads null and, seeing Cancelled,
        // returns without moving the transfer back to Waiting.
        t.Channel?.Close();
        t.Accepted?.TrySetCanceled();
        if (t.Direction == TransferDirection.FromPhone) PartFileWriter.TryDelete(t.PartPath);
        Finish(t);
        if (_connected()) { try { await _send(new FileCancelMsg { Id = id }).ConfigureAwait(false); } catch (IOException) { } }
    }

    public void ClearFinished()
    {
        lock (_gate) _items.RemoveAll(t => !t.IsActive);
        Save();
        // A blank Transfer is raised as a "whole list changed" signal; handlers must not look it
        // up by Id.
        Changed?.Invoke(new Transfer());
    }

    /// <summary>
    /// Phone-cancel entry point: the same teardown as <see cref="CancelAsync"/>,
    /// without telling the phone.
    /// </summary>
    public void OnCancelFromPhone(string id)
    {
        var t = Get(id);
        if (t == null || !t.IsActive) return;
        // Cancelled is set before the close, as in CancelAsync, so the data loop doesn't go back to Waiting.
        t.State = TransferState.Cancelled;
        t.Channel?.Close();
        if (t.Direction == TransferDirection.FromPhone) PartFileWriter.TryDelete(t.PartPath);
        t.Accepted?.TrySetCanceled();
        Finish(t);
    }

    /// <summary>Entry point for an inbound data channel.</summary>
    public async Task RunChannelAsync(LinkChannel ch, CancellationToken ct)
    {
        // The channel's Session carries the transfer id.
        var t = Get(ch.Session ?? "");
        if (t == null) { PhoneLinkLog.Warn("sync.file for unknown transfer " + ch.Session); return; }
        t.Channel = ch;
        var task = t.Direction == TransferDirection.ToPhone ? SendDataAsync(t, ch, ct) : ReceiveDataAsync(t, ch, ct);
        t.ChannelTask = task;
        // Only this channel's reference is cleared; a newer channel may already have replaced it.
        try { await task.ConfigureAwait(false); } finally { if (t.Channel == ch) t.Channel = null; }
    }

    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
        ".heic" => "image/heic", ".mp4" => "video/mp4", ".mp3" => "audio/mpeg", ".pdf" => "application/pdf",
        ".txt" => "text/plain", ".zip" => "application/zip",
        _ => "application/octet-stream",
    };
}
