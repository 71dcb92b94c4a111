/*
 * Builds the main window in code: a six-entry navigation column, a header with the phone's name,
 * battery and link state, a content area holding either the chosen screen or the pair view, and a
 * snackbar. Sync module and link events arrive off the UI thread and are marshalled through the
 * dispatcher. Module events are coalesced by Poke into one RefreshLive call, and a two-second
 * timer also calls RefreshLive. _screen remembers the last normal screen while _pairing marks the
 * pair view, so ClosePairing can return there. Closing only hides the window until AllowClose has
 * been called.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Couplet.Host.Services;
using Couplet.Host.Views;
using PhoneLink.Core;

namespace Couplet.Host;

/// <summary>
/// The main window: a header with the phone's state and the unlink, the screens and their navigation,
/// the pair screen while no phone is paired, and a snackbar. Closing it hides it to the tray.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Name must match a key of _screens, since each nav button calls ShowScreen(name).
    /// </summary>
    private static readonly (string Name, string Key, string Icon)[] Nav =
    [
        ("notifications", "Notifications", "bell"), ("texts", "Texts", "msg"), ("clipboard", "Clipboard", "clip"),
        ("files", "Files", "file"), ("settings", "Settings", "gear"), ("doctor", "Doctor", "shield"),
    ];

    private readonly CoupletService _svc;
    private readonly Dictionary<string, (UserControl View, Action Refresh)> _screens;
    private readonly Dictionary<string, Button> _navButtons = [];
    private readonly PairView _pair;
    private readonly DoctorView _doctor;
    private readonly ContentControl _content = new() { Focusable = false, Margin = new Thickness(0, 0, 16, 16) };
    private readonly TextBlock _phone = Ui.T("", "Body", 16, true);
    private readonly TextBlock _status = Ui.T("", "Small");
    private readonly Button _unlink;
    private readonly TextBlock _snackText = Ui.T("", "Body");
    private readonly Border _snack;
    private readonly DispatcherTimer _snackTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Kept while the pair view shows, so ClosePairing knows where to return.
    /// </summary>
    private string _screen = "notifications";
    /// <summary>
    /// _hinted limits the tray's running hint to the first hide.
    /// </summary>
    private bool _pairing, _allowClose, _hinted;
    /// <summary>
    /// A bit set of OtherChange and ModuleChanged, touched only through Interlocked.
    /// </summary>
    private int _pending;

    public MainWindow(CoupletService svc)
    {
        _svc = svc;
        Title = "Couplet";
        Width = 1000; Height = 700; MinWidth = 760; MinHeight = 520;
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(ForegroundProperty, "InkBrush");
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
            ["settings"] = (settings, settings.Refresh), ["doctor"] = (_doctor, _doctor.Refresh),
        };

        var nav = new StackPanel { Margin = new Thickness(12, 16, 12, 16) };
        foreach (var (name, key, icon) in Nav)
        {
            var b = Ui.B("RowButton", key, icon, () => ShowScreen(name));
            b.Margin = new Thickness(0, 0, 0, 4);
            _navButtons[name] = b;
            nav.Children.Add(b);
        }

        // The task is discarded so the click returns while the confirm dialog and the unlink run.
        _unlink = Ui.B("OutlineButton", "Unlink", null, () => _ = UnlinkAsync());
        _unlink.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Cols(Ui.Star, Ui.Auto);
        header.Margin = new Thickness(0, 16, 16, 12);
        header.Children.Add(Ui.V(_phone, Ui.M(_status, top: 2)));
        header.Children.Add(Ui.At(_unlink, 0, 1));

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
        // The timer stops itself, so the snackbar hides once, three seconds after the latest
        // Snack.
        _snackTimer.Tick += (_, _) => { _snackTimer.Stop(); _snack.Visibility = Visibility.Collapsed; };

        var root = new Grid();
        root.SetResourceReference(Panel.BackgroundProperty, "BgBrush");
        root.Children.Add(layout);
        root.Children.Add(_snack);
        Content = root;

        // The module's events come off the UI thread; they and a timer refresh what is shown.
        svc.Sync.Changed += () => Poke(ModuleChanged);
        // File transfer changes count as OtherChange, so they never rebuild the notifications
        // screen.
        svc.Sync.Files.Changed += _ => Poke(OtherChange);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Passes false, so a shown notifications screen only gets its header refreshed.
        timer.Tick += (_, _) => RefreshLive(false);
        timer.Start();
        // A request opens the pair screen if it is not already showing, then hands the request to
        // it.
        svc.Link.PairingRequested += r => Dispatcher.BeginInvoke(() =>
        {
            if (!_pairing) ShowPairing();
            _pair.OnPairingRequested(r);
        });
        svc.Link.PairingFinished += r => Dispatcher.BeginInvoke(async () =>
        {
            _pair.OnPairingFinished(r);
            if (r.Outcome != PairingOutcome.Paired) return;
            // The pair view keeps the result on screen for 1.5 s. If the user left the pair screen
            // meanwhile, nothing more happens.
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
        // App.StartScreen wins; otherwise "pair" without a phone. An unknown name such as "foo"
        // falls back to "notifications".
        var start = App.StartScreen ?? (svc.Phone == null ? "pair" : "notifications");
        ShowScreen(start == "pair" || _screens.ContainsKey(start) ? start : "notifications");
    }

    public void ShowScreen(string name)
    {
        if (name == "pair") { ShowPairing(); return; }
        // Unknown names are ignored and the current content stays.
        if (!_screens.TryGetValue(name, out var screen)) return;
        _screen = name;
        // Opening the doctor screen checks the firewall rule again.
        if (name == "doctor") _doctor.Recheck();
        // Leaving the pair view returns the host's pairing window to the App.PairingAlwaysOpen
        // setting.
        if (_pairing) { _pairing = false; _svc.Link.PairingWindowOpen = App.PairingAlwaysOpen; }
        _content.Content = screen.View;
        RefreshShown();
    }

    public void ShowSettings() => ShowScreen("settings");

    /// <summary>The pair screen; the host takes pairing requests while it shows.</summary>
    public void ShowPairing()
    {
        // _screen is left unchanged here, so ClosePairing goes back to the previous screen.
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
        // A minimized window is restored before Activate.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public async Task SendFilesAsync(IEnumerable<string> paths)
    {
        // While no phone is connected the transfers stay queued and are offered when it connects.
        if (!_svc.Sync.IsConnected) Snack(L.Get("NotConnected"));
        else ShowScreen("files");
        try { await _svc.Sync.SendFilesAsync(paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Snack(e.Message); }
    }

    public void PickAndSendFiles()
    {
        // The dialog needs its owner's handle, which a window never shown yet (--tray) lacks.
        ShowAndActivate();
        var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        // SendFilesAsync handles its own IO and access errors, so the task can be discarded.
        if (d.ShowDialog(this) == true) _ = SendFilesAsync(d.FileNames);
    }

    public async Task SendClipboardAsync() => Snack(L.Get(await _svc.SendClipboardAsync() ? "Sent" : "Failed"));

    public void Snack(string text)
    {
        _snackText.Text = text;
        _snack.Visibility = Visibility.Visible;
        // Stop then Start restarts the three seconds from the latest message.
        _snackTimer.Stop();
        _snackTimer.Start();
    }

    /// <summary>Lets the window really close (on quit) instead of hiding.</summary>
    public void AllowClose() => _allowClose = true;

    /// <summary>Captures the window as it stands into a PNG file (for --qa).</summary>
    public async Task RunQaAsync(string path)
    {
        // Waiting for ApplicationIdle lets layout finish, so ActualWidth and ActualHeight are
        // current.
        await Dispatcher.InvokeAsync(UpdateLayout, DispatcherPriority.ApplicationIdle);
        var root = (FrameworkElement)Content;
        // At least one pixel each way, because RenderTargetBitmap refuses a zero size, as before
        // the window has been laid out.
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
            // The close is cancelled and the window hidden; base.OnClosing still runs.
            e.Cancel = true;
            Hide();
            if (!_hinted) { _hinted = true; App.Current.Tray?.ShowRunningHint(); }
        }
        base.OnClosing(e);
    }

    private async Task UnlinkAsync()
    {
        // Only a confirmed dialog (true) unlinks; cancelling gives false or null.
        var yes = new ConfirmDialog(this, L.Get("Unlink"), L.F("UnlinkBody", _svc.PhoneName), "Unlink").ShowDialog() == true;
        if (yes) await _svc.UnlinkAsync();
    }

    // The bits of _pending: what the coalesced events were; the module's own Changed is told apart.
    private const int OtherChange = 1, ModuleChanged = 2;

    /// <summary>Coalesces the module's events into one refresh on the UI thread.</summary>
    private void Poke(int what)
    {
        // Interlocked.Or returns the earlier value, so only the first event since the last drain
        // posts a dispatcher call. Later events just add bits. For example, Files.Changed then
        // Sync.Changed before the callback runs makes Exchange read 3, and RefreshLive gets true.
        if (Interlocked.Or(ref _pending, what) == 0)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () => RefreshLive((Interlocked.Exchange(ref _pending, 0) & ModuleChanged) != 0));
    }

    /// <summary>
    /// Header, tray and the shown screen. Notifications only on the module's Changed: its cards are
    /// rebuilt, which moves the reply box's caret. Settings never, since the user edits it.
    /// </summary>
    private void RefreshLive(bool moduleChanged)
    {
        // While pairing, everything refreshes. On settings, only the header does. On
        // notifications, a full refresh happens only for a module Changed; any other screen always
        // refreshes fully.
        if (_pairing || _screen != "settings" && (moduleChanged || _screen != "notifications")) RefreshShown();
        else RefreshHeader();
    }

    private void RefreshShown()
    {
        RefreshHeader();
        if (_pairing) _pair.Refresh();
        else _screens[_screen].Refresh();
        // Only the current nav button is highlighted, and none while the pair view shows.
        foreach (var (name, b) in _navButtons)
            if (name == _screen && !_pairing) Ui.Bg(b, "RaisedBrush"); else b.Background = Brushes.Transparent;
    }

    private void RefreshHeader()
    {
        var sync = _svc.Sync;
        var linked = sync.IsConnected;
        _phone.Text = _svc.Phone == null ? L.Get("TrayNoPhone") : _svc.PhoneName;
        // With a known battery this reads like "80% · " before the localized "Linked" text.
        _status.Text = !linked ? L.Get("NotConnected")
            : (sync.PhoneBattery is { } b ? b.Pct + "% · " : "") + L.Get("Linked");
        // Unlink stays visible while a phone is paired, even when it is not connected.
        _unlink.Visibility = _svc.Phone != null ? Visibility.Visible : Visibility.Collapsed;
        App.Current.Tray?.Refresh();
    }

    private void ApplyDirection() => FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
}
