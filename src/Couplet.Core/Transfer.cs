using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Couplet.Core;

/// <summary>
/// Direction is from the PC's side: ToPhone transfers read SourcePath, FromPhone transfers write
/// PartPath.
/// </summary>
public enum TransferDirection { ToPhone, FromPhone }

/// <summary>Mirror of Android TransferState.kt.</summary>
public enum TransferState { Queued, Offered, Running, Waiting, Done, Failed, Cancelled, Declined }

/// <summary>
/// One file transfer's bookkeeping. Also the shape of transfers.json — the field names are the
/// cross-platform contract, so don't rename without touching Android's FileTransfer.
/// </summary>
public sealed class Transfer : INotifyPropertyChanged
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Mime { get; set; } = "application/octet-stream";
    public string Sha256 { get; set; } = "";
    public TransferDirection Direction { get; set; }
    public string? SourcePath { get; set; }     // ToPhone: original file on disk
    public string? PartPath { get; set; }       // FromPhone: where chunks are written
    public string? FinalPath { get; set; }      // FromPhone, once done
    public string? Error { get; set; }          // "expired" | "declined" | "space" | "io" | "hash"
    public long CreatedMs { get; set; } = SyncJson.NowMs();
    public long? CompletedMs { get; set; }
    public bool DeleteSourceAfter { get; set; }

    private TransferState _state;
    /// <summary>Serializing this settles any in-flight transfer as Waiting on the next launch.</summary>
    public TransferState State { get => _state;
        set { if (_state != value) { _state = value; Raise(); Raise(nameof(IsActive)); } } }

    private long _bytes;
    public long Bytes { get => _bytes; set { if (_bytes != value) { _bytes = value; Raise(); Raise(nameof(Fraction)); } } }

    /// <summary>
    /// With a zero Size the ratio is undefined, so the bar shows full only once Done; otherwise it
    /// is clamped, so a late or oversized count never passes 100%.
    /// </summary>
    [JsonIgnore] public double Fraction => Size > 0 ? Math.Clamp((double)Bytes / Size, 0, 1) : (State == TransferState.Done ? 1 : 0);
    /// <summary>
    /// Queued, Offered, Running and Waiting count as unfinished; every other state is terminal and
    /// is removed by ClearFinished.
    /// </summary>
    [JsonIgnore] public bool IsActive => State is TransferState.Waiting or TransferState.Running
        or TransferState.Offered or TransferState.Queued;

    // ---- runtime only (never serialized) ----
    [JsonIgnore] internal TaskCompletionSource<long>? Accepted;        // resolves to resume offset
    [JsonIgnore] internal TaskCompletionSource<FileDoneMsg>? DoneTcs;  // resolves from control channel
    [JsonIgnore] internal LinkChannel? Channel;
    [JsonIgnore] internal Task? ChannelTask;
    /// <summary>
    /// Loops capture Gen at start and stop once it differs, so after OnAccept bumps it only the
    /// newest channel may change state.
    /// </summary>
    [JsonIgnore] internal int Gen;                                     // bumps on resume — stops old loops
    [JsonIgnore] public double BytesPerSecond { get; internal set; }   // speed label, panel/tray only

    public event PropertyChangedEventHandler? PropertyChanged;
    internal void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // sample speed at most every 500 ms
    [JsonIgnore] internal long SpeedMarkBytes, SpeedMarkTicks;
    /// <summary>
    /// Speed is an exponential average: each sample is weighted 0.4 against 0.6 for the previous
    /// value. Example: 1,000,000 B/s smoothed with a 2,000,000 B/s sample gives 1,400,000.
    /// </summary>
    internal void UpdateSpeed()
    {
        long now = Environment.TickCount64;
        // A zero mark means "not started", so the first call only records a baseline; OnAccept
        // resets it to zero so resumed bytes don't count as speed.
        if (SpeedMarkTicks == 0) { SpeedMarkTicks = now; SpeedMarkBytes = Bytes; return; }
        long dt = now - SpeedMarkTicks;
        // Samples closer than 500 ms apart are skipped so bursty chunk writes don't make the label
        // jump.
        if (dt < 500) return;
        double instant = (Bytes - SpeedMarkBytes) * 1000.0 / dt;
        BytesPerSecond = BytesPerSecond <= 0 ? instant : BytesPerSecond * 0.6 + instant * 0.4;
        SpeedMarkTicks = now; SpeedMarkBytes = Bytes;
        Raise(nameof(BytesPerSecond));
    }
}
