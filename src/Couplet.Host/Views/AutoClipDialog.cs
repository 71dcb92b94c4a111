/*
 * Finds phones reachable over adb, lets the user pick one, and runs two adb shell commands that
 * grant the app's package log reading and drawing over other apps. When the window loads, the
 * dialog polls devices once and builds one radio button per ready device. The checked button sets
 * _serial, which GrantAsync reads. Each command goes through RunAdbAsync, whose pass or fail
 * result and output drive the status line and the log entry.
 */
using System.Diagnostics;
using PhoneLink.Core;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>Auto copy from phone: one chooser listing the connected phones over USB, then a single confirm
/// that grants both special permissions (read device logs, draw over other apps). The grants need the device
/// authorized.</summary>
public sealed class AutoClipDialog : Dialog
{
    private const string Package = "com.seltaria.couplet";

    private readonly CoupletService _svc;
    private readonly StackPanel _devices = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock _status = Ui.T("", "Body2", 13);
    private readonly Button _grant;
    /// <summary>
    /// Serial of the phone the grant applies to; it stays null until a load finds a ready device.
    /// </summary>
    private string? _serial;

    public AutoClipDialog(Window? owner, CoupletService svc) : base(owner, L.Get("AutoClipPhone"))
    {
        _svc = svc;
        Body.Children.Add(Ui.R("AcBody", "Body2", 13.5));
        Body.Children.Add(_devices);
        Body.Children.Add(Ui.M(_status, 0, 10, 0, 0));
        AddButton("Close", false, () => Close());
        _grant = AddButton("AcGrant", true, () => GrantAsync());
        Loaded += async (_, _) => await LoadDevicesAsync();
    }

    private async Task LoadDevicesAsync()
    {
        // Cleared first so that a retry replaces the previous list instead of adding to it.
        _devices.Children.Clear();
        var adb = _svc.Adb;
        if (adb is null || !adb.Available) { _status.Text = L.Get("UsbNoAdb"); _grant.IsEnabled = false; return; }
        IReadOnlyList<UsbDevice> devices;
        string? error = null;
        // A failed poll is treated as no devices, and its message is kept for the status line.
        try { devices = await adb.PollOnceAsync(); }
        catch (Exception ex) { devices = Array.Empty<UsbDevice>(); error = ex.Message; }
        var ready = devices.Where(d => d.State == UsbDeviceState.Ready).ToList();
        if (ready.Count == 0)
        {
            // The poll's error message comes first; otherwise an unauthorized device gets its own
            // hint, and only then the no-device text shows.
            _status.Text = error ?? (devices.Any(d => d.State == UsbDeviceState.Unauthorized) ? L.Get("UsbUnauthorized") : L.Get("AcNoDevice"));
            _grant.IsEnabled = false;
            var retry = Ui.B("SmallButton", "Next", onClick: () => LoadDevicesAsync(), icon: "↻");
            retry.HorizontalAlignment = HorizontalAlignment.Left;
            _devices.Children.Add(retry);
            return;
        }
        // Preselects the service's current USB serial if it is among the ready devices, otherwise
        // the first ready one. With ready [A, B], UsbSerial B selects B and UsbSerial C selects A.
        _serial = _svc.UsbSerial is { } s && ready.Any(d => d.Serial == s) ? s : ready[0].Serial;
        foreach (var d in ready)
        {
            var rb = new RadioButton { Style = Ui.S("Segment"), Content = d.Serial, GroupName = "acdev",
                IsChecked = d.Serial == _serial, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6) };
            var serial = d.Serial;
            // Checking a button makes its serial the target of the next grant.
            rb.Checked += (_, _) => _serial = serial;
            _devices.Children.Add(rb);
        }
        _status.Text = "";
        _grant.IsEnabled = true;
    }

    private async Task GrantAsync()
    {
        if (_serial is null || _svc.Adb?.AdbPath is not { } adb) return;
        _grant.IsEnabled = false;
        _status.Text = L.Get("DocChecking");
        // Once past the guard, both commands run in this order, and the second still runs when the
        // first fails.
        var (ok1, out1) = await RunAdbAsync(adb, $"-s {_serial} shell pm grant {Package} android.permission.READ_LOGS");
        var (ok2, out2) = await RunAdbAsync(adb, $"-s {_serial} shell appops set {Package} SYSTEM_ALERT_WINDOW allow");
        PhoneLinkLog.Info($"auto clipboard grant on {_serial}: {ok1}/{ok2} {out1} {out2}".Trim());
        // On failure the status shows the output of the first failing command: ok1 false shows
        // out1, and ok1 true with ok2 false shows out2.
        _status.Text = (ok1 && ok2) ? L.Get("AcDone") : L.F("AcFailed", (ok1 ? out2 : out1).Trim());
        Ui.Fg(_status, (ok1 && ok2) ? "PrimaryBrush" : "WarnBrush");
        _grant.IsEnabled = true;
    }

    /// <summary>Runs adb and returns whether it succeeded, with its combined output; waits at most 20 seconds.</summary>
    private static async Task<(bool Ok, string Output)> RunAdbAsync(string adb, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(adb, args)
            {
                CreateNoWindow = true, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            // Both streams are read before waiting for exit, so a full output pipe cannot stall
            // adb.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            // Caps the wait at 20 seconds; on timeout adb is killed, WaitForExitAsync throws, and the
            // catch reports it as a failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { p.Kill(entireProcessTree: true); throw; }
            var all = (await so + await se).Trim();
            // Success needs exit code 0 and no "Exception" or "Error" anywhere in the output,
            // ignoring case. For example, exit 0 with "Error: unknown package" counts as a
            // failure.
            bool ok = p.ExitCode == 0 && !all.Contains("Exception", StringComparison.OrdinalIgnoreCase)
                      && !all.Contains("Error", StringComparison.OrdinalIgnoreCase);
            return (ok, all);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
