/*
 * Shows the synced clipboard history as a searchable list when the phone reports Pro, and a locked
 * notice otherwise. Both sit in one root grid, and Refresh toggles which one is visible. Refresh
 * filters the history and builds a signature from the query, the language and each shown entry's
 * id and pin state. It rebuilds the rows only when that signature changes. Each row picks an icon
 * from its entry's flags and text, and its Copy, Pin and Dismiss actions act on the shared service
 * state.
 */
using System.Text.RegularExpressions;
using Couplet.Core;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>Phone clipboard: the copies phone and PC traded over sync. A row's Copy button puts it back on
/// this PC's clipboard.</summary>
public sealed partial class ClipboardView : UserControl
{
    [GeneratedRegex(@"^(https?://|www\.|[a-z0-9-]+\.(com|org|net|io|me|app|dev|eg)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex UrlLike();

    /// <summary>
    /// Case-sensitive, matched anywhere as a whole word: 1Z plus 16 uppercase letters or digits, or
    /// two letters, nine digits and two letters, such as "AB123456789CD".
    /// </summary>
    [GeneratedRegex(@"\b(1Z[0-9A-Z]{16}|[A-Z]{2}\d{9}[A-Z]{2})\b")]
    private static partial Regex TrackingLike();

    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private readonly TextBox _search = Ui.Input("");
    private readonly ContentControl _list = new() { Focusable = false };
    private readonly Grid _pro;
    private readonly ContentControl _locked = new() { Focusable = false };
    /// <summary>
    /// Starts as "-", which no computed signature can equal because each one contains "|". So the
    /// first Pro Refresh always builds the list.
    /// </summary>
    private string _sig = "-";

    public ClipboardView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;
        _pro = Ui.Rows(Ui.Auto, Ui.Star);
        var searchGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        _search.Padding = new Thickness(40, 0, 14, 0);
        _search.MinHeight = 40;
        _search.SetResourceReference(TagProperty, "s_SearchCopies");
        _search.TextChanged += (_, _) => { _sig = "-"; Refresh(); };
        searchGrid.Children.Add(_search);
        var searchIcon = Ui.I("search", 17, "MutedBrush");
        searchIcon.HorizontalAlignment = HorizontalAlignment.Left;
        searchIcon.Margin = new Thickness(15, 0, 0, 0);
        searchIcon.IsHitTestVisible = false;
        searchGrid.Children.Add(searchIcon);
        _pro.Children.Add(Ui.At(searchGrid, 0));
        _pro.Children.Add(Ui.At(_list, 1));

        var root = new Grid();
        root.Children.Add(_pro);
        root.Children.Add(_locked);
        Content = root;
    }

    public void Refresh()
    {
        bool pro = _svc.Sync.PhonePro;
        _pro.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
        _locked.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        if (!pro)
        {
            // Built on the first non-Pro refresh and kept after that.
            _locked.Content ??= Locked();
            return;
        }
        IReadOnlyList<ClipEntry> items = _svc.Sync.Clipboard.History.Items;
        string q = _search.Text.Trim();
        // A non-empty query hides every sensitive entry and keeps the others whose text contains
        // it, ignoring case. An empty query leaves the history unfiltered, sensitive entries
        // included.
        if (q.Length > 0) items = items.Where(i => !i.Sensitive && i.Text.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // With query "ab" and entries 7 (pinned) and 9, the signature is "ab|<lang>|7True,9False".
        // Changing the query, the language, the ids, their order or a pin state changes it.
        string sig = $"{q}|{L.Lang}|{string.Join(",", items.Select(i => i.Id + i.Pinned))}";
        if (sig == _sig) return;
        _sig = sig;
        if (items.Count == 0)
        {
            var empty = Ui.R("NoCopies", "Muted");
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(0, 60, 0, 0);
            _list.Content = empty;
            return;
        }
        // Only the first 100 matching entries get rows.
        var list = Ui.List(items.Take(100).Select(Row));
        list.VerticalAlignment = VerticalAlignment.Top;
        _list.Content = Ui.Scroll(list);
    }

    private FrameworkElement Row(ClipEntry e)
    {
        string display = e.Display.ReplaceLineEndings(" ");
        // Icon priority is pinned, then sensitive, then URL-like, then tracking-like, else plain,
        // so a pinned URL shows the pin icon.
        string type = e.Pinned ? "pin" : e.Sensitive ? "lock" : UrlLike().IsMatch(e.Text) ? "link" :
            TrackingLike().IsMatch(e.Text.Trim()) ? "package" : "clip";
        string body = e.Sensitive ? display + " " + L.Get("PasswordNote") : display;
        string sub = L.Get(e.FromPhone ? "FromPhoneCap" : "FromPc");
        // Pinned entries show the pinned label plus either the private note or the source.
        // Unpinned sensitive entries show only the sent-private text, and all others show source
        // and time.
        string when = e.Pinned ? L.Get("Pinned") + " · " + (e.Sensitive ? L.Get("PrivateNotKept") : sub) :
            e.Sensitive ? L.Get("SentPrivate") : $"{sub} · {L.Time(e.Ts)}";
        var grid = Ui.Cols(Ui.Px(32), Ui.Star, Ui.Auto);
        grid.Children.Add(Ui.At(Ui.I(type, 18, "Ink2Brush"), 0, 0));
        grid.Children.Add(Ui.At(Ui.V(Ui.Bidi(Ui.Trim(Ui.T(body, "Body", 14.5, true)), e.Text),
                Ui.M(Ui.Trim(Ui.T(when, "Small")), 0, 2, 0, 0)), 0, 1));
        var copy = Ui.B("SmallButton", "Copy", onClick: () =>
        {
            _svc.Clipboard.SetText(e.Text);
            _win.Snack(L.Get("Copied"));
        });
        // Sensitive or empty entries can't be copied back.
        copy.IsEnabled = !e.Sensitive && e.Text.Length > 0;
        copy.Margin = new Thickness(10, 0, 0, 0);
        grid.Children.Add(Ui.At(copy, 0, 2));
        var row = new Border { Child = grid, Padding = new Thickness(14, 11, 14, 11), Background = Brushes.Transparent };
        // Right-click menu: the row's secondary actions.
        var menu = new ContextMenu();
        var pin = new MenuItem { Header = L.Get(e.Pinned ? "Unpin" : "Pin") };
        // Toggles from the pin state captured when the row was built.
        pin.Click += (_, _) => _svc.Sync.Clipboard.History.SetPinned(e.Id, !e.Pinned);
        var del = new MenuItem { Header = L.Get("Dismiss") };
        del.Click += (_, _) => _svc.Sync.Clipboard.History.Remove(e.Id);
        menu.Items.Add(pin);
        menu.Items.Add(del);
        row.ContextMenu = menu;
        return row;
    }

    private FrameworkElement Locked()
    {
        var p = Ui.V(Ui.I("lock", 26, "PrimaryBrush"),
            Ui.M(Ui.R("ProLockedTitle", "Body", 16, true), 0, 12, 0, 0),
            Ui.M(Ui.R("ProLockedBody", "Muted"), 0, 6, 0, 0));
        ((FrameworkElement)p.Children[0]).HorizontalAlignment = HorizontalAlignment.Left;
        var panel = Ui.Panel(p, new(20, 18, 20, 20));
        panel.VerticalAlignment = VerticalAlignment.Top;
        panel.MaxWidth = 520;
        panel.HorizontalAlignment = HorizontalAlignment.Left;
        return panel;
    }
}
