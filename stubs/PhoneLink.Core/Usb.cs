// Stand-in for the PhoneLink.Core transport library: USB through adb's reverse tunnel, run with
// the real adb (next to the program or on PATH) where there is one.
using System.Diagnostics;

namespace PhoneLink.Core;

/// <summary>The states <c>adb devices</c> reports; Ready is its "device".</summary>
public enum UsbDeviceState { Ready, Unauthorized, Offline, Unknown }

public sealed record UsbDevice(string Serial, UsbDeviceState State);

/// <summary>Keeps <c>adb reverse tcp:PhonePort tcp:port</c> on each ready device (or only
/// <see cref="OnlySerial"/>), so the phone reaches this PC over USB.</summary>
public sealed class AdbReverseHelper : IDisposable
{
    readonly int _port;
    readonly CancellationTokenSource _cts = new();
    readonly HashSet<string> _reversed = [];

    public AdbReverseHelper(int port) { _port = port; PhonePort = port; }

    public int PhonePort { get; set; }
    public string? OnlySerial { get; set; }
    public string? AdbPath { get; } = Find();
    public bool Available => AdbPath != null;
    public IReadOnlyList<UsbDevice> Devices { get; private set; } = [];

    /// <summary>Polls every few seconds until disposed.</summary>
    public void Start() => _ = Task.Run(async () =>
    {
        while (!_cts.IsCancellationRequested)
        {
            try { await PollOnceAsync().ConfigureAwait(false); }
            catch (Exception e) { PhoneLinkLog.Debug("adb: " + e.Message); }
            try { await Task.Delay(TimeSpan.FromSeconds(3), _cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    });

    /// <summary>Lists the devices once and puts the tunnel on ready ones that lack it.</summary>
    public async Task<IReadOnlyList<UsbDevice>> PollOnceAsync()
    {
        if (AdbPath == null) return Devices = [];
        var (_, output) = await RunAsync(AdbPath, "devices").ConfigureAwait(false);
        var devices = output.Split('\n').Skip(1)
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .Select(p => new UsbDevice(p[0], p[1] switch
            {
                "device" => UsbDeviceState.Ready, "unauthorized" => UsbDeviceState.Unauthorized,
                "offline" => UsbDeviceState.Offline, _ => UsbDeviceState.Unknown,
            }))
            .ToList();
        Devices = devices;
        // A device that went away needs the tunnel again when it comes back.
        _reversed.IntersectWith(devices.Where(d => d.State == UsbDeviceState.Ready).Select(d => d.Serial));
        foreach (var d in devices.Where(d => d.State == UsbDeviceState.Ready && (OnlySerial == null || d.Serial == OnlySerial)))
        {
            if (_reversed.Contains(d.Serial)) continue;
            var (ok, text) = await RunAsync(AdbPath, $"-s {d.Serial} reverse tcp:{PhonePort} tcp:{_port}").ConfigureAwait(false);
            if (ok) _reversed.Add(d.Serial);
            PhoneLinkLog.Info($"adb reverse on {d.Serial}: {(ok ? "ok" : text.Trim())}");
        }
        return devices;
    }

    internal static async Task<(bool Ok, string Output)> RunAsync(string exe, string args, bool elevated = false)
    {
        var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true };
        if (elevated) { psi.UseShellExecute = true; psi.Verb = "runas"; }
        else { psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true; }
        using var p = Process.Start(psi) ?? throw new IOException(exe + " did not start");
        if (elevated) { await p.WaitForExitAsync().ConfigureAwait(false); return (p.ExitCode == 0, ""); }
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync().ConfigureAwait(false);
        return (p.ExitCode == 0, await so.ConfigureAwait(false) + await se.ConfigureAwait(false));
    }

    static string? Find()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "adb.exe" } : ["adb"];
        var dirs = new[] { AppContext.BaseDirectory }.Concat(
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return dirs.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
    }

    public void Dispose() => _cts.Cancel();
}

/// <summary>Windows Firewall rules through Windows' own <c>netsh advfirewall</c>.</summary>
public static class FirewallHelper
{
    public static async Task<bool> RuleExistsAsync(string name) =>
        (await AdbReverseHelper.RunAsync("netsh", $"advfirewall firewall show rule name=\"{name}\"").ConfigureAwait(false)).Ok;

    /// <summary>Adds an inbound TCP rule for the program and ports, asking for elevation;
    /// <paramref name="profile"/> is the firewall profile, null for all of them.</summary>
    public static async Task<bool> AddRuleElevatedAsync(string name, string exe, string? profile, int basePort, int count)
    {
        var args = $"advfirewall firewall add rule name=\"{name}\" dir=in action=allow protocol=TCP " +
                   $"localport={basePort}-{basePort + count - 1} program=\"{exe}\" profile={profile ?? "any"}";
        try { return (await AdbReverseHelper.RunAsync("netsh", args, elevated: true).ConfigureAwait(false)).Ok; }
        catch (System.ComponentModel.Win32Exception) { return false; }   // elevation declined
    }
}
