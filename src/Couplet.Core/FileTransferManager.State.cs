using System.Text.Json;
using PhoneLink.Core;

namespace Couplet.Core;

public sealed partial class FileTransferManager
{
    /// <summary>New phone, or a partner that reconnected after sleep: settle everything that doesn't survive a session.</summary>
    public async Task OnConnectedAsync()
    {
        List<Transfer> settle;
        lock (_gate) settle = _items.Where(t => t.Direction == TransferDirection.ToPhone
            && t.State is TransferState.Queued or TransferState.Offered or TransferState.Waiting or TransferState.Running).ToList();
        // OfferAsync awaits a send and raises events, so it must run outside the gate.
        foreach (var t in settle)   // outside the lock
        {
            if (Expired(t)) { Fail(t, "expired"); continue; }
            if (t.SourcePath == null || !File.Exists(t.SourcePath)) { Fail(t, "io"); continue; }
            // Items with no hash can't be re-offered and stay Waiting until the user clears them.
            if (string.IsNullOrEmpty(t.Sha256)) continue;   // legacy item, user clears it
            await OfferAsync(t).ConfigureAwait(false);
        }
        // FromPhone incoming: the phone can't resend, so a transfer it abandoned yesterday is done for.
        List<Transfer> dead;
        lock (_gate) dead = _items.Where(t => t.Direction == TransferDirection.FromPhone
                && t.State == TransferState.Waiting && Expired(t)).ToList();
        foreach (var t in dead)
        {
            PartFileWriter.TryDelete(t.PartPath);
            Fail(t, "expired");
        }
    }

    /// <summary>Session lost: in-flight transfers pause right away rather than waiting to be noticed a network round-trip later.</summary>
    public void OnDisconnected()
    {
        List<Transfer> inflight;
        // Queued and Waiting items have no channel yet, so only Running and Offered ones need to
        // pause.
        lock (_gate) inflight = _items.Where(t => t.State is TransferState.Running or TransferState.Offered).ToList();
        foreach (var t in inflight)
        {
            t.Channel?.Close();                    // data loop's read returns null → ToWaiting
            t.Accepted?.TrySetCanceled();
            ToWaiting(t);
        }
    }

    /// <summary>
    /// Age counts from creation: a transfer that keeps resuming still expires GiveUpAfter after it
    /// began.
    /// </summary>
    private bool Expired(Transfer t) => SyncJson.NowMs() - t.CreatedMs > GiveUpAfter.TotalMilliseconds;

    // ---- state + persistence ----

    /// <summary>Return to Waiting — something (a channel, a session) went away mid-transfer.</summary>
    private void ToWaiting(Transfer t)
    {
        t.State = TransferState.Waiting;
        t.BytesPerSecond = 0;
        Notify(t);
        Save();
    }

    private void Fail(Transfer t, string error)
    {
        t.Error = error;
        t.State = TransferState.Failed;
        Finish(t);
    }

    private void Finish(Transfer t)
    {
        t.CompletedMs = SyncJson.NowMs();
        t.BytesPerSecond = 0;
        Notify(t);
        Save();
        Completed?.Invoke(t);
    }

    private void Notify(Transfer t)
    {
        // Raised even when the value is unchanged, so bindings refresh after a re-settle to the
        // same state.
        t.Raise(nameof(Transfer.State));             // re-settle shows as state change
        Changed?.Invoke(t);
    }

    // ---- persistence ----

    private void Load()
    {
        if (_statePath == null || !File.Exists(_statePath)) return;
        try
        {
            foreach (var t in JsonSerializer.Deserialize<List<Transfer>>(File.ReadAllText(_statePath), SyncJson.Options) ?? [])
            {
                // Runtime handles aren't saved, so anything unfinished restarts as Waiting and
                // waits for a reconnect.
                if (t.IsActive) t.State = TransferState.Waiting;   // doesn't survive a restart
                if (t.Direction == TransferDirection.FromPhone && t.PartPath != null
                    && File.Exists(t.PartPath) && t.IsActive)
                    t.Bytes = new FileInfo(t.PartPath).Length;     // resume display until reconnect
                _items.Add(t);
            }
        } catch (Exception e) { PhoneLinkLog.Warn("transfers.json: " + e.Message); }
    }

    private void Save()
    {
        if (_statePath == null) return;
        try
        {
            // The gate is held through the write, so two saves never share the temp file.
            lock (_gate)
            {
                // Only the 100 newest are kept; older items drop out of the file on the next save but
                // stay in memory until restart.
                var snapshot = _items.OrderByDescending(t => t.CreatedMs).Take(100).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                // The list is written to a temp file and then moved over the real one, so a crash
                // mid-write never leaves a truncated transfers.json.
                File.WriteAllText(_statePath + ".tmp", JsonSerializer.Serialize(snapshot, SyncJson.Options));
                File.Move(_statePath + ".tmp", _statePath, overwrite: true);
            }
        } catch (IOException) { }
    }
}
