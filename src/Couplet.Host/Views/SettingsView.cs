/*
 * Builds the settings screen in code and replaces the whole Content each time Refresh runs. Each
 * row helper receives a setter delegate; a user change calls that setter and then Settings.Save.
 * The _building flag is set for the length of the build so that handlers skip events raised while
 * controls are being created. Segment rows queue another Refresh after a change, so a new theme or
 * language rebuilds the screen from the updated settings.
 */
using System.Windows.Automation;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

public sealed class SettingsView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private bool _building;

    public SettingsView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
    }

    public void Refresh()
    {
        // Handlers check this flag and return early, which keeps building the rows from writing
        // settings back.
        _building = true;
        var s = _svc.Settings;
        // Without pro, the quiet hours row shows the pro-needed subtitle and a disabled toggle
        // shown off, whatever is stored. With pro, QuietFromHour 22 and QuietToHour 7 read
        // "22:00–07:00".
        var pro = _svc.Sync.PhonePro;

        // The start-with-Windows setter always stores the value but applies it only when the
        // service has no ProfileDir and is not LoopbackOnly, and it logs a failure as a warning.
        // The language row shows EffectiveLanguage as selected but writes Language.
        var rows = new List<UIElement>
        {
            ToggleRow("StartWithWindows", null, s.StartWithWindows, v =>
            {
                s.StartWithWindows = v;
                if (_svc is { ProfileDir: null, LoopbackOnly: false })
                {
                    try { s.ApplyStartWithWindows(); }
                    catch (Exception ex) { PhoneLink.Core.PhoneLinkLog.Warn("autostart: " + ex.Message); }
                }
            }),
            ToggleRow("AutoClip", L.Get("AutoClipSub"), s.AutoSendClipboard,
                v => { s.AutoSendClipboard = v; _svc.Sync.Clipboard.AutoSend = v; }),
            ToggleRow("LockScreen", null, s.LockScreenText, v => s.LockScreenText = v),
            ToggleRow("Sound", null, s.Sound, v => s.Sound = v),
            ToggleRow("QuietHours", pro ? $"{s.QuietFromHour:00}:00–{s.QuietToHour:00}:00"
                                        : L.Get("QuietProNeeded"),
                s.QuietHours && pro, v => s.QuietHours = v, enabled: pro),
            ButtonRow("ReceivedFiles", s.ReceivedFolder, "Change", PickFolder),
            ButtonRow("AutoClipPhone", L.Get("AutoClipPhoneSub"), "SetUp",
                () => { new AutoClipDialog(_win, _svc).ShowDialog(); }),
            SegmentRow("Theme", new[] { ("dark", "Dark"), ("light", "Light"), ("system", "System") },
                s.Theme, v => { s.Theme = v; App.Current.ApplyTheme(); }),
            SegmentRow("Language", new[] { ("en", "English"), ("ar", "العربية") },
                s.EffectiveLanguage,
                v => { s.Language = v; L.Apply(v); }, literal: true),
        };

        // The version in the About line is formatted with three components.
        var panel = Ui.V(
            Ui.M(Ui.R("Settings", "ScreenTitle"), 0, 6, 0, 14),
            Ui.List(rows),
            Ui.M(Ui.T(L.F("About", typeof(App).Assembly.GetName().Version?.ToString(3)!), "Small"),
                4, 12, 4, 4)
        );
        Content = Ui.Scroll(panel);
        _building = false;
    }

    /// <summary>
    /// Column 0 holds the label and optional subtitle, and callers put their control in column 1;
    /// an empty subtitle adds no second line.
    /// </summary>
    private static Grid RowGrid(string labelKey, string? sub, out StackPanel text)
    {
        var g = Ui.Cols(Ui.Star, Ui.Auto);
        text = Ui.V(Ui.R(labelKey, "Body", 14.5, bold: true));
        if (!string.IsNullOrEmpty(sub))
            text.Children.Add(Ui.M(Ui.T(sub!, "Small"), 0, 2, 0, 0));
        text.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(Ui.At(text, 0, 0));
        g.Margin = new Thickness(16, 12, 16, 12);
        g.MinHeight = 36;
        return g;
    }

    private UIElement ToggleRow(string key, string? sub, bool value, Action<bool> set, bool enabled = true)
    {
        var row = RowGrid(key, sub, out var text);
        var cb = new CheckBox { Style = Ui.S("Toggle"), IsChecked = value, IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // The accessible name uses the same "s_" resource key as the row label.
        cb.SetResourceReference(AutomationProperties.NameProperty, "s_" + key);
        cb.Click += (_, _) =>
        {
            if (_building) return;
            set(cb.IsChecked == true);
            // Each change is saved at once, with no batching.
            _svc.Settings.Save();
        };
        row.Children.Add(Ui.At(cb, 0, 1));
        return row;
    }

    private static UIElement ButtonRow(string key, string? sub, string buttonKey, Action onClick)
    {
        var row = RowGrid(key, sub, out _);
        var b = Ui.B("SmallButton", buttonKey, onClick: onClick);
        b.Margin = new Thickness(12, 0, 0, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Ui.At(b, 0, 1));
        return row;
    }

    private UIElement SegmentRow(string key, (string value, string label)[] options,
        string current, Action<string> set, bool literal = false)
    {
        var row = RowGrid(key, null, out _);
        var box = new Border { CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1),
            Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center };
        box.SetResourceReference(Border.BorderBrushProperty, "Line2Brush");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The group name is per row, so selecting a segment in one row does not clear the other
        // rows.
        var group = "seg_" + key;
        foreach (var (value, label) in options)
        {
            var seg = new RadioButton { Style = Ui.S("Segment"), IsChecked = value == current, GroupName = group };
            if (literal) seg.Content = label; else seg.SetResourceReference(ContentControl.ContentProperty, "s_" + label);
            // Only the literal "ar" option gets the ArabicFont resource.
            if (literal && value == "ar") seg.SetResourceReference(Control.FontFamilyProperty, "ArabicFont");
            seg.Checked += (_, _) =>
            {
                if (_building) return;
                set(value);
                _svc.Settings.Save();
                // The rebuild is queued instead of run inline, so Content is not replaced while
                // this Checked handler is still running.
                Dispatcher.BeginInvoke(Refresh);
            };
            panel.Children.Add(seg);
        }
        box.Child = panel;
        row.Children.Add(Ui.At(Ui.M(box, 12, 0, 0, 0), 0, 1));
        return row;
    }

    private void PickFolder()
    {
        // The stored folder is used as the start location only if it still exists; otherwise null
        // lets the dialog choose.
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(_svc.Settings.ReceivedFolder) ? _svc.Settings.ReceivedFolder : null,
        };
        // ShowDialog returns a nullable bool, and only true saves the chosen folder and rebuilds
        // the screen.
        if (d.ShowDialog(_win) == true)
        {
            _svc.Settings.ReceivedFolder = d.FolderName;
            _svc.Settings.Save();
            Refresh();
        }
    }
}
