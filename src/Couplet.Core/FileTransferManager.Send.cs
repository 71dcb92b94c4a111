/*
 * When the phone dials a PC→phone data channel, the code waits for the phone's accept and reads
 * the resume offset from it. It then streams the file from that offset. Afterwards it waits for
 * the phone's done message, a read on the channel, or a timeout. Gen is captured up front, so a
 * later accept makes this loop stop sending and leave state alone.
 */
using PhoneLink.Core;

namespace Couplet.Core;

public sealed partial class FileTransferManager
{
    /// <summary>Phone dialled a PC→phone channel. Read chunks after its bytes handshake.</summary>
    private async Task SendDataAsync(Transfer t, LinkChannel ch, CancellationToken ct)
    {
        // With no pending accept, the current Bytes count serves as the offset.
        var accepted = t.Accepted?.Task ?? Task.FromResult(t.Bytes);
        // If the 10 s delay wins, or the accept was cancelled by a reject, cancel or disconnect,
        // nothing is sent.
        if (await Task.WhenAny(accepted, Task.Delay(TimeSpan.FromSeconds(10), ct)).ConfigureAwait(false) != accepted
            || !accepted.IsCompletedSuccessfully)
        { PhoneLinkLog.Warn($"sync.file {t.Id}: channel without accept"); return; }
        long offset = accepted.Result;
        int gen = t.Gen;                               // a resend while running supersedes this channel
        try
        {
            // Caught below, so a vanished source fails the transfer with "io" instead of pausing
            // it.
            if (t.SourcePath == null || !File.Exists(t.SourcePath)) throw new FileNotFoundException();
            // The predicate keeps sending only while this channel's generation is current and the
            // transfer still runs.
            if (!await ChunkSender.SendAsync(t.SourcePath, offset,
                (type, payload) => ch.SendAsync(type, payload, ct),
                _ => t.State == TransferState.Running && t.Gen == gen, ct).ConfigureAwait(false))
                return;                                 // superseded — that channel owns Done
            var done = t.DoneTcs?.Task ?? Task.FromResult(new FileDoneMsg());
            var rd = ch.ReadAsync(ct).AsTask();
            // The read completing, for example on a closed channel, also ends the wait, as does
            // the 60 s delay.
            await Task.WhenAny(done, rd, Task.Delay(TimeSpan.FromSeconds(60), ct)).ConfigureAwait(false);
            // No done message yet: back to Waiting so a later accept can resume.
            if (!done.IsCompleted && t.State == TransferState.Running && t.Gen == gen) ToWaiting(t);
        }
        catch (FileNotFoundException) { Fail(t, "io"); }
        catch (Exception err) when (err is IOException or OperationCanceledException or ObjectDisposedException)
        { if (t.State == TransferState.Running && t.Gen == gen) ToWaiting(t); }
    }
}
