/*
 * Shows the host side of pairing: the pending request's device name and code, the result once
 * pairing ends, the invite address and QR image, and USB status. OnPairingRequested and
 * OnPairingFinished only update the request and status fields and then call Refresh, which redraws
 * every control from those fields and from CoupletService. Refresh renders the QR bitmap again
 * only when the invite URI changes; the last rendered URI is kept in _qrFor. Reset clears the
 * request and status but leaves redrawing to the caller.
 */
using System.Windows.Media.Imaging;
using PhoneLink.Core;
using QRCoder;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

public partial class PairView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private PairingRequest? _request;
    private string? _qrFor;

    public PairView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        InitializeComponent();
    }

    public void OnPairingRequested(PairingRequest r)
    {
        _request = r;
        _status = null;
        Refresh();
    }

    public void OnPairingFinished(PairingRequest r)
    {
        // A result for a different request than the one on screen is ignored; when no request is
        // shown, any result is accepted.
        if (_request != null && _request != r) return;
        _request = null;
        _paired = r.Outcome == PairingOutcome.Paired;
        // A cancelled request sets a null status, so Refresh hides StatusText; the default arm
        // covers every outcome not listed.
        _status = r.Outcome switch
        {
            PairingOutcome.Paired => L.F("PairDone", r.DeviceName),
            PairingOutcome.WrongCode => L.Get("PairMismatch"),
            PairingOutcome.Cancelled => null,
            _ => L.Get("PairRejected"),
        };
        Refresh();
    }

    private string? _status;
    private bool _paired;

    public void Reset()
    {
        _request = null;
        _status = null;
    }

    public void Refresh()
    {
        PcNameRun.Text = _svc.PcName;
        var active = _request != null;
        DeviceName.Text = _request?.DeviceName ?? L.Get("PairWaiting");
        DeviceName.Foreground = (System.Windows.Media.Brush)FindResource(active ? "InkBrush" : "MutedBrush");
        CodeText.Text = _request?.DisplayCode ?? "––– –––";
        CodeText.Opacity = active ? 1 : 0.3;
        CodeHint.SetResourceReference(TextBlock.TextProperty, active ? "s_PairCheck" : "s_PairNoRequest");
        CancelButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = _status ?? "";
        // The colour follows _paired, the flag from the last finished pairing.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, _paired ? "PrimaryBrush" : "WarnBrush");
        StatusText.Visibility = _status == null ? Visibility.Collapsed : Visibility.Visible;
        BackButton.Visibility = _svc.Phone != null ? Visibility.Visible : Visibility.Collapsed;

        var invite = _svc.Link.CurrentInvite;
        AddressRun.Text = invite.Host;
        // Comparing against the cached URI keeps each Refresh from encoding the QR image again
        // when the invite is unchanged.
        if (_qrFor != invite.Uri)
        {
            _qrFor = invite.Uri;
            QrImage.Source = MakeQr(invite.Uri);
        }
        // The USB text is only recalculated once OnUsb has made the panel visible.
        if (UsbStatus.Visibility == Visibility.Visible) UsbStatus.Text = UsbText(_svc);
    }

    /// <summary>
    /// The checks run in a fixed order: USB turned off, then adb not available, then device states.
    /// For example, devices [Unauthorized, Ready] give "UsbReady", because one Ready device is
    /// enough, and [Unauthorized] alone gives "UsbUnauthorized".
    /// </summary>
    public static string UsbText(CoupletService svc)
    {
        if (svc.NoUsb) return L.Get("UsbOff");
        if (svc.Adb is not { Available: true }) return L.Get("UsbNoAdb");
        var devices = svc.Adb.Devices;
        if (!devices.Any(d => d.State == UsbDeviceState.Ready)) return
            devices.Any(d => d.State == UsbDeviceState.Unauthorized) ? L.Get("UsbUnauthorized")
            : L.Get("UsbNone");
        return L.Get("UsbReady");
    }

    /// <summary>A frozen bitmap for the QR image, rendered as PNG.</summary>
    public static BitmapImage MakeQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Eight pixels per module, and the final false leaves out the quiet zone.
        var bytes = new PngByteQRCode(data).GetGraphic(8,
            new byte[] { 0x0B, 0x10, 0x20 }, new byte[] { 0xFF, 0xFF, 0xFF }, false);
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;  // read the stream now, then let go
        img.StreamSource = new MemoryStream(bytes);
        img.EndInit();
        // Freezing makes the bitmap immutable, so WPF lets other threads use it.
        img.Freeze();
        return img;
    }

    private void OnUsb(object sender, RoutedEventArgs e)
    {
        UsbStatus.Visibility = Visibility.Visible;
        var a = _svc.Adb;
        if (a is { Available: true } && !_svc.NoUsb)
            a.PollOnceAsync().ContinueWith(_ => Dispatcher.BeginInvoke(Refresh));
        // The text is set right away from the current device list, before the poll completes.
        UsbStatus.Text = UsbText(_svc);
    }

    /// <summary>
    /// Does nothing when no request is pending.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _request?.Cancel();
    private void OnBack(object sender, RoutedEventArgs e) => _win.ClosePairing();
}
