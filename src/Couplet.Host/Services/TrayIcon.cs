/*
 * Puts a notification-area icon up with a custom-drawn dark context menu for ringing the phone,
 * sending the clipboard or files, opening the window, settings and quitting. Refresh runs at
 * construction and whenever the menu opens. It rewrites every label, enables the phone actions
 * only while linked, and swaps the ring icon only when the link state changes. Menu and icon
 * clicks are queued onto the main window's dispatcher with BeginInvoke, so the WPF work runs on
 * its thread. Menu glyphs are WPF icons rendered to PNG and loaded as GDI bitmaps. The ring icon
 * is drawn directly with GDI.
 */
using System.Drawing;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using WpfColor = System.Windows.Media.Color;
using WpfIcon = Couplet.Host.Controls.Icon;

namespace Couplet.Host.Services;

/// <summary>
/// Notification-area icon with a dark, dependency-free context menu: the renderer draws dark
/// surfaces and light icons/text using the same hugeicons glyph set as the app (rendered to PNG).
/// The ring icon reflects the link state.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    // Menu palette (matches the app's dark surfaces).
    private static readonly Color MenuBg = Color.FromArgb(38, 43, 56);
    private static readonly Color MenuInk = Color.FromArgb(238, 241, 246);
    private static readonly Color MenuMuted = Color.FromArgb(170, 178, 195);
    private static readonly Color MenuHover = Color.FromArgb(51, 58, 75);
    private static readonly Color MenuLine = Color.FromArgb(58, 65, 82);

    private readonly CoupletService _svc;
    private readonly MainWindow _window;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _header, _ring, _clip, _file, _open, _settings, _quit;
    /// <summary>
    /// Null until the first Refresh, so that call always assigns an icon. Afterwards it holds the
    /// link state the current icon shows.
    /// </summary>
    private bool? _linkedIcon;

    public TrayIcon(CoupletService svc, MainWindow window)
    {
        _svc = svc; _window = window;
        var font = new Font("Segoe UI", 10f);

        // The header is disabled so it can't be clicked. The renderer also keeps index 0 muted and
        // never highlights disabled rows.
        _header = new ToolStripMenuItem("") { Enabled = false, Font = new Font("Segoe UI", 9f) };
        // The menu toggles: it stops ringing if the phone is ringing, otherwise it starts ringing.
        // Refresh relabels the item to match.
        _ring = Item("ring", () => _window.Dispatcher.BeginInvoke(async () =>
        {
            if (_svc.Sync.Ringing) await _svc.Sync.StopRingAsync(); else await _svc.Sync.RingAsync();
        }));
        _clip = Item("clip", () => _window.Dispatcher.BeginInvoke(async () => await _window.SendClipboardAsync()));
        _file = Item("file", () => _window.Dispatcher.BeginInvoke(() => _window.PickAndSendFiles()));
        _open = Item("pc", () => _window.Dispatcher.BeginInvoke(() => _window.ShowAndActivate()));
        _settings = Item("gear", () => _window.Dispatcher.BeginInvoke(() => { _window.ShowAndActivate(); _window.ShowSettings(); }));
        _quit = Item("x", () => _window.Dispatcher.BeginInvoke(async () => await App.Current.QuitAsync()));

        var menu = new ContextMenuStrip
        {
            Font = font,
            ShowImageMargin = true,
            BackColor = MenuBg, ForeColor = MenuInk,
            Renderer = new DarkRenderer(),
            Padding = new Padding(0, 6, 0, 6),
            DropShadowEnabled = true,
        };
        menu.Items.AddRange(new ToolStripItem[] { _header, new ToolStripSeparator(),
            _ring, _clip, _file, new ToolStripSeparator(), _open, _settings, _quit });
        // This runs after AddRange, so it covers separators and the header too. The header's muted
        // color is applied next.
        foreach (ToolStripItem item in menu.Items) { item.ForeColor = MenuInk; item.Padding = new Padding(4, 6, 4, 6); }
        _header.ForeColor = MenuMuted;
        menu.Opening += (_, _) => Refresh();

        _icon = new NotifyIcon { ContextMenuStrip = menu, Visible = true, Text = "Couplet" };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _window.Dispatcher.BeginInvoke(() => _window.ShowAndActivate()); };
        Refresh();
    }

    /// <summary>
    /// Items start with empty text because Refresh assigns every label, so language changes show on
    /// the next menu open.
    /// </summary>
    private ToolStripMenuItem Item(string icon, Action onClick) =>
        new("", RenderGlyph(icon, MenuInk, 20), (_, _) => onClick());

    public void Refresh()
    {
        var linked = _svc.Sync.IsConnected;
        var paired = _svc.Phone != null;
        var name = _svc.PhoneName;
        var battery = _svc.Sync.PhoneBattery;
        // Example: a paired, linked phone named N at 82% gives "N · 82% · " plus the Linked
        // string. With no battery data the percentage part is dropped.
        _header.Text = !paired ? L.Get("TrayNoPhone")
            : linked ? $"{name} · {(battery != null ? battery.Pct + "% · " : "")}{L.Get("Linked")}"
            : $"{name} · {L.Get("NotConnected")}";
        _ring.Text = L.Get(_svc.Sync.Ringing ? "StopRinging" : "RingPhone");
        _clip.Text = L.Get("SendClipboard");
        _file.Text = L.Get("SendFile");
        _open.Text = L.Get("TrayOpen");
        _settings.Text = L.Get("Settings");
        _quit.Text = L.Get("Quit");
        _clip.Enabled = _file.Enabled = _ring.Enabled = linked;

        if (_linkedIcon != linked)
        {
            _linkedIcon = linked;
            // The new icon is assigned before the old one is disposed, so the tray never points at
            // a disposed icon.
            var old = _icon.Icon;
            _icon.Icon = RingIcon(linked);
            old?.Dispose();
        }

        var text = $"Couplet · {_header.Text}";
        // The tooltip is cut to its first 63 characters, so a long phone name can't overflow it.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    public void ShowRunningHint()
    {
        _icon.BalloonTipTitle = "Couplet";
        _icon.BalloonTipText = L.Get("StillRunning");
        _icon.ShowBalloonTip(4000);
    }

    // ---- icon drawing ------------------------------------------------------

    /// <summary>Ring icon drawn with GDI: green when linked, grey when not.</summary>
    public static Icon RingIcon(bool linked, int size = 32)
    {
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // At size 32: ring diameter r = 18.56 and pen 2.88. Two dots of diameter 7.04 are
            // centered on the ring's left and right edges at (cx ± r/2, cy).
            var color = linked ? Color.FromArgb(94, 224, 181) : Color.FromArgb(154, 166, 190);
            float r = size * 0.58f, cx = size / 2f, cy = size / 2f;
            using var pen = new Pen(color, size * 0.09f);
            g.DrawEllipse(pen, cx - r / 2, cy - r / 2, r, r);
            float d = size * 0.22f;
            using var brush = new SolidBrush(color);
            g.FillEllipse(brush, cx - r / 2 - d / 2, cy - d / 2, d, d);
            g.FillEllipse(brush, cx + r / 2 - d / 2, cy - d / 2, d, d);
        }
        // GetHicon creates an unmanaged handle. The clone is an independent icon, so the handle
        // can be freed right away with DestroyIcon.
        var hicon = bmp.GetHicon();
        var icon = (Icon)Icon.FromHandle(hicon).Clone();
        DestroyIcon(hicon);
        return icon;
    }

    /// <summary>Menu glyph: one of the app's icons (hugeicons set) as a transparent PNG bitmap.</summary>
    public static Bitmap RenderGlyph(string kind, Color color, int size)
    {
        var icon = new WpfIcon
        {
            Kind = kind, Size = size,
            Foreground = new System.Windows.Media.SolidColorBrush(WpfColor.FromArgb(color.A, color.R, color.G, color.B)),
            StrokeWidth = 1.7,
        };
        // Measure and Arrange lay the element out without a window, so it renders at the requested
        // size.
        icon.Measure(new System.Windows.Size(size, size));
        icon.Arrange(new System.Windows.Rect(0, 0, size, size));
        // 96 DPI maps one device-independent unit to one pixel, making the bitmap exactly size ×
        // size.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(icon);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        // The stream is left open because a GDI Bitmap created from a stream needs that stream for
        // its whole lifetime.
        var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        stream.Position = 0;
        return new Bitmap(stream);
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the notification area before its resources are
        // released.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>Dark menu renderer: dark surfaces, light text/icons, inset hover row.</summary>
    private sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = true; }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var selected = e.Item.Selected && e.Item.Enabled;
            // The hover fill is inset 4 pixels on each side, leaving a menu-colored gutter around
            // the highlighted row.
            var rect = new Rectangle(4, 0, e.Item.Width - 8, e.Item.Height);
            using var b = new SolidBrush(selected ? MenuHover : MenuBg);
            e.Graphics.FillRectangle(b, rect);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var p = new Pen(MenuLine);
            var y = e.Item.Height / 2;
            // The separator is drawn as one line across the full item width at half its height,
            // replacing the base two-tone separator.
            e.Graphics.DrawLine(p, 0, y, e.Item.Width, y);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? MenuInk : MenuMuted;
            if (e.Item.Owner?.Items.IndexOf(e.Item) == 0) e.TextColor = MenuMuted; // header row
            base.OnRenderItemText(e);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using var b = new SolidBrush(MenuBg);
            // The image margin is painted in the menu background so the icon column doesn't show a
            // separate band.
            e.Graphics.FillRectangle(b, e.AffectedBounds);
        }
    }

    /// <summary>
    /// This palette covers the parts the base renderer still paints itself (drop-down background,
    /// border, selection, separators), so they match the custom overrides.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => MenuBg;
        public override Color MenuBorder => MenuLine;
        public override Color ImageMarginGradientBegin => MenuBg;
        public override Color ImageMarginGradientMiddle => MenuBg;
        public override Color ImageMarginGradientEnd => MenuBg;
        public override Color MenuItemSelected => MenuHover;
        public override Color MenuItemBorder => MenuHover;
        public override Color SeparatorDark => MenuLine;
        public override Color SeparatorLight => MenuLine;
    }

    /// <summary>
    /// Frees the HICON handle returned by Bitmap.GetHicon in RingIcon.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint h);
}
