/*
 * Shows text conversations from the sync service's text store: a list on the left, and the
 * selected conversation's messages as bubbles with a reply box on the right. Refresh rebuilds the
 * list on every call and makes sure a conversation is selected. It redraws the bubbles only when a
 * signature of the conversation changes. Send posts the trimmed reply on a background task, keyed
 * by the selected conversation id. Refresh, the row clicks and Send all share _selected and
 * _lastSig. When there are no conversations, an empty-state message replaces both panes.
 */
using Couplet.Core;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>Native texting: read conversations and reply to them over the companion link.
/// A conversation that can't be replied to says so in the hint line, and sending is disabled.</summary>
public sealed class TextsView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private readonly StackPanel _convList = new();
    private readonly TextBlock _title = Ui.T("", "Body", 16, true);
    private readonly StackPanel _bubbles = new();
    private readonly ScrollViewer _bubbleScroll;
    private readonly TextBlock _hint = Ui.R("TextsHint", "Small");
    private readonly TextBox _box = Ui.Input("");
    private readonly Button _send;
    private readonly Grid _right;
    private readonly FrameworkElement _empty;
    /// <summary>
    /// Id of the conversation shown on the right. It stays null until a Refresh finds
    /// conversations, and Send does nothing while it is null.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Signature of the bubbles last drawn. Clearing it forces the next Refresh to rebuild them.
    /// </summary>
    private string _lastSig = "";

    public TextsView(CoupletService svc, MainWindow win)
    {
        _svc = svc; _win = win;

        // Three columns: a 220px list, a 12px gap, and the conversation pane taking the rest.
        var root = Ui.Cols(Ui.Px(220), Ui.Px(12), Ui.Star);
        var list = Ui.Panel(Ui.Scroll(_convList));
        list.ClipToBounds = true;
        root.Children.Add(Ui.At(list, column: 0));

        // Rows from top to bottom: title, the bubble area that takes the spare height, hint line,
        // and input row.
        _right = Ui.At(Ui.Rows(Ui.Auto, Ui.Star, Ui.Auto, Ui.Auto), column: 2);
        _right.Children.Add(Ui.At(Ui.M(Ui.Trim(_title), 0, 2, 0, 8)));
        _bubbleScroll = Ui.At(Ui.Scroll(_bubbles), row: 1);
        _right.Children.Add(_bubbleScroll);
        _right.Children.Add(Ui.At(Ui.M(_hint, 0, 8, 0, 8), row: 2));
        var box = Ui.At(Ui.Cols(Ui.Star, Ui.Auto), row: 3);
        _box.MinHeight = 40;
        // Enter in the box and the Send button call the same Send method.
        Ui.OnEnter(_box, Send);
        box.Children.Add(Ui.At(_box, column: 0));
        _send = Ui.B("PrimaryButton", "Send", "send", Send);
        _send.Margin = new Thickness(8, 0, 0, 0);
        _send.Padding = new Thickness(16, 0, 18, 0);
        box.Children.Add(Ui.At(_send, column: 1));
        _right.Children.Add(box);
        root.Children.Add(_right);

        var none = Ui.R("NoTexts", "Muted");
        none.HorizontalAlignment = HorizontalAlignment.Center;
        none.VerticalAlignment = VerticalAlignment.Center;
        none.TextAlignment = TextAlignment.Center;
        none.MaxWidth = 340;
        _empty = Ui.At(none, 0, 0, 3);
        root.Children.Add(_empty);

        Content = root;
    }

    public void Refresh()
    {
        var convs = _svc.Sync.Texts.Conversations;
        var any = convs.Count > 0;
        _empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        var root = (Grid)Content;
        // Children[0] is the list panel, because it was the first child added in the constructor.
        // Adding children in another order would hide the wrong element here.
        root.Children[0].Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _right.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        if (!any) return;
        // Falls back to the first conversation when nothing is selected or the selected one has
        // disappeared. This guarantees that the First call below finds a match.
        if (_selected is null || convs.All(c => c.Id != _selected)) _selected = convs[0].Id;

        _convList.Children.Clear();
        foreach (var c in convs)
        {
            var last = c.Last;
            var grid = Ui.Rows(Ui.Auto, Ui.Auto);
            var top = Ui.Cols(Ui.Star, Ui.Auto);
            top.Children.Add(Ui.At(Ui.Bidi(Ui.Trim(Ui.T(c.Name, "Body", 14, true))), column: 0));
            top.Children.Add(Ui.At(Ui.M(Ui.T(L.Time(c.LastTs), "Small"), 8, 0, 0, 0), column: 1));
            grid.Children.Add(Ui.At(top, row: 0));
            grid.Children.Add(Ui.At(Ui.M(Ui.Bidi(Ui.Trim(Ui.T(last?.Text ?? "", "Muted", 13))), top: 2), row: 1));

            // A flat row; the selected one is shown by its fill.
            var row = new Button { Style = Ui.S("RowButton"), Content = new Border
                { Child = grid, Padding = new Thickness(14, 11, 14, 11) } };
            if (c.Id == _selected) Ui.Bg(row, "RaisedBrush"); else row.Background = Brushes.Transparent;
            // Clicking a row selects it, clears the signature so its bubbles are drawn fresh, and
            // re-runs Refresh to repaint the row fills.
            row.Click += (_, _) => { _selected = c.Id; _lastSig = ""; Refresh(); };
            _convList.Children.Add(row);

            _convList.Children.Add(Ui.Rule());
        }

        var cur = convs.First(c => c.Id == _selected);
        _title.Text = cur.Name;
        Ui.Bidi(_title);
        var msgs = cur.Messages.ToList();

        // The signature covers conversation id, the language, plus each message's timestamp and
        // status, so bubbles are rebuilt only when a message arrives, a send status or the language
        // changes; periodic refreshes otherwise leave the list and scroll position alone.
        var sig = cur.Id + "|" + L.Lang + "|" + string.Join(',', msgs.Select(m => $"{m.Ts}:{m.Status}"));
        if (sig != _lastSig)
        {
            _lastSig = sig;
            _bubbles.Children.Clear();
            foreach (var m in msgs) _bubbles.Children.Add(Bubble(m));
            // Scrolling at Loaded priority runs after the new bubbles are laid out, so ScrollToEnd
            // reaches the real bottom.
            Dispatcher.BeginInvoke(_bubbleScroll.ScrollToEnd,
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // The companion carries the conversation's own address, so replies are keyed to the
        // conversation rather than re-derived by number.
        var reachable = cur.ReplyKey is not null && _svc.Sync.IsConnected;
        // Sending needs both a reply key and a live connection. For example, a connected link with
        // a null ReplyKey still disables the box and the button.
        _box.IsEnabled = _send.IsEnabled = reachable;
        _box.Tag = L.F("TextTo", cur.Name);
        // A missing reply key swaps in the per-conversation message. Otherwise the hint is
        // re-bound to the shared resource, so it follows language changes.
        if (cur.ReplyKey is null) _hint.Text = L.F("CantReply", cur.Name);
        else _hint.SetResourceReference(TextBlock.TextProperty, "s_TextsHint");
    }

    private Border Bubble(TextMessage m)
    {
        var text = Ui.Bidi(Ui.T(m.Text, "Body", 14.5));
        var when = L.Time(m.Ts);
        // Only outgoing messages show a status; any status other than Sending or Failed reads as
        // sent from the PC.
        if (m.Outgoing) when += " · " + L.Get(m.Status switch
        {
            TextStatus.Sending => "Sending",
            TextStatus.Failed => "NotSent",
            _ => "SentFromPc",
        });
        var time = Ui.M(Ui.T(when, "Small", 11.5), top: 2);
        // Outgoing bubbles sit right with a 60px gap on their left and no border. Incoming bubbles
        // sit left with a 60px gap on their right and a 1px border.
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(13, 8, 13, 8),
            Margin = new Thickness(m.Outgoing ? 60 : 0, 0, m.Outgoing ? 0 : 60, 10),
            HorizontalAlignment = m.Outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = Ui.V(text, time), BorderThickness = new Thickness(m.Outgoing ? 0 : 1),
        };
        if (m.Outgoing)
        {
            Ui.Bg(bubble, "BubbleOutBrush");
            Ui.Fg(text, "OnBubbleOutBrush");
            Ui.Fg(time, "OnBubbleOutBrush");
            time.Opacity = .75;
            // A failed send replaces the borderless look with a 1.5px error border.
            if (m.Status == TextStatus.Failed)
            {
                bubble.SetResourceReference(Border.BorderBrushProperty, "ErrBrush");
                bubble.BorderThickness = new Thickness(1.5);
            }
        }
        else
        {
            Ui.Bg(bubble, "SurfaceBrush");
            bubble.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        }
        return bubble;
    }

    private void Send()
    {
        var t = _box.Text.Trim();
        // Whitespace-only input returns early and leaves the box as typed.
        if (t.Length == 0 || _selected is null) return;
        // The box is cleared before the send finishes, and the text is not restored if the send
        // fails.
        _box.Text = "";
        // The id is copied before the task starts, so a selection change while sending cannot
        // redirect the reply.
        var id = _selected;
        // Uses the id as the name when the store no longer has the conversation.
        var name = _svc.Sync.Texts.Get(id)?.Name ?? id;
        // Keyed to the conversation, not a number.
        _ = Task.Run(async () =>
        {
            var result = await _svc.Sync.ReplyInConversationAsync(id, t);
            // A null result means the reply could not go out. The snackbar is posted through the
            // Dispatcher because this code runs on a thread-pool thread.
            if (result is null) Dispatcher.BeginInvoke(() => _win.Snack(L.F("CantReply", name)));
        });
    }
}
