using PhoneLink.Core;

namespace Couplet.Core;

public sealed partial class FileTransferManager
{
    /// <summary>The accept is out and no older channel is left: the transfer shows as running
    /// again, and its speed is measured from the resume point.</summary>
    private Task ResumeRunningAsync(Transfer t)
    {
        t.SpeedMarkTicks = 0;
        Notify(t);
        return Task.CompletedTask;
    }

    /// <summary>PC dialled a phone→PC channel; client speaks after its bytes handshake.</summary>
    private async Task ReceiveDataAsync(Transfer t, LinkChannel ch, CancellationToken ct)
    {
        // A DuplicateDone or declined offer leaves nothing to receive, so the channel is ignored.
        if (t.State != TransferState.Running || t.PartPath == null) return;   // answered channel or declined
        int gen = t.Gen;
        long lastProgress = 0;
        // The writer opens an existing part file, so writing continues from where the last session
        // stopped.
        await using var w = new PartFileWriter(t.PartPath);                    // initial Length == resume offset
        try
        {
            while (true)
            {
                var f = await ch.ReadAsync(ct).ConfigureAwait(false);
                if (f == null)                                                 // torn down
                {
                    if (t.State == TransferState.Running && t.Gen == gen) ToWaiting(t);
                    return;
                }
                // Checked after every read so a cancel, a resend or a finish stops writes to the
                // part file at once.
                if (t.State != TransferState.Running || t.Gen != gen) return; // answered, resent, or left
                if (f.Value.Type == SyncWire.FileChunk)
                {
                    var (off, data) = FileChunkCodec.Decode(f.Value.Payload);
                    await w.WriteAsync(off, data, ct).ConfigureAwait(false);
                    // Progress comes from the written file length, not from summing chunk sizes,
                    // so re-sent overlapping chunks aren't counted twice.
                    t.Bytes = w.Length;
                    t.UpdateSpeed();
                    OnChunkWritten?.Invoke(t);
                    long now = Environment.TickCount64;
                    if (now - lastProgress >= ProgressEvery.TotalMilliseconds)
                    { lastProgress = now; Notify(t); await _send(new FileProgressMsg { Id = t.Id, Bytes = t.Bytes }).ConfigureAwait(false); }
                }
                else if (f.Value.Type == SyncWire.FileEnd) break;        // sender closes
            }
            // final count right away — don't make the sender wait up to ProgressEvery to settle at 100%
            await _send(new FileProgressMsg { Id = t.Id, Bytes = w.Length }).ConfigureAwait(false);
            // length then hash; rename only on match, otherwise keep the bytes where the user can inspect them.
            var (ok, path, err) = await w.FinishAsync(t.Size, t.Sha256, _folder(), t.Name, ct).ConfigureAwait(false);
            // FinalPath is set even when the check fails; it then points at the kept, unrenamed
            // bytes.
            t.FinalPath = path;
            t.Error = err;
            t.State = ok ? TransferState.Done : TransferState.Failed;
            if (ok) t.Bytes = t.Size;
            Finish(t);                                                         // marks it done and notifies the user
            await _send(new FileDoneMsg { Id = t.Id, Ok = ok, Path = path, Error = err }).ConfigureAwait(false);
        }
        catch (Exception err) when (err is IOException or OperationCanceledException or ObjectDisposedException)
        {
            if (t.State == TransferState.Running && t.Gen == gen) ToWaiting(t);
            // A "Gap" error means the chunks weren't contiguous; it is logged in addition to the
            // Waiting state.
            if (err is IOException io && io.Message.StartsWith("Gap", StringComparison.Ordinal))   // non-resumable: surface it
                PhoneLinkLog.Warn(io.Message);
        }
    }
}
