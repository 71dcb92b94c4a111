/*
 * Builds, for each test, a PC side made of a SyncModule plugged into a PhoneLinkHost on loopback,
 * plus a Phone client paired to it, all under a temporary folder that DisposeAsync deletes.
 * StartAsync creates the module, starts the host, opens pairing, passes the code shown on the PC
 * to the phone's pairing call, and then connects. PhoneSaysAsync and Until make the asynchronous
 * link usable in tests by waiting on Changed or polling a condition. The small Test classes record
 * what the module sets or commands, so tests can check it.
 */
using System.Text.Json;
using Couplet.Core;
using PhoneLink.Core;
using PhoneStandIn;

namespace Couplet.Core.Tests;

/// <summary>The PC side as the host joins it (PhoneLinkHost + SyncModule on loopback) and a paired phone stand-in.</summary>
sealed class Rig : IAsyncDisposable
{
    /// <summary>
    /// The random start keeps separate test runs apart; each rig reserves the next 20 ports
    /// atomically.
    /// </summary>
    static int _nextPort = 20000 + Random.Shared.Next(30000);

    public readonly string Dir = Directory.CreateTempSubdirectory("couplet-").FullName;
    public readonly TestClipboard Clip = new();
    public readonly TestMedia Media = new();
    public readonly TestSettings Settings;
    public readonly DeviceIdentity Identity;
    public readonly PinStore Pins;
    public SyncModule Sync = null!;
    public PhoneLinkHost Host = null!;
    public Phone Phone = null!;

    Rig()
    {
        // The received folder is under Dir, so disposal removes it too.
        Settings = new TestSettings { ReceivedFolder = Path.Combine(Dir, "received") };
        Identity = DeviceIdentity.LoadOrCreate(Path.Combine(Dir, "pc"));
        Pins = new PinStore(Path.Combine(Dir, "pins.json"));
    }

    /// <summary>Starts the PC, pairs the phone (Pro as given) and waits for both hello2 messages.</summary>
    public static async Task<Rig> StartAsync(bool pro = false, TimeSpan? linkLostAfter = null, long? lastSeenMs = null)
    {
        var rig = new Rig();
        rig.Sync = new SyncModule(new SyncModuleOptions
        {
            DataDir = Path.Combine(rig.Dir, "data"), Clipboard = rig.Clip, Media = rig.Media, Settings = rig.Settings,
        }) { LastSeenMs = lastSeenMs };
        // When the phone unlinks, the rig forgets it the same way ForgetPhone does.
        rig.Sync.UnlinkedByPhoneHandler = p => rig.ForgetPhone(p.Id);
        rig.Host = new PhoneLinkHost(new PhoneLinkHostOptions
        {
            Identity = rig.Identity, Pins = rig.Pins, Modules = [rig.Sync], PcName = "Test PC", LoopbackOnly = true,
            BasePort = Interlocked.Add(ref _nextPort, 20), PortCount = 20,
            PingInterval = TimeSpan.FromMilliseconds(100), LinkLostAfter = linkLostAfter ?? TimeSpan.FromSeconds(30),
        });
        await rig.Host.StartAsync();
        rig.Host.PairingWindowOpen = true;
        var code = new TaskCompletionSource<string>();
        rig.Host.PairingRequested += r => code.TrySetResult(r.DisplayCode);
        rig.Phone = new Phone(Path.Combine(rig.Dir, "phone"), "Pixel") { Pro = pro };
        // The code from PairingRequested is handed to the phone as if it had been typed.
        Assert.Equal(PairingOutcome.Paired, await rig.Phone.PairAsync("127.0.0.1", rig.Host.Port, () => code.Task));
        await rig.ConnectAsync();
        return rig;
    }

    public async Task ConnectAsync()
    {
        // The phone connects pinned to the PC identity's fingerprint.
        await Phone.ConnectAsync("127.0.0.1", Host.Port, Identity.Fingerprint);
        // Being connected is not enough; tests wait until the phone's hello2 has arrived.
        await Until(() => Sync.PhoneHello2Received && Sync.IsConnected);
    }

    /// <summary>Sends a message from the phone and waits until the module has handled it.</summary>
    public async Task PhoneSaysAsync(object message)
    {
        var seen = new TaskCompletionSource();
        // A named local function lets the same delegate be unsubscribed in finally.
        void OnChanged() => seen.TrySetResult();
        Sync.Changed += OnChanged;
        // Subscribing before sending means a quick Changed is not missed; a message that raises no
        // Changed times out after 10 seconds.
        try { await Phone.SendAsync(message); await seen.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { Sync.Changed -= OnChanged; }
    }

    /// <summary>What the host's ForgetPhone does with the link and the module.</summary>
    public void ForgetPhone(string fingerprint)
    {
        Host.Unpair(fingerprint);
        Sync.ClearPhoneData();
    }

    public int Count(string type) => Phone.Received.Count(m => SyncJson.Str(m, "t") == type);

    public static async Task Until(Func<bool> condition, int timeoutMs = 10_000)
    {
        // TickCount64 is in milliseconds, and the condition is polled every 20 ms until the
        // deadline.
        var until = Environment.TickCount64 + timeoutMs;
        while (!condition())
        {
            if (Environment.TickCount64 > until) throw new TimeoutException("Condition not met");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The phone goes first, then the host, the module and the identity; an IOException while
        // deleting the folder is ignored.
        await Phone.DisposeAsync();
        await Host.DisposeAsync();
        Sync.Dispose();
        Identity.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

sealed class TestClipboard : IClipboardPlatform
{
    public string? Text;
    public string? GetText() => Text;
    public void SetText(string text, bool sensitive) => Text = text;
    public void Clear() => Text = null;
}

sealed class TestMedia : IPcMediaSource
{
    public MediaMsg? Current { get; set; }
    public event Action? Changed;
    public readonly List<string> Commands = [];
    public void Raise() => Changed?.Invoke();
    /// <summary>
    /// Locked because commands can arrive from other threads.
    /// </summary>
    public Task CommandAsync(string cmd) { lock (Commands) Commands.Add(cmd); return Task.CompletedTask; }
}

sealed class TestSettings : ISyncSettings
{
    public bool AutoSendClipboard { get; set; }
    public string ReceivedFolder { get; set; } = "";
    public string Language { get; set; } = "en";
}

static class Json
{
    public static string? S(this JsonElement m, string name) => SyncJson.Str(m, name);
}
