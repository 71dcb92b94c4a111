using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Couplet.Host.Services;
using Couplet.Host.Views;
using PhoneLink.Core;

namespace Couplet.Host;

/// <summary>
/// The main window: a header with the phone's state and commands, the screens and their navigation,
/// the pair screen while no phone is paired, and a snackbar. Closing it hides it to the tray.
/// </summary>
public sealed class MainWindow : Window
{
    static readonly (string Name, string Key, string Icon)[] Nav =
    [
        ("notifications", "Notifications", "bell"), ("texts", "Texts", "msg"), ("clipboard", "Clipboard", "clip"),
        ("files", "Files", "file"), ("settings", "Settings", "gear"), ("doctor", "Doctor", "shield"),
    ];

    readonly CoupletService _svc;
    readonly Dictionary<string, (UserControl View, Action Refresh)> _screens;
    readonly Dictionary<string, Button> _navButtons = [];
    readonly PairView _pair;
    readonly DoctorView _doctor;
    readonly ContentControl _content = new() { Focusable = false, Margin = new Thickness(0, 0, 16, 16) };
    readonly TextBlock _phone = Ui.T("", "Body", 16, true);
    readonly TextBlock _status = Ui.T("", "Small");
    readonly Button _ring, _stopRing, _sendFile, _sendClip, _unlink;
    readonly TextBlock _snackText = Ui.T("", "Body");
    readonly Border _snack;
    readonly DispatcherTimer _snackTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    string _screen = "notifications";
    bool _pairing, _allowClose, _hinted;
    int _pending;

    public MainWindow(CoupletService svc)
    {
        _svc = svc;
        Title = "Couplet";
        Width = 1000; Height = 700; MinWidth = 760; MinHeight = 520;
        SetResourceReference(FontFamilyProperty, "UiFont");
        _pair = new PairView(svc, this);
        _doctor = new DoctorView(svc, this);
        var notifications = new NotificationsView(svc, this);
        var texts = new TextsView(svc, this);
        var clipboard = new ClipboardView(svc, this);
        var files = new FilesView(svc, this);
        var settings = new SettingsView(svc, this);
        _screens = new()
        {
            ["notifications"] = (notifications, notifications.Refresh), ["texts"] = (texts, texts.Refresh),
            ["clipboard"] = (clipboard, clipboard.Refresh), ["files"] = (files, files.Refresh),
            ["settings"] = (settings, settings.Refresh), ["doctor"] = (_doctor, () => { _doctor.Recheck(); _doctor.Refresh(); }),
        };

        var nav = new StackPanel { Margin = new Thickness(12, 16, 12, 16) };
        foreach (var (name, key, icon) in Nav)
        {
            var b = Ui.B("RowButton", key, icon, () => ShowScreen(name));
            b.Margin = new Thickness(0, 0, 0, 4);
            _navButtons[name] = b;
            nav.Children.Add(b);
        }

        _ring = Ui.B("SmallButton", "RingPhone", "ring", () => _ = _svc.Sync.RingAsync());
        _stopRing = Ui.B("SmallButton", "StopRinging", "ring", () => _ = _svc.Sync.StopRingAsync());
        _sendFile = Ui.B("SmallButton", "SendFile", "file", PickAndSendFiles);
        _sendClip = Ui.B("SmallButton", "SendClipboard", "clip", () => _ = SendClipboardAsync());
        _unlink = Ui.B("OutlineButton", "Unlink", null, () => _ = UnlinkAsync());
        var commands = Ui.H(_ring, _stopRing, _sendFile, _sendClip, _unlink);
        foreach (FrameworkElement c in commands.Children) c.Margin = new Thickness(8, 0, 0, 0);
        commands.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Cols(Ui.Star, Ui.Auto);
        header.Margin = new Thickness(0, 16, 16, 12);
        header.Children.Add(Ui.V(_phone, Ui.M(_status, top: 2)));
        header.Children.Add(Ui.At(commands, 0, 1));

        var main = Ui.Rows(Ui.Auto, Ui.Star);
        main.Children.Add(header);
        main.Children.Add(Ui.At(_content, 1));
        var layout = Ui.Cols(Ui.Px(210), Ui.Star);
        layout.Children.Add(nav);
        layout.Children.Add(Ui.At(main, 0, 1));

        _snack = new Border
        {
            Child = _snackText, Padding = new Thickness(16, 10, 16, 10), CornerRadius = new CornerRadius(10), Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed,
        };
        Ui.Bg(_snack, "RaisedBrush");
        _snackTimer.Tick += (_, _) => { _snackTimer.Stop(); _snack.Visibility = Visibility.Collapsed; };

        var root = new Grid();
        root.SetResourceReference(Panel.BackgroundProperty, "BgBrush");
        root.Children.Add(layout);
        root.Children.Add(_snack);
        Content = root;

        // The module's events come off the UI thread; they and a timer refresh what is shown.
        svc.Sync.Changed += Poke;
        svc.Sync.Files.Changed += _ => Poke();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => RefreshLive();
        timer.Start();
        svc.Link.PairingRequested += r => Dispatcher.BeginInvoke(() =>
        {
            if (!_pairing) ShowPairing();
            _pair.OnPairingRequested(r);
        });
        svc.Link.PairingFinished += r => Dispatcher.BeginInvoke(async () =>
        {
            _pair.OnPairingFinished(r);
            if (r.Outcome != PairingOutcome.Paired) return;
            await Task.Delay(1500);
            if (_pairing) ClosePairing();
        });
        svc.PhoneForgotten += () => Dispatcher.BeginInvoke(ShowPairing);
        L.Changed += () => { ApplyDirection(); RefreshShown(); };
        App.Current.ThemeChanged += _ => RefreshShown();

        if (App.Offscreen)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = Top = -20000;
            ShowInTaskbar = false;
            ShowActivated = false;
        }
        ApplyDirection();
        var start = App.StartScreen ?? (svc.Phone == null ? "pair" : "notifications");
        ShowScreen(start == "pair" || _screens.ContainsKey(start) ? start : "notifications");
    }

    public void ShowScreen(string name)
    {
        if (name == "pair") { ShowPairing(); return; }
        if (!_screens.TryGetValue(name, out var screen)) return;
        _screen = name;
        if (_pairing) { _pairing = false; _svc.Link.PairingWindowOpen = App.PairingAlwaysOpen; }
        _content.Content = screen.View;
        RefreshShown();
    }

    public void ShowSettings() => ShowScreen("settings");

    /// <summary>The pair screen; the host takes pairing requests while it shows.</summary>
    public void ShowPairing()
    {
        _pairing = true;
        _svc.Link.PairingWindowOpen = true;
        _pair.Reset();
        _content.Content = _pair;
        RefreshShown();
    }

    public void ClosePairing() => ShowScreen(_screen);

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public async Task SendFilesAsync(IEnumerable<string> paths)
    {
        if (!_svc.Sync.IsConnected) { Snack(L.Get("NotConnected")); return; }
        ShowScreen("files");
        try { await _svc.Sync.SendFilesAsync(paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Snack(e.Message); }
    }

    public void PickAndSendFiles()
    {
        var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        if (d.ShowDialog(this) == true) _ = SendFilesAsync(d.FileNames);
    }

    public async Task SendClipboardAsync() => Snack(L.Get(await _svc.SendClipboardAsync() ? "Sent" : "Failed"));

    public void Snack(string text)
    {
        _snackText.Text = text;
        _snack.Visibility = Visibility.Visible;
        _snackTimer.Stop();
        _snackTimer.Start();
    }

    /// <summary>Lets the window really close (on quit) instead of hiding.</summary>
    public void AllowClose() => _allowClose = true;

    /// <summary>Captures the window as it stands into a PNG file (for --qa).</summary>
    public async Task RunQaAsync(string path)
    {
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
        var root = (FrameworkElement)Content;
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)root.ActualWidth), Math.Max(1, (int)root.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        try
        {
            using var file = File.Create(path);
            png.Save(file);
            PhoneLinkLog.Info("qa capture: " + path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { PhoneLinkLog.Warn("qa capture: " + e.Message); }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            if (!_hinted) { _hinted = true; App.Current.Tray?.ShowRunningHint(); }
        }
        base.OnClosing(e);
    }

    async Task UnlinkAsync()
    {
        var yes = new ConfirmDialog(this, L.Get("Unlink"), L.F("UnlinkBody", _svc.PhoneName), "Unlink").ShowDialog() == true;
        if (yes) await _svc.UnlinkAsync();
    }

    /// <summary>Coalesces the module's events into one refresh on the UI thread.</summary>
    void Poke()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { _pending = 0; RefreshLive(); });
    }

    /// <summary>Header, tray and the shown screen, unless it is one the user edits (settings) or checks by hand (doctor).</summary>
    void RefreshLive()
    {
        if (_pairing || _screen is not ("settings" or "doctor")) RefreshShown();
        else RefreshHeader();
    }

    void RefreshShown()
    {
        RefreshHeader();
        if (_pairing) _pair.Refresh();
        else _screens[_screen].Refresh();
        foreach (var (name, b) in _navButtons)
            if (name == _screen && !_pairing) Ui.Bg(b, "RaisedBrush"); else b.Background = Brushes.Transparent;
    }

    void RefreshHeader()
    {
        var sync = _svc.Sync;
        var linked = sync.IsConnected;
        _phone.Text = _svc.Phone == null ? L.Get("TrayNoPhone") : _svc.PhoneName;
        _status.Text = !linked ? L.Get("NotConnected")
            : (sync.PhoneBattery is { } b ? b.Pct + "% · " : "") + L.Get("Linked");
        _ring.Visibility = sync.Ringing ? Visibility.Collapsed : Visibility.Visible;
        _stopRing.Visibility = sync.Ringing ? Visibility.Visible : Visibility.Collapsed;
        _ring.IsEnabled = _stopRing.IsEnabled = _sendFile.IsEnabled = _sendClip.IsEnabled = linked;
        _unlink.Visibility = _svc.Phone != null ? Visibility.Visible : Visibility.Collapsed;
        App.Current.Tray?.Refresh();
    }

    void ApplyDirection() => FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}
