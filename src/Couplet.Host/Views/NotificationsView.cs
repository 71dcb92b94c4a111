using System.Windows.Documents;
using System.Windows.Input;
using Couplet.Core;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>
///   The inbox: every mirrored message can carry its own quick reply box, the box expands on
///   focus (one at a time), Enter sends, and the whole view is a file drop target.
///
///   Rows are rebuilt on every snapshot, so in-progress input is lifted out of — and put back
///   into — the tree by hand; otherwise a bubble landing while you are typing would eat your draft.
/// </summary>
public sealed class NotificationsView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private readonly StackPanel _list = new();
    private readonly ContentControl _digest = new() { Focusable = false };

    // In-progress text by notification key. Keyed rather than by control, because a control that
    // is mid-prune must not be the thing that decides what you typed.
    private readonly Dictionary<string, string> _drafts = new();
    private readonly Dictionary<string, string> _errors = new();
    private string? _expanded;

    /// <summary>
    ///   true once the user has walked the inbox by hand. Until then the topmost card that has a
    ///   reply is expanded, so a single-tap hold surfaces a box to type into instead of a row of
    ///   chips you might miss.
    /// </summary>
    private bool _expandedByUser;

    public NotificationsView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;

        var root = Ui.Rows(Ui.Auto, Ui.Star, Ui.Auto);
        root.Children.Add(Ui.At(_digest, 0, 0, cs: 1));
        root.Children.Add(Ui.At(Ui.Scroll(_list), 1, 0, cs: 1));

        // The whole inbox is a target for sending files to the phone.
        var drop = Ui.M(Ui.DropZone("DropFiles", f => _win.SendFilesAsync(f)),
                        top: 10);            // a clear gap above the drop zone
        root.Children.Add(Ui.At(drop, 2, 0, cs: 1));

        Content = root;

        // A failed action is reported by the sync module, so the snackbar is driven from here.
        _svc.Sync.ActionResult += (_, ok, _) =>
        {
            // The handler may run off the UI thread, so the snackbar is marshalled through the
            // Dispatcher. Only failures are reported here.
            if (!ok) Dispatcher.BeginInvoke(() => _win.Snack(L.Get("ReplyFailed")));
        };
    }

    public void Refresh()
    {
        var sync = _svc.Sync;
        // The digest shows only when PhonePro is set and a digest exists. Otherwise the slot is
        // emptied.
        _digest.Content = sync.PhonePro && sync.Digest is { } d ? DigestCard(d) : null;

        // Record what is being typed and which card, if any, to put the caret back in
        // once everything has been rebuilt.
        string? keepTyping = null;
        foreach (var box in FindBoxes())
        {
            // Drafts are taken from the old tree before it is cleared. The box's DataContext is
            // always the notification key it was built with, so the cast holds for every box that
            // FindBoxes yields.
            _drafts[(string)box.DataContext!] = box.Text;
            if (box.IsKeyboardFocusWithin) keepTyping = (string)box.DataContext!;
        }

        var all = sync.Notifications.Items;

        // Default to the topmost card that has a reply, so the first tap on a notification surfaces
        // a box to type into instead of five chips the eye passes over. Once the user collapses or
        // expands a card themselves, the default stands down — see _expandedByUser.
        if (!_expandedByUser
            || all.All(x => x.Key != _expanded))
        {
            _expandedByUser = false;
            // Null when no visible card has a reply action. In that case no card opens a box.
            _expanded = all.FirstOrDefault(x => x.ReplyAction != null && !x.Hidden)?.Key;
        }

        // This must come after the draft loop above. Clearing first would drop the boxes before
        // their text was saved.
        _list.Children.Clear();
        if (all.Count == 0)
        {
            var empty = Ui.V(Ui.R("NoNotifications", "Body", 15, bold: true),
                             Ui.M(Ui.R("NoNotificationsHint", "Muted"), top: 6));
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new(0, 80, 0, 0);
            _list.Children.Add(empty);
            // Returning here skips focus restore. Saved drafts stay in _drafts and reappear if
            // their card returns.
            return;
        }

        TextBox? restore = null;
        foreach (var item in all)
        {
            var card = Card(item, out var box);
            _list.Children.Add(card);
            if (box != null && item.Key == keepTyping) restore = box;
        }

        // Only after the tree is whole is there anywhere to put the focus back to.
        if (restore != null)
        {
            // Focus and caret are set only once the new box is in the tree. The caret goes to the
            // end so typing continues after the restored draft.
            restore.Focus();
            restore.CaretIndex = restore.Text.Length;
        }
    }

    private IEnumerable<TextBox> FindBoxes()
    {
        // Only direct children of _list are searched. Card stores its reply box in Tag, so cards
        // without a box carry a null Tag and are skipped.
        foreach (var child in _list.Children)
            if (child is FrameworkElement fe && fe.Tag is TextBox box)
                yield return box;
    }

    private Border Card(NotifPost n, out TextBox? replyBox)
    {
        replyBox = null;
        var sync = _svc.Sync;
        string title = n.Title ?? n.App ?? "";

        var root = Ui.Cols(Ui.Px(48), Ui.Star);

        // Avatar slot.
        root.Children.Add(Ui.At(Ui.Avatar(Ui.InitialOf(n.Person ?? title)), 0, 0, cs: 1));

        var body = Ui.At(new StackPanel(), 0, 1, cs: 1);

        var top = Ui.Cols(Ui.Star, Ui.Auto);

        // Runs rather than a Replace()d string: the app name is set apart, and the
        // bidi wrapper has to enclose both without touching their FlowDirection.
        var titleLine = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis,
                                        TextWrapping = TextWrapping.NoWrap, Style = Ui.S("Body") };
        titleLine.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold, FontSize = 14.5 });
        if (!string.IsNullOrEmpty(n.App) && n.App != title)
        {
            var app = new Run("  " + n.App) { FontSize = 12.5 };
            app.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
            titleLine.Inlines.Add(app);
        }
        top.Children.Add(Ui.At(Ui.Bidi(titleLine, title), 0, 0, cs: 1));

        // The timestamp sits where the dismiss button will be, and the two trade places on hover.
        var time = Ui.At(Ui.T(L.Time(n.Ts), "Small"), 0, 1, cs: 1);
        time.VerticalAlignment = VerticalAlignment.Top;
        var dismiss = new Button
        {
            Style = Ui.S("IconButton"), Tag = "x", Width = 26, Height = 26,
            Visibility = Visibility.Collapsed, Margin = new(0, -4, -6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        dismiss.SetResourceReference(FrameworkElement.ToolTipProperty, "s_Dismiss");
        // The task is discarded. Success or failure arrives through the sync module, not from this
        // handler.
        dismiss.Click += (_, _) => _ = sync.DismissAsync(n.Key);

        top.Children.Add(time);
        // The time and dismiss sit in the same cell, column 1. Only one of them is visible at a
        // time.
        top.Children.Add(Ui.At(dismiss, 0, 1, cs: 1));
        body.Children.Add(top);

        // A MessagingStyle post is the whole conversation, oldest first — show it back as one,
        // rather than a single preview line that contradicts the count just above it.
        if (!n.Hidden && n.Lines is { Count: > 1 } lines)
        {
            var log = new StackPanel { Margin = new(0, 3, 0, 0) };
            // The last three lines are taken before empty texts are filtered out. A card can
            // therefore show fewer than three lines.
            foreach (var l in lines.TakeLast(3).Where(l => !string.IsNullOrEmpty(l.Text)))
            {
                var line = Ui.Bidi(Ui.T(l.Text.ReplaceLineEndings(" "), "Body"));
                line.TextTrimming = TextTrimming.CharacterEllipsis;
                line.TextWrapping = TextWrapping.NoWrap;
                log.Children.Add(line);
            }
            body.Children.Add(log);
        }
        else
        {
            var text = n.Hidden ? Ui.R("HiddenByAndroid", "Muted")
                                : Ui.Bidi(Ui.T(n.Text ?? "", "Body"));
            if (n.Hidden) text.FontStyle = FontStyles.Italic;
            text.MaxHeight = 64;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(Ui.M(text, top: 3));
        }

        var open = n.ReplyAction != null && _expanded == n.Key;
        TextBox? box = null;

        void send(string t)
        {
            // Whitespace-only input is ignored. Otherwise the draft is removed before the box is
            // cleared, so a refresh during the send cannot put the old text back.
            t = t.Trim();
            if (t.Length == 0) return;
            _drafts.Remove(n.Key);
            if (box != null) box.Text = "";
            _ = SendAsync(n.Key, t);
        }

        var chips = new WrapPanel { Margin = new(0, 8, 0, 0) };

        // Suggested replies first.
        if (n.ReplyAction != null && sync.PhonePro)
            foreach (var r in sync.Notifications.RepliesFor(n.Key))
            {
                var gen = Ui.B("ChipButton", null, "sparkle", () => send(r), r);
                gen.Margin = new(0, 0, 6, 4);
                chips.Children.Add(gen);
            }

        foreach (var a in n.Actions ?? new())
        {
            // While the box is open, the reply action is left out of the chips. Enter and Send
            // cover it.
            if (a.Reply && open) continue;                       // its slot is the box below
            var kind = a.Reply       ? "msg"
                     : a.Title.Contains("call", StringComparison.OrdinalIgnoreCase)
                    || a.Title.Contains("اتصال", StringComparison.Ordinal) ? "call" : "open";
            var chip = Ui.B("ActionChip", null, kind, () =>
            {
                if (a.Reply)
                {
                    // Setting the flag keeps the automatic default from moving the box elsewhere
                    // on later snapshots.
                    _expanded = n.Key; _expandedByUser = true;   // a chip counts as the user engaging
                    Refresh();
                    // The box exists only after Refresh rebuilds the rows, so focusing has to
                    // follow it.
                    FindBoxes().FirstOrDefault(b => (string)b.DataContext! == n.Key)?.Focus();
                }
                else _ = sync.ActionAsync(n.Key, a.Id);
            }, a.Title);
            chip.Margin = new(0, 0, 6, 4);
            chips.Children.Add(chip);
        }
        if (chips.Children.Count > 0) body.Children.Add(chips);

        if (open)
        {
            var replyRow = Ui.Cols(Ui.Star, Ui.Auto);
            replyRow.Margin = new(0, 8, 0, 0);

            // Keyed to this card: rows are rebuilt every snapshot, so without the key a
            // survivor can't be told apart from the one that was just replaced.
            box = Ui.Input(L.F("ReplyTo", title));
            box.DataContext = n.Key;
            box.MinHeight = 40;
            // A saved draft for this key is put back into the rebuilt box.
            box.Text = _drafts.GetValueOrDefault(n.Key) ?? "";

            // Enter sends.
            Ui.OnEnter(box, () => send(box.Text));

            replyRow.Children.Add(Ui.At(box, 0, 0, cs: 1));
            var go = Ui.B("PrimaryButton", "Send", "send", () => send(box.Text));
            go.Margin = new(8, 0, 0, 0);
            go.Padding = new(16, 0, 18, 0);
            replyRow.Children.Add(Ui.At(go, 0, 1, cs: 1));
            body.Children.Add(replyRow);
        }

        root.Children.Add(body);

        var card = Ui.Panel(root, new(12));
        card.Margin = new(0, 0, 0, 8);
        // Refresh relies on this Tag to reclaim drafts and focus. It is null when the card has no
        // open box.
        card.Tag = box;                              // lets Refresh find this row's box to reclaim

        // Hover reveals the dismiss button.
        card.MouseEnter += (_, _) => { dismiss.Visibility = Visibility.Visible;  time.Visibility = Visibility.Hidden; };
        // The time is Hidden rather than Collapsed, so it keeps its width. The shared column does
        // not shift while dismiss takes its place.
        card.MouseLeave += (_, _) => { dismiss.Visibility = Visibility.Collapsed; time.Visibility = Visibility.Visible;   };

        if (n.ReplyAction != null && !open)
        {
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += (_, e) =>
            {
                // Clicks that land inside any button, such as chips or dismiss, are left to that
                // button. Without this check, pressing a chip would also expand the card.
                if (FindParent<Button>(e.OriginalSource as DependencyObject) != null) return;
                // This also marks a user choice, so the expansion survives incoming snapshots
                // until the card disappears.
                _expanded = n.Key; _expandedByUser = true;   // a deliberate open
                Refresh();
                FindBoxes().FirstOrDefault(b => (string)b.DataContext! == n.Key)?.Focus();
            };
        }
        replyBox = box;
        return card;
    }

    private async Task SendAsync(string key, string text)
    {
        // A null result from ReplyAsync is treated as a failed send. Any other value counts as
        // sent.
        if (await _svc.Sync.ReplyAsync(key, text) == null)
            _win.Snack(L.Get("ReplyFailed"));
        else
            _win.Snack(L.Get("Sent"));
    }

    /// <summary>
    ///   The trailing-hour bulk posts as a single counted card with a way to expand.
    /// </summary>
    private Border DigestCard(DigestMsg d)
    {
        var col = new StackPanel();
        var head = Ui.H(Ui.I("sparkle", 18, "PrimaryBrush"),
                        Ui.M(Ui.Fg(Ui.T(L.F("DigestTitle", d.Count), "Body", 14.5, bold: true),
                                   "PrimaryBrush"), left: 8));
        col.Children.Add(head);

        var rows = new StackPanel { Margin = new(4, 8, 0, 6) };
        foreach (var g in d.Groups)
        {
            var line = new TextBlock { Style = Ui.S("Body"), Margin = new(0, 0, 0, 4),
                                        LineHeight = 22 };
            line.Inlines.Add(new Run("•  "));
            line.Inlines.Add(new Run($"{g.App} ({g.N}): ") { FontWeight = FontWeights.SemiBold });
            line.Inlines.Add(new Run(g.Summary));
            rows.Children.Add(line);
        }
        col.Children.Add(rows);

        // Expanding means giving up on the grouping and dropping back to one card per message.
        var foot = new TextBlock { Style = Ui.S("Small"), TextWrapping = TextWrapping.Wrap };
        foot.Inlines.Add(new Run(L.Get("DigestFoot")));
        var more = new Hyperlink(new Run(L.F("DigestShowAll", d.Count)))
            { TextDecorations = null, FontWeight = FontWeights.SemiBold };
        more.SetResourceReference(TextElement.ForegroundProperty, "InkBrush");
        // Dismissing the digest is how "show all" works. The grouped messages come back as
        // individual cards on a later snapshot.
        more.Click += (_, _) => _svc.Sync.DismissDigest();
        foot.Inlines.Add(more);
        col.Children.Add(foot);

        // A primary-tinted panel rather than a raised card, set apart by colour.
        var holder = Ui.Panel(col, new(16, 14, 16, 14));
        holder.SetResourceReference(Border.BorderBrushProperty, "PrimaryBrush");
        Ui.Bg(holder, "PrimarySoftBrush");
        holder.Margin = new(0, 0, 0, 8);
        return holder;
    }

    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t) return t;
            // Visual and Visual3D nodes are walked through the visual tree. Anything else, such as
            // a Run inside a TextBlock, has no visual parent and goes through the logical tree
            // instead.
            d = d is System.Windows.Media.Media3D.Visual3D or Visual
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
