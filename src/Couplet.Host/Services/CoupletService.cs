using System.Diagnostics;
using Couplet.Core;
using PhoneLink.Core;

namespace Couplet.Host.Services;

/// <summary>
/// Owns the transport (host, pins, adb reverse) and the sync engine.
/// </summary>
public sealed class CoupletService : IAsyncDisposable
{
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan LinkLostAfter = TimeSpan.FromSeconds(45);
    public const string AppName = "Couplet";

    public bool LoopbackOnly { get; init; }
    public string? ProfileDir { get; init; }
    public bool NoUsb { get; init; }
    public bool VirtualClipboard { get; init; }
    /// <summary>A specific device serial to put the reverse tunnel on; otherwise every plugged phone.</summary>
    public string? UsbSerial { get; init; }
    public string DataDir => ProfileDir ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppName);
    public AppSettings Settings { get; private set; } = null!;
    public DeviceIdentity Identity { get; private set; } = null!;
    public PinStore Pins { get; private set; } = null!;
    public PhoneLinkHost Link { get; private set; } = null!;
    public SyncModule Sync { get; private set; } = null!;
    public AdbReverseHelper Adb { get; private set; } = null!;
    public WpfClipboard Clipboard { get; private set; } = null!;

    /// <summary>Overridden before listening when the device name has been changed,
    /// so the new name is what the phone sees, not just what the title bar says.</summary>
    public static string? PcNameOverride;
    public string PcName => Link.PcName;
    /// <summary>
    /// The first pin is taken as the paired phone; with no pins this is null.
    /// </summary>
    public PinnedDevice? Phone => Pins.All.FirstOrDefault();
    /// <summary>
    /// Prefers the live peer's name, then the pin, then the name saved at last connect, so the
    /// label survives a restart before the phone reconnects.
    /// </summary>
    public string PhoneName => Sync.Peer?.Name ?? Phone?.Name ?? Settings.PhoneName ?? "Phone";
    /// <summary>Fired after the phone is forgotten, so the shell can drop back to the wizard.</summary>
    public event Action? PhoneForgotten;

    public PcMedia Media { get; } = new();

    public void LoadSettings() => Settings = AppSettings.Load(DataDir);

    public async Task StartAsync(System.Windows.Threading.Dispatcher ui)
    {
        // BEFORE anything else: the first log line Init opens the file, and until then
        // every PhoneLinkLog call is dropped on the floor.
        PhoneLinkLog.Init("couplet", ProfileDir is null ? null : Path.Combine(ProfileDir, "logs"));
        PhoneLinkLog.Info($"Couplet {typeof(CoupletService).Assembly.GetName().Version} starting, pid {Environment.ProcessId}");
        // Keeps settings already loaded through LoadSettings, so a caller's edits before start are
        // not reread from disk.
        Settings ??= AppSettings.Load(DataDir);
        // A profile is a whole identity: keys, pins, settings and media root together, so
        // a phone paired to one profile is never asked about when another starts.
        Identity = DeviceIdentity.LoadOrCreate(ProfileDir);
        Pins = new PinStore(Path.Combine(DataDir, "pins.json"));
        Clipboard = new WpfClipboard(ui) { Virtual = VirtualClipboard };
        await Media.StartAsync();
        Sync = new SyncModule(new SyncModuleOptions
        {
            DataDir = DataDir, Clipboard = Clipboard, Media = Media, Settings = Settings,
            Battery = new SystemBattery(),
        });
        Sync.Clipboard.AutoSend = Settings.AutoSendClipboard;
        // Without this, every new run prints "last active never" and the next unlink
        // reports 0 ms. The value was only saved on disconnect.
        Sync.LastSeenMs = Settings.PhoneLastSeenMs;

        // Fire-and-forget: the clipboard event handler does not wait for the send to finish.
        Clipboard.LocalChanged += (text, sensitive) => _ = Sync.Clipboard.OnLocalChangedAsync(text, sensitive);
        // The phone unlinked: here we only wind down the PC side.
        Sync.UnlinkedByPhoneHandler = p => ForgetPhone(p.Id);
        Sync.PhoneConnected += () => { Settings.PhoneName = Sync.Peer?.Name; Settings.Save(); UpdateSendTo(); };
        // Saving here is what carries the last-seen time into the next run.
        Sync.PhoneDisconnected += () => { Settings.PhoneLastSeenMs = Sync.LastSeenMs; Settings.Save(); };

        Link = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = Identity, Pins = Pins,
            Modules = [Sync],
            PcName = PcNameOverride ?? Environment.MachineName,
            MdnsInstanceName = (PcNameOverride ?? Environment.MachineName) + "-Sync",
            BasePort = SyncWire.BasePort, PortCount = SyncWire.PortCount,
            LoopbackOnly = LoopbackOnly,
            AdvertiseMdns = !LoopbackOnly,
            PingInterval = PingInterval,
            LinkLostAfter = LinkLostAfter,
        });
        await Link.StartAsync();

        // The tunnel maps the phone's port 47620 to whichever port the host actually bound, so
        // Link must be started first.
        Adb = new AdbReverseHelper(Link.Port) { PhonePort = SyncWire.UsbPhonePort, OnlySerial = UsbSerial };
        if (Adb.Available && !NoUsb) Adb.Start();
        else if (!Adb.Available) PhoneLinkLog.Info("adb not found; USB needs adb.exe next to Couplet.exe or in PATH");
        UpdateSendTo();
    }

    public async Task<bool> SendClipboardAsync()
    {
        var clip = Clipboard.Read();
        return await Sync.Clipboard.SendNowAsync(clip.Text, clip.Sensitive);
    }

    /// <summary>UI-side unpair: tell the phone directly, then forget it on the PC side
    /// and clear every remaining pin.</summary>
    public async Task UnlinkAsync()
    {
        // Taken before the unlink is sent, while Sync.Peer may still hold the connected phone.
        var fp = Sync.Peer?.Id ?? Phone?.Fingerprint;
        await Sync.SendUnlinkAsync();
        if (fp != null) ForgetPhone(fp);
        // Also clears any other pins left over, so no phone stays paired after an unlink from the
        // UI.
        foreach (var p in Pins.All) Link.Unpair(p.Fingerprint);
    }

    /// <summary>Drops the phone: pin, synced data, saved name and the SendTo shortcut.</summary>
    void ForgetPhone(string fingerprint)
    {
        Link.Unpair(fingerprint);
        Sync.ClearPhoneData();
        Settings.PhoneName = null;
        Settings.PhoneLastSeenMs = null;
        Settings.Save();
        SendToShortcut.Remove(Settings);
        PhoneForgotten?.Invoke();
    }

    public void UpdateSendTo()
    {
        // Only the default profile on a real network manages the user's SendTo folder.
        if (ProfileDir != null || LoopbackOnly) return; // tests never touch the real user SendTo folder
        try { if (Phone == null) SendToShortcut.Remove(Settings); else SendToShortcut.Ensure(Settings, PhoneName); }
        catch (Exception ex) { PhoneLinkLog.Warn("SendTo shortcut: " + ex.Message); }
    }

    public static void OpenFolder(string path)
    {
        // The path is quoted so folders with spaces reach explorer as one argument.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { PhoneLinkLog.Warn("open folder: " + ex.Message); }
    }

    /// <summary>Opens the containing folder with the file selected (explorer /select,).</summary>
    public static void ShowInFolder(string file)
    {
        // No space after the comma: explorer expects /select,"path" as one token.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { PhoneLinkLog.Warn("show file: " + ex.Message); }
    }

    /// <summary>Opens a file with its default application, or a URL in the browser.</summary>
    public static void OpenFile(string fileOrUrl)
    {
        try { Process.Start(new ProcessStartInfo(fileOrUrl) { UseShellExecute = true }); }
        catch (Exception ex) { PhoneLinkLog.Warn("open: " + ex.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        // Adb is torn down before the host it tunnels to; each null check covers disposal after a
        // failed or partial StartAsync.
        Adb?.Dispose();
        if (Link != null) await Link.DisposeAsync();
        Sync?.Dispose();
        Media.Dispose();
        Clipboard?.Dispose();
        Identity?.Dispose();
    }
}
