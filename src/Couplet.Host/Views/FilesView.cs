/*
 * Shows file transfers, the folder where received files are saved, a strip of recent phone photos
 * and a drop zone for sending files. Refresh reads the service's transfer list and rebuilds the
 * row panel only when the ordered list of ids changes. When it rebuilds, it reuses existing Row
 * objects by id, and it then updates every listed row in place through Update. Thumbnails are
 * cached by transfer id and completion state, and the photo strip is rebuilt only when its
 * signature string changes. Row and photo buttons look up current service state at click time.
 */
using Couplet.Core;
using Couplet.Host.Services;

namespace Couplet.Host.Views;

/// <summary>
/// Send / Receive view. Rows are rebuilt only when the set of transfers
/// changes; otherwise each existing row is updated in place. Photo thumbnails
/// are cached here so they are not decoded again on every refresh.
/// </summary>
public sealed class FilesView : UserControl
{
    private readonly CoupletService _svc;
    private readonly MainWindow _win;
    private readonly ContentControl _list = new() { Focusable = false };
    private readonly TextBlock _savedTo = Ui.Trim(Ui.T("", "Muted", 13));
    private readonly StackPanel _photos = new();
    /// <summary>
    /// A null value records that no image could be decoded for that key, and because ContainsKey is
    /// checked first, decoding is not tried again for it.
    /// </summary>
    private readonly Dictionary<string, ImageSource?> _thumbs = new();
    /// <summary>
    /// Holds only the rows currently in _rowPanel, keyed by transfer id; each rebuild replaces its
    /// contents.
    /// </summary>
    private readonly Dictionary<string, Row> _rows = new();
    // A panel, not the ContentControl that displays it: the content must not
    // be torn out and replaced or the ScrollViewer resets.
    private readonly StackPanel _rowPanel = new();
    /// <summary>
    /// Comma-joined ids of the list the panel was last built from; empty in the empty state, so the
    /// next non-empty list always differs and rebuilds.
    /// </summary>
    private string _order = "";
    /// <summary>
    /// Every real signature contains "|", so it can never equal "-" and the first RefreshPhotos
    /// always builds the section.
    /// </summary>
    private string _photoSig = "-";

    public FilesView(CoupletService svc, MainWindow win)
    {
        _svc = svc;
        _win = win;

        // Grid rows are the list, the saved-to header, the photos, an empty star row that takes
        // the leftover height, and the drop zone at the bottom.
        var g = Ui.Rows(Ui.Auto, Ui.Auto, Ui.Auto, Ui.Star, Ui.Auto);

        var viewport = Ui.Panel(_rowPanel);
        // Keep the rows inside the panel's bounds.
        viewport.ClipToBounds = true;
        var scroll = Ui.Scroll(viewport);
        // The list grows up to 330 and scrolls beyond that.
        scroll.MaxHeight = 330;
        _list.Content = scroll;
        g.Children.Add(Ui.At(_list, 0, 0));

        var head = Ui.At(Ui.Cols(Ui.Auto, Ui.Star, Ui.Auto), 1, 0);
        head.Margin = new Thickness(0, 12, 0, 0);
        head.Children.Add(Ui.At(Ui.M(Ui.I("folder", 18, "MutedBrush"), 2, 0, 8, 0), 0, 0));
        _savedTo.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(Ui.At(_savedTo, 0, 1));
        head.Children.Add(Ui.At(Ui.M(Ui.B("SmallButton", "OpenFolder", null, () =>
        {
            // Creating the folder first lets the button open it even before any file has been
            // received; the call does nothing if the folder already exists.
            Directory.CreateDirectory(_svc.Settings.ReceivedFolder);
            CoupletService.OpenFolder(_svc.Settings.ReceivedFolder);
        }), 10, 0, 0, 0), 0, 2));
        g.Children.Add(head);

        g.Children.Add(Ui.At(_photos, 2, 0));

        var drop = Ui.M(Ui.DropZone("DropFilesNoLimit",
            f => _win.SendFilesAsync(f)), 0, 10, 0, 0);
        g.Children.Add(Ui.At(drop, 4, 0));

        Content = g;
    }

    public void Refresh()
    {
        var list = _svc.Sync.Files.Transfers;
        _savedTo.Text = L.F("SavedTo", _svc.Settings.ReceivedFolder);

        // Clearing _rows and _order here makes the next non-empty list rebuild from scratch.
        if (list.Count == 0)
        {
            var empty = Ui.R("NoFiles", "Muted");
            empty.Margin = new Thickness(16, 18, 16, 18);
            _rowPanel.Children.Clear();
            _rowPanel.Children.Add(empty);
            _rows.Clear();
            _order = "";
        }
        else
        {
            // A transfer's id never changes, so a changed key list is a real
            // structural change; progress changes below it are not.
            var key = string.Join(",", list.Select(t => t.Id));
            // For example, ids going from "a,b" to "a,b,c" trigger a rebuild, while a
            // progress-only change keeps the key and skips straight to the in-place updates.
            if (key != _order)
            {
                _order = key;
                _rowPanel.Children.Clear();
                var next = new Dictionary<string, Row>();
                var first = true;
                // Only the first 50 transfers get rows, but the key is built from all ids, so a
                // change past 50 still causes a rebuild.
                foreach (var t in list.Take(50))
                {
                    // Reusing a row by id keeps its cached thumbnail content across reorders; rows
                    // for ids no longer listed are dropped when _rows is replaced below.
                    var r = _rows.GetValueOrDefault(t.Id) ?? MakeRow(t);
                    next[t.Id] = r;
                    // A separator goes between rows, never before the first.
                    if (!first) _rowPanel.Children.Add(Ui.Rule());
                    _rowPanel.Children.Add(r.Root);
                    first = false;
                }
                _rows.Clear();
                foreach (var kv in next) _rows[kv.Key] = kv.Value;
            }
            // Runs on every non-empty Refresh, including right after a rebuild, which is what
            // fills rows that MakeRow created with blank text.
            foreach (var t in list.Take(50))
                if (_rows.TryGetValue(t.Id, out var r)) Update(r, t);
        }

        RefreshPhotos();
    }

    // --- Transfer rows ------------------------------------------------------

    private Row MakeRow(Transfer t)
    {
        var g = Ui.Cols(Ui.Px(48), Ui.Star, Ui.Auto);

        var thumb = new ContentControl
        {
            Focusable = false,
            Width = 36, Height = 36,
            VerticalAlignment = VerticalAlignment.Center,
        };
        g.Children.Add(Ui.At(thumb, 0, 0));

        var name = Ui.Trim(Ui.T("", "Body", 14.5, true));
        var status = Ui.M(Ui.Trim(Ui.T("", "Small", 12.5)), 0, 2, 0, 0);
        var bar = new ProgressBar
        {
            Style = Ui.S("Thin"),
            Margin = new Thickness(0, 8, 12, 2),
        };
        g.Children.Add(Ui.At(Ui.V(name, status, bar), 0, 1));

        var action = new Button
        {
            Style = Ui.S("SmallButton"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the id is captured; the click fetches the current transfer, so it acts on its
        // latest state and does nothing if Get returns null.
        var tid = t.Id;
        action.Click += (_, _) =>
        {
            var x = _svc.Sync.Files.Get(tid);
            if (x is not null) OnAction(x);
        };
        g.Children.Add(Ui.At(action, 0, 2));

        var row = new Border { Child = g, Padding = new Thickness(14, 12, 14, 12) };
        return new Row { Root = row, Title = name, Status = status, Bar = bar,
                         Action = action, Thumb = thumb };
    }

    private void Update(Row r, Transfer t)
    {
        r.Title.Text = $"{t.Name} · {L.Get(t.Direction == TransferDirection.FromPhone ? "FromPhone" : "ToPhone")}";
        // Floor means 100% appears only at full completion, e.g. a Fraction of 0.999 shows 99.
        var pct = (int)Math.Floor(t.Fraction * 100);

        // Waiting gets the warning brush and Failed the error brush; every other state is muted.
        var warn = t.State == TransferState.Waiting;
        var bad = t.State == TransferState.Failed;
        r.Status.Text = t.State switch
        {
            TransferState.Queued => L.Get("Preparing"),
            TransferState.Offered => L.Get("WaitingPhone"),
            TransferState.Running => Speed(t, pct),
            TransferState.Waiting => $"{pct}% · {L.Get("WaitingWifi")}",
            TransferState.Done => t.Direction == TransferDirection.FromPhone
                ? $"{L.Get("Saved")} · {L.Size(t.Size)} · {L.Get("Complete")} · {L.Time(t.CompletedMs ?? t.CreatedMs)}"
                : $"{L.Get("Sent")} · {L.Size(t.Size)} · {L.Time(t.CompletedMs ?? t.CreatedMs)}",
            TransferState.Declined => L.Get("Declined"),
            TransferState.Cancelled => L.Get("Cancelled"),
            _ => t.Error switch { "hash" => L.Get("FailedHash"), "space" => L.Get("FailedSpace"),
                                  "expired" => L.Get("Expired"), "io" => L.Get("FailedIo"),
                                  _ => L.Get("Failed") },
        };
        Ui.Fg(r.Status, warn ? "WarnBrush" : bad ? "ErrBrush" : "MutedBrush");

        // The bar is shown only while bytes are moving or paused for Wi-Fi.
        r.Bar.Visibility = t.State is TransferState.Running or TransferState.Waiting
            ? Visibility.Visible : Visibility.Collapsed;
        r.Bar.Value = t.Fraction;
        r.Bar.SetResourceReference(Control.ForegroundProperty,
            warn ? "WarnBrush" : "PrimaryBrush");

        // An active transfer offers Stop, and a finished one offers Open for incoming or Show for
        // outgoing; any other state hides the button.
        var action = t.IsActive ? "Stop"
            : t.State is TransferState.Done
                ? t.Direction == TransferDirection.FromPhone ? "Open" : "Show" : null;
        r.Action.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        // The label is bound as a resource reference, so it follows resource changes without
        // another Update.
        if (action is not null) r.Action.SetResourceReference(ContentControl.ContentProperty, "s_" + action);

        // Keyed by completion too: an incoming image can only be decoded once
        // it is done, so the finished transfer gets its own entry.
        var key = $"{t.Id}:{t.State == TransferState.Done}";
        // On a cache hit the image is only reattached when the row's tile is empty, as with a row
        // newly made by MakeRow for an id seen before.
        if (!_thumbs.ContainsKey(key))
        {
            ImageSource? img = null;
            if (FileNames.IsImage(t.Name))
            {
                // An incoming file is only decoded once it is Done; an outgoing
                // one decodes from the source.
                var path = t.Direction == TransferDirection.FromPhone
                        ? (t.State == TransferState.Done ? t.FinalPath : null)
                        : t.SourcePath;
                // Decoded at 72 px for the 36-unit tile.
                if (path is not null) img = Ui.Thumb(path, 72);
            }
            _thumbs[key] = img;
            // Without a decoded image, images get the image icon and other files the file icon.
            r.Thumb.Content = Tile(img, FileNames.IsImage(t.Name));
        }
        else if (r.Thumb.Content is null)
        {
            r.Thumb.Content = Tile(_thumbs[key], FileNames.IsImage(t.Name));
        }
    }

    private static FrameworkElement Tile(ImageSource? img, bool isImage)
    {
        if (img is not null)
        {
            return new Border { CornerRadius = new CornerRadius(8), Width = 36, Height = 36,
                Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill } };
        }
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Width = 36, Height = 36,
            Child = Ui.I(isImage ? "image" : "file", 18, "Ink2Brush"),
            BorderThickness = new Thickness(1),
        };
        ((FrameworkElement)b.Child).HorizontalAlignment = HorizontalAlignment.Center;
        b.SetResourceReference(Border.BorderBrushProperty, "Line2Brush");
        Ui.Bg(b, "BgBrush");
        return b;
    }

    // Speed and time remaining.
    private static string Speed(Transfer t, int pct)
    {
        var bytesPerSecond = t.BytesPerSecond;
        // Rates of 1 B/s or less count as no measurement and show the percentage alone, avoiding a
        // division by zero or a huge estimate.
        if (bytesPerSecond <= 1) return $"{pct}%";
        // Example: 6,000,000 bytes left at 100,000 B/s gives 60 s, shown as seconds; 20,000,000
        // left gives 200 s, shown as ceil(200/60) = 4 minutes; 0.2 s still shows 1.
        var remaining = (t.Size - t.Bytes) / bytesPerSecond;
        var eta = remaining < 90
            ? L.F("SecLeft", Math.Max(1, (int)Math.Ceiling(remaining)))
            : L.F("MinLeft", (int)Math.Ceiling(remaining / 60));
        return $"{pct}% · {L.Size((long)bytesPerSecond)}/s · {eta}";
    }

    private void OnAction(Transfer t)
    {
        // The cancel task is not awaited; the row changes on a later Refresh.
        if (t.IsActive) _svc.Sync.Files.CancelAsync(t.Id);
        else if (t.State == TransferState.Done)
        {
            // Incoming files open from their saved path; outgoing ones are revealed in their
            // folder only if the source file still exists, otherwise nothing happens.
            if (t.Direction == TransferDirection.FromPhone && t.FinalPath is { } p)
                CoupletService.OpenFile(p);
            else if (t.SourcePath is { } src && File.Exists(src))
                CoupletService.ShowInFolder(src);
        }
    }

    // --- Photos -------------------------------------------------------------

    private void RefreshPhotos()
    {
        var sync = _svc.Sync;
        // For example "True|True|p1,p2" for a Pro phone that is connected and holds photos p1 and
        // p2.
        var sig = sync.PhonePro.ToString() + "|" + sync.IsConnected + "|" + string.Join(",", sync.Photos.Select(p => p.Id));
        // The photo section is rebuilt only when the plan flag, the link or the set of photo ids changes.
        // This spares decoding every thumbnail again on each refresh.
        if (sig == _photoSig) return;
        _photoSig = sig;

        _photos.Children.Clear();
        // Cleared before this check, so losing the link or the plan flag empties the section.
        if (!sync.PhonePro || !sync.IsConnected) return;

        var head = Ui.Cols(Ui.Star, Ui.Auto);
        head.Margin = new Thickness(0, 16, 0, 8);
        head.Children.Add(Ui.At(Ui.H(
            Ui.R("RecentPhotos", "Body", 14, true),
            new Border { Style = Ui.S("ProBadge"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(8, 0, 0, 0),
                Child = Ui.Fg(Ui.R("Pro", "Small", 10, true), "PrimaryBrush") }), 0, 0));
        head.Children.Add(Ui.At(Ui.B("SmallButton", "ShowPhotos", "image",
            () => { sync.RequestPhotosAsync(24); }), 0, 1));
        _photos.Children.Add(head);

        // The header stays even with no photos, so its button can still request them.
        if (sync.Photos.Count == 0) return;

        var grid = new WrapPanel();
        foreach (var p in sync.Photos.Take(16))
        {
            // Thumbnails are decoded at up to 120 px for the 64 dp tiles.
            var img = Ui.FromBase64(p.Thumb, 120);
            var tile = new Border
            {
                Width = 64, Height = 64, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 8, 8),
                ToolTip = p.Name,
            };
            if (img is not null)
                tile.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
            else { Ui.Bg(tile, "RaisedBrush"); tile.Child = Ui.I("image", 20, "MutedBrush"); }

            var btn = new Button
            {
                Style = Ui.S("RowButton"), Content = tile,
                Background = Brushes.Transparent,
            };
            // Each iteration's p is captured separately, so each tile fetches its own photo.
            btn.Click += (_, _) =>
            {
                // The list entry carries only a thumbnail; the full photo is
                // fetched on request.
                sync.GetPhotoAsync(p.Id);
                _win.Snack(L.Get("Save") + " · " + p.Name);
            };
            grid.Children.Add(btn);
        }
        _photos.Children.Add(grid);
    }

    /// <summary>
    /// Keeps references to a row's changing controls so Update can alter them without rebuilding
    /// the row.
    /// </summary>
    private sealed class Row
    {
        public required Border Root { get; init; }
        public required TextBlock Title { get; init; }
        public required TextBlock Status { get; init; }
        public required ProgressBar Bar { get; init; }
        public required Button Action { get; init; }
        public required ContentControl Thumb { get; init; }
    }
}
