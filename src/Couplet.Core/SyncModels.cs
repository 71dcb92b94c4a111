namespace Couplet.Core;

/// <summary>The battery fact the sync host supplies. This package never probes the OS itself.</summary>
public interface IBatterySource
{
    /// <summary>Current battery, or null if this machine doesn't report one.</summary>
    BatteryInfo? Read();
}

/// <summary>The PC's current media session, and the transport controls that drive it.</summary>
public interface IPcMediaSource
{
    /// <summary>
    /// Null means nothing is playing, and SendPcMediaAsync then sends the media "none" message.
    /// </summary>
    MediaMsg? Current { get; }
    /// <summary>
    /// Every raise triggers a resend check, and unchanged tracks are filtered out by
    /// SendPcMediaAsync.
    /// </summary>
    event Action? Changed;
    Task CommandAsync(string cmd);
}

/// <summary>The platform facts clipboard sync needs from its host.</summary>
public interface IClipboardPlatform
{
    string? GetText();
    /// <summary>
    /// The sensitive flag is passed through to the platform as it is.
    /// </summary>
    void SetText(string text, bool sensitive);
    void Clear();
}

/// <summary>Settings the sync host reads. This is a live view, not a snapshot.</summary>
public interface ISyncSettings
{
    bool AutoSendClipboard { get; }
    string ReceivedFolder { get; }
    /// <summary>
    /// The value is read fresh on every connect.
    /// </summary>
    string Language { get; }       // Hello2.Lang — "ar" or anything else = English
}

/// <summary>What the host hands the sync module; every part may be left out.</summary>
public sealed class SyncModuleOptions
{
    /// <summary>Where texts.json, history.json and transfers.json are kept; null keeps nothing.</summary>
    public string? DataDir { get; set; }
    public IClipboardPlatform? Clipboard { get; set; }
    public IPcMediaSource? Media { get; set; }
    public IBatterySource? Battery { get; set; }
    public ISyncSettings Settings { get; set; } = new DefaultSyncSettings();
    public TimeSpan BatteryPoll { get; set; } = TimeSpan.FromSeconds(15);

    sealed class DefaultSyncSettings : ISyncSettings
    {
        public bool AutoSendClipboard => false;
        public string ReceivedFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Couplet");
        public string Language => "en";
    }
}
