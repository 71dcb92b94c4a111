// Couplet.Core's example: the PC's part as the Windows host's CoupletService does it, without WPF.
// Usage: Couplet.Example [DATA-DIR] [RECEIVED-DIR]
using Couplet.Core;
using PhoneLink.Core;

// The first argument is made absolute against the current directory, so the default "example-data"
// lands wherever the program was started.
var data = Path.GetFullPath(args.ElementAtOrDefault(0) ?? "example-data");
var clipboard = new MemoryClipboard();
var media = new MemoryMedia();
// Without a second argument, the received folder is "received" inside the data directory. Both
// paths are absolute before the settings record holds them.
var sync = new SyncModule(new SyncModuleOptions
{
    DataDir = data, Clipboard = clipboard, Media = media,
    Settings = new ExampleSettings(Path.GetFullPath(args.ElementAtOrDefault(1) ?? Path.Combine(data, "received"))),
});
// With AutoSend on, ClipboardSync.OnLocalChangedAsync forwards a PC copy whenever CanSend allows.
// The clip command's SendNowAsync does not depend on it.
sync.Clipboard.AutoSend = true;
using var identity = DeviceIdentity.LoadOrCreate(data);
var pins = new PinStore(Path.Combine(data, "pins.json"));
// Declared after identity, so at the end of the program the host is disposed before the identity
// it holds. Both outlive the explicit sync.Dispose below.
await using var host = new PhoneLinkHost(new PhoneLinkHostOptions
{
    Identity = identity, Pins = pins, Modules = [sync], PcName = "Example PC", BasePort = SyncWire.BasePort, PortCount = SyncWire.PortCount, LoopbackOnly = true,
});
host.PairingRequested += r => Console.WriteLine($"{r.DeviceName} asks to pair: type {r.DisplayCode} on the phone");
host.PairingFinished += r => Console.WriteLine($"Pairing with {r.DeviceName}: {r.Outcome}");
// As the host's ForgetPhone: the session ends first, then the phone's data goes.
void Forget(string fingerprint) { host.Unpair(fingerprint); sync.ClearPhoneData(); Console.WriteLine("Unlinked"); }
// An unlink started by the phone takes the same path as the unlink command, with the peer's Id
// used as the pin fingerprint.
sync.UnlinkedByPhoneHandler = p => Forget(p.Id);
sync.PhoneConnected += () => Console.WriteLine($"Connected: {sync.Peer?.Name}");
sync.PhoneDisconnected += () => Console.WriteLine("Disconnected");
sync.NotificationPosted += n => Console.WriteLine($"Notification {n.Key}: {n.DisplayName}: {n.Text}");
sync.NotificationRemoved += key => Console.WriteLine($"Notification {key} removed");
sync.ShareReceived += s => Console.WriteLine($"Shared ({s.Kind}): {s.Text}");
// When the phone reports failure without an error text, "failed" is printed.
sync.ActionResult += (req, ok, error) => Console.WriteLine($"Action {req}: {(ok ? "ok" : error ?? "failed")}");
// A transfer prints its final path, or its error when there is no final path.
sync.Files.Completed += t => Console.WriteLine($"{t.Direction} {t.Name}: {t.State} {t.FinalPath ?? t.Error}");
await host.StartAsync();
host.PairingWindowOpen = true;
Console.WriteLine($"Listening on {host.CurrentInvite.Host} ({host.CurrentInvite.Uri})");
Console.WriteLine("Commands: ring | stop | share TEXT | send PATH | reply KEY TEXT | dismiss KEY | clip TEXT | play TITLE | unlink | quit");
// The loop ends on "quit" or at the end of input, when ReadLine returns null.
while (Console.ReadLine() is { } line && line != "quit")
{
    // Splits into at most two parts. "share hello world" gives "share" and "hello world"; a bare
    // "ring" leaves rest as "".
    var words = line.Split(' ', 2);
    var rest = words.ElementAtOrDefault(1) ?? "";
    switch (words[0])
    {
        case "ring": Console.WriteLine(await sync.RingAsync() ? "Ringing" : "Not sent"); break;
        case "stop": await sync.StopRingAsync(); break;
        case "share": Console.WriteLine(await sync.SendShareAsync(rest) ? "Shared" : "Not sent"); break;
        // Everything after "send", spaces included, is taken as one path.
        case "send": await sync.SendFilesAsync([rest]); break;
        // "reply k1 on my way" gives key "k1" and text "on my way". "reply k1" alone fails the
        // pattern and falls to the default "?".
        case "reply" when rest.Split(' ', 2) is [var key, var text]: Console.WriteLine($"Reply {await sync.ReplyAsync(key, text) ?? "not sent"}"); break;
        case "dismiss": await sync.DismissAsync(rest); break;
        case "clip": Console.WriteLine(await sync.Clipboard.SendNowAsync(rest, false) ? "Clip delivered" : "Clip not delivered"); break;
        // "play" with no title clears Current, so nothing is playing.
        case "play": media.Play(rest); break;
        case "unlink":
            // The phone is told first; then every pinned phone is forgotten here too.
            await sync.SendUnlinkAsync();
            foreach (var p in pins.All) Forget(p.Fingerprint);
            break;
        default: Console.WriteLine("?"); break;
    }
}
// Disposed explicitly before the using declarations dispose the host and the identity.
sync.Dispose();

/// <summary>The PC clipboard, in memory.</summary>
sealed class MemoryClipboard : IClipboardPlatform
{
    string? _text;
    public string? GetText() => _text;
    /// <summary>
    /// Sensitive text is stored but never printed.
    /// </summary>
    public void SetText(string text, bool sensitive) { _text = text; Console.WriteLine($"Clipboard: {(sensitive ? "(sensitive)" : text)}"); }
    public void Clear() => _text = null;
}

/// <summary>What the PC plays: a title set by the play command; the phone's commands are printed.</summary>
sealed class MemoryMedia : IPcMediaSource
{
    public MediaMsg? Current { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Changed is raised after Current is set, including when it is cleared to null.
    /// </summary>
    public void Play(string title) { Current = title.Length == 0 ? null : new MediaMsg { Playing = true, Title = title, App = "Example" }; Changed?.Invoke(); }
    /// <summary>
    /// Phone media commands only print here; the returned task is already complete.
    /// </summary>
    public Task CommandAsync(string cmd) { Console.WriteLine($"Media command: {cmd}"); return Task.CompletedTask; }
}

sealed record ExampleSettings(string ReceivedFolder) : ISyncSettings
{
    /// <summary>
    /// Fixed to true whatever the caller wants.
    /// </summary>
    public bool AutoSendClipboard => true;
    public string Language => "en";
}
