/*
 * Mirrors phone notifications, shares and received files as Windows toasts, and turns toast clicks
 * back into events and actions. Each toast stores its intent in its arguments ("a" plus "key",
 * "text", "path" or "id"). OnActivated parses these same names, so the writers and the reader must
 * keep them in step. Phone notifications carry a tag derived from their key in the group "notif",
 * so showing the same key again replaces the toast and Remove can find it. Shares and files carry
 * no tag, so each one stacks as a new toast.
 */
using Couplet.Core;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using PhoneLink.Core;

namespace Couplet.Host.Services;

/// <summary>
/// Windows toast notifications that mirror Android's. One per notification (the tag is the Android
/// notification key, so a phone update replaces it) with a reply box, and shares/files as toasts.
/// </summary>
public sealed class Toasts
{
    public const string Aumid = "seltaria.Couplet";

    private readonly CoupletService _svc;
    /// <summary>
    /// Tracks session lock and unlock from SystemEvents; ShowNotification reads it to hide content
    /// on the lock screen.
    /// </summary>
    private bool _locked;
    /// <summary>key, reply text</summary>
    public event Action<string, string>? ReplyRequested;
    public event Action<string>? OpenRequested;
    public event Action<string, string>? ActionRequested;

    public Toasts(CoupletService svc)
    {
        _svc = svc;
        try
        {
            ToastNotificationManagerCompat.OnActivated += OnActivated;
            SystemEvents.SessionSwitch += (_, e) =>
            {
                if (e.Reason == SessionSwitchReason.SessionLock) _locked = true;
                else if (e.Reason == SessionSwitchReason.SessionUnlock) _locked = false;
            };
        }
        catch (Exception ex)
        {
            // Field initializers run before the constructor body, so this false outlasts the `=
            // true` declared below. Every public method then returns at once.
            _available = false;
            PhoneLinkLog.Warn($"toasts unavailable: {ex.Message}");
        }
    }

    private bool _available = true;

    /// <summary>Tag for a notification key — tags cap at 64 chars, so hash.</summary>
    private static string Tag(string key) =>
        Base64Url.Encode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).Substring(0, 16);

    /// <summary>
    /// True only when the quiet-hours setting is on, the phone reports Pro, and the current local
    /// time falls in the window. Notifications, shares and files are all dropped while it holds.
    /// </summary>
    private bool Quiet => _svc.Settings.QuietHours && _svc.Sync.PhonePro &&
        _svc.Settings.InQuietHours(DateTime.Now);

    public void ShowNotification(NotifPost n)
    {
        if (!_available || Quiet) return;
        try
        {
            // When hidden, the title drops to the app name (or "Couplet"), the body becomes a
            // fixed localized placeholder, and the reply and action branches below are skipped.
            var hidden = _locked && !_svc.Settings.LockScreenText; // lock-screen text is opt-in
            var body = hidden ? L.Get("ToastHidden") : (n.Hidden ? L.Get("HiddenByAndroid") : (n.Text ?? ""));
            var b = new ToastContentBuilder()
                .AddArgument("a", "open").AddArgument("key", n.Key)
                .AddText(hidden ? (n.App ?? "Couplet") : n.DisplayName)
                .AddText(body)
                .AddAttributionText("Couplet · " + n.App);

            if (n.ReplyAction != null && !hidden)
            {
                // The id "reply" must match SetTextBoxId below and the UserInput lookup in
                // OnActivated.
                b.AddInputTextBox("reply", L.Get("TypeReply"));
                // Quick replies are sent straight from the button arguments.
                if (_svc.Sync.PhonePro)
                    foreach (var s in _svc.Sync.Notifications.RepliesFor(n.Key).Take(3))
                    {
                        // A quick reply carries its text in its own arguments, so activation needs
                        // no text box. At most three are added, before the Send button.
                        b.AddButton(new ToastButton().SetContent(s).AddArgument("a", "quick")
                            .AddArgument("key", n.Key).AddArgument("text", s));
                    }
                b.AddButton(new ToastButton().SetContent(L.Get("Send")).AddArgument("a", "reply")
                    .AddArgument("key", n.Key).SetTextBoxId("reply"));
            }
            else if (n.Actions is { Count: > 0 } && !hidden)
            {
                // Mapped notification actions (answer/hang up on a call, …) — at most 3.
                foreach (var act in n.Actions.Where(a => !a.Reply).Take(3))
                    b.AddButton(new ToastButton().SetContent(act.Title).AddArgument("a", "act")
                        .AddArgument("key", n.Key).AddArgument("id", act.Id));
            }
            // Silence is opt-out: audio is only touched when sound is turned off.
            if (!_svc.Settings.Sound) b.AddAudio(new ToastAudio { Silent = true });
            // The same key always hashes to the same tag. Re-showing it replaces the toast in
            // place, and Remove(key) targets it by this tag and group.
            b.Show(t => { t.Tag = Tag(n.Key); t.Group = "notif"; });
        }
        catch (Exception ex) { PhoneLinkLog.Warn($"toast: {ex.Message}"); }
    }

    /// <summary>Update an existing notification toast in place (e.g. its mapped actions loaded late).</summary>
    public void Refresh(NotifPost n) => ShowNotification(n);

    public void Remove(string key)
    {
        if (!_available) return;
        // The group must stay "notif" to match ShowNotification.
        try { ToastNotificationManagerCompat.History.Remove(Tag(key), "notif"); }
        catch (Exception) { } // taskbar was restarted underneath us — nothing left to clear
    }

    public void ShowShare(ShareMsg s, string phoneName)
    {
        if (!_available || Quiet) return;
        try
        {
            // The body shows at most 300 characters: a 450-character share shows the first 300
            // plus "…". The Open and Copy buttons still carry the full text.
            var b = new ToastContentBuilder()
                .AddArgument("a", "open")
                .AddText(L.F("ShareFrom", phoneName))
                .AddText(s.Text.Length > 300 ? s.Text[..300] + "…" : s.Text);
            if (s.Kind == "link") b.AddButton(new ToastButton().SetContent(L.Get("Open")).AddArgument("a", "url").AddArgument("text", s.Text));
            b.AddButton(new ToastButton().SetContent(L.Get("Copy")).AddArgument("a", "copy").AddArgument("text", s.Text));
            if (!_svc.Settings.Sound) b.AddAudio(new ToastAudio { Silent = true });
            b.Show();
        }
        catch (Exception ex) { PhoneLinkLog.Warn($"toast: {ex.Message}"); }
    }

    public void ShowFile(Transfer t, string phoneName)
    {
        if (!_available || Quiet || t.FinalPath == null) return;
        try
        {
            // Clicking the toast body uses the same "showfile" action as the Show button.
            var b = new ToastContentBuilder()
                .AddArgument("a", "showfile").AddArgument("path", t.FinalPath)
                .AddText(L.F("FileReceived", phoneName))
                .AddText(t.Name + " · " + L.Size(t.Size))
                .AddButton(new ToastButton().SetContent(L.Get("Open")).AddArgument("a", "openfile").AddArgument("path", t.FinalPath))
                .AddButton(new ToastButton().SetContent(L.Get("Show")).AddArgument("a", "showfile").AddArgument("path", t.FinalPath));
            // An inline preview is added only for image names whose file still exists on disk.
            if (FileNames.IsImage(t.Name) && File.Exists(t.FinalPath))
                b.AddInlineImage(new Uri(t.FinalPath));
            if (!_svc.Settings.Sound) b.AddAudio(new ToastAudio { Silent = true });
            b.Show();
        }
        catch (Exception ex) { PhoneLinkLog.Warn($"toast: {ex.Message}"); }
    }

    private void OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        try
        {
            // Missing arguments leave their variables null. A case whose guard fails falls through
            // to default, so a blank reply or a vanished file just raises OpenRequested.
            var args = ToastArguments.Parse(e.Argument);
            args.TryGetValue("a", out var action);
            args.TryGetValue("key", out var key);
            args.TryGetValue("text", out var text);
            args.TryGetValue("path", out var path);
            switch (action)
            {
                // The typed text is trimmed. Whitespace-only input fails the guard and opens
                // instead of sending.
                case "reply" when key != null && e.UserInput.TryGetValue("reply", out var r) && r is string s && s.Trim().Length > 0:
                    ReplyRequested?.Invoke(key, s.Trim());
                    break;
                case "quick" when key != null && text != null:
                    ReplyRequested?.Invoke(key, text);
                    break;
                case "act" when key != null && args.TryGetValue("id", out var actId):
                    ActionRequested?.Invoke(key, actId);
                    break;
                case "url" when text != null && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u)
                    && (u.Scheme == "http" || u.Scheme == "https"):
                    CoupletService.OpenFile(u.ToString()); // http(s) only — never hand ms-appinstaller:/search-ms:/etc.
                    break;
                case "copy" when text != null:
                    // The clipboard is set through the WPF dispatcher, since activation may arrive
                    // off the UI thread.
                    Application.Current.Dispatcher.Invoke(() => _svc.Clipboard.SetText(text, echo: false));
                    break;
                case "openfile" when path != null && File.Exists(path): CoupletService.OpenFile(path); break;
                case "showfile" when path != null: CoupletService.ShowInFolder(path); break;
                default: OpenRequested?.Invoke(key ?? ""); break;
            }
        }
        catch (Exception ex) { PhoneLinkLog.Warn($"toast activation: {ex.Message}"); }
    }
}
