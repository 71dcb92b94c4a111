/*
 * Builds a diagnostics screen with status rows for the firewall rule, the local listening
 * interface, the network category and when the phone was last seen, plus buttons for QR pairing
 * and USB. The firewall result is fetched asynchronously and cached in fields. Refresh rebuilds
 * the whole content from current state, so each state change is followed by a call to it. Recheck
 * throttles firewall checks, and AllowAsync runs a fresh check after trying to add the rule.
 */
using System.Globalization;
using Couplet.Host.Services;
using Couplet.Core;
using PhoneLink.Core;

namespace Couplet.Host.Views;

public sealed class DoctorView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;

    public DoctorView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
    }

    /// Called when the nav item is opened so the firewall rule is re-checked.
    public void Recheck()
    {
        // Skips the check while one is in flight or when the last one finished under 20 seconds
        // ago. _checkedAt starts at DateTime's default, so the first call always runs.
        if (_checking || DateTime.UtcNow - _checkedAt < TimeSpan.FromSeconds(20)) return;
        // Fire-and-forget: the check calls Refresh itself when it completes.
        _ = CheckFirewallAsync();
    }

    // ---- firewall ---------------------------------------------------------

    private bool? _firewallOk;   // null = unknown
    private bool _checking;
    private DateTime _checkedAt;
    private bool _showUsb;

    private async Task CheckFirewallAsync()
    {
        _checking = true;
        // A failed lookup is logged and stored as null, which Refresh shows as the "wait" state
        // rather than as a missing rule.
        try { _firewallOk = await FirewallHelper.RuleExistsAsync("Couplet"); }
        catch (Exception ex) { PhoneLinkLog.Warn("firewall check: " + ex.Message); _firewallOk = null; }
        // Because the exception is caught above, this line is always reached, so a failure cannot
        // leave Recheck blocked.
        _checking = false;
        _checkedAt = DateTime.UtcNow;
        Refresh();
    }

    public void Refresh()
    {
        var phone = _svc.PhoneName;
        var title = Ui.M(Ui.T(L.F("DocTitle", phone), "ScreenTitle"), 0, 6, 0, 0);
        var intro = Ui.M(Ui.R("DocSub", "Body2"), 0, 8, 0, 14);

        var rows = new List<UIElement>();
        // Maps the tri-state result: true gives "ok", false gives "warn", and null gives "wait".
        // The Allow button is offered only when the rule is known to be missing.
        var fwState = _firewallOk == true ? "ok" : (_firewallOk == false ? "warn" : "wait");
        var fwSub = _firewallOk == true ? L.Get("DocFirewallOk")
                   : (_firewallOk == false ? L.Get("DocFirewallBad") : L.Get("DocChecking"));
        rows.Add(CheckRow(fwState, L.Get("DocFirewall"), fwSub,
            _firewallOk == false ? Ui.B("SmallButton", "Allow", "shield", () => _ = AllowAsync()) : null));

        var nic = NetworkInfo.BestInterface();
        var port = _svc.Link.Port.ToString(CultureInfo.InvariantCulture);
        // The row is "ok" only when an interface was found and the link is listening. The port is
        // shown in both messages.
        rows.Add(CheckRow(nic != null && _svc.Link.IsListening ? "ok" : "warn",
            L.Get("DocThisPc"),
            nic != null ? L.F("DocListening", nic.Value.kind, nic.Value.ip, port) : L.F("DocNoNetwork", port), null));

        var (cat, friendly) = NetworkInfo.Category();
        var openNet = Ui.B("SmallButton", "OpenNetSettings", null, () => CoupletService.OpenFile("ms-settings:network-status"), null);
        // A public network warns and links to network settings. Private or Domain is "ok" and
        // shows the friendly name, falling back to the Wifi label when the name is empty. Any
        // other category shows "wait".
        rows.Add(cat == NetCategory.Public
            ? CheckRow("warn", L.Get("DocNetType"), L.Get("DocPublic"), openNet)
            : cat is NetCategory.Private or NetCategory.Domain
                ? CheckRow("ok", L.Get("DocNetType"), L.F("DocPrivate", string.IsNullOrEmpty(friendly) ? L.Get("Wifi") : friendly), null)
                : CheckRow("wait", L.Get("DocNetType"), L.Get("DocNetUnknown"), openNet));

        var seen = _svc.Sync.LastSeenMs;
        rows.Add(CheckRow("none", L.Get("DocPhone"),
            seen != null ? L.F("DocPhoneLastSeen", L.Time(seen.Value)) : L.Get("DocPhoneNever"), null));

        var showQr = Ui.B("PrimaryButton", "ShowQr", "qr", _win.ShowPairing);
        showQr.Padding = new Thickness(16, 0, 20, 0);
        // Sets _showUsb before Refresh so the USB instructions appear; nothing here clears it
        // again. Adb is polled once only when it exists, is available and USB is not disabled.
        var usb = Ui.B("OutlineButton", "UseUsb", "usb", () =>
        {
            _showUsb = true; Refresh();
            var adb = _svc.Adb;
            if (adb != null && adb.Available && !_svc.NoUsb) _ = adb.PollOnceAsync();
        });
        usb.Margin = new Thickness(8, 0, 0, 0);
        var actions = Ui.M(Ui.H(showQr, usb), 0, 12, 0, 0);

        var content = Ui.V(title, intro, Ui.List(rows), actions);
        if (_showUsb) content.Children.Add(Ui.M(Ui.T(PairView.UsbText(_svc), "Body2", 13.0), 4, 12, 0, 0));
        Content = Ui.Scroll(content);
    }

    private static UIElement CheckRow(string state, string title, string sub, Button? action)
    {
        // Three columns: a fixed 38px status dot, a stretching text block and an auto-sized
        // action.
        var row = Ui.Cols(Ui.Px(38), Ui.Star, Ui.Auto);
        row.Margin = new Thickness(16, 12, 16, 12);
        row.MinHeight = 38;

        row.Children.Add(Ui.At<FrameworkElement>(Ui.StatusDot(state), 0, 0));

        var text = Ui.V(
            Ui.T(title, "Body", 14.5, bold: true),
            Ui.M(Ui.T(sub, "Small", 12.5), 0, 2, 0, 0));
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Ui.At(text, 0, 1));

        if (action != null)
        {
            action.Margin = new Thickness(16, 0, 0, 0);
            action.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(Ui.At(action, 0, 2));
        }
        return row;
    }

    private async Task AllowAsync()
    {
        // Falls back to an empty path when the process path is unavailable.
        var exe = Environment.ProcessPath ?? "";
        // The rule covers SyncWire.PortCount ports starting at SyncWire.BasePort.
        var ok = await FirewallHelper.AddRuleElevatedAsync("Couplet", exe, default, SyncWire.BasePort, SyncWire.PortCount);
        PhoneLinkLog.Info("firewall allow: " + ok);
        _checkedAt = DateTime.MinValue;
        await CheckFirewallAsync();
    }
}
