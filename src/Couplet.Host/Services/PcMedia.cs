/*
 * Mirrors the media session Windows marks as current into a MediaMsg snapshot and lets callers
 * control it. StartAsync gets the session manager and attaches to the current session. A session
 * switch attaches again, and property or playback events on the attached session trigger a
 * refresh. Each refresh rebuilds Current and raises Changed, even when the result is no track.
 */
using Couplet.Core;
using PhoneLink.Core;
using Windows.Media.Control;

namespace Couplet.Host.Services;

/// <summary>PC Now Playing via the Windows System Media Transport Controls (the GSMTC session
/// Windows uses for media keys and the lock screen) — any app that reports there works
/// (Spotify, Edge/browsers, Groove…). Reports no track when nothing is
/// playing or no session is exposed.</summary>
public sealed class PcMedia : IPcMediaSource, IDisposable
{
    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private GlobalSystemMediaTransportControlsSession? _session;
    /// <summary>
    /// Volatile so a snapshot written during an event refresh is seen by readers of Current on
    /// other threads. Each refresh replaces the whole object.
    /// </summary>
    private volatile MediaMsg? _current;

    public MediaMsg? Current => _current;   // latest snapshot
    public event Action? Changed;

    public async Task StartAsync()
    {
        try
        {
            // If this request fails, only a warning is logged, and Current stays null with no
            // subscriptions.
            _mgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            _mgr.CurrentSessionChanged += OnSessionChanged;
            await AttachAsync();
        }
        catch (Exception e) { PhoneLinkLog.Warn("PC media unavailable: " + e.Message); }
    }

    private async Task AttachAsync()
    {
        // The old session's handlers are removed first so its events stop triggering refreshes
        // once it is replaced.
        if (_session != null)
        {
            _session.MediaPropertiesChanged -= OnProps;
            _session.PlaybackInfoChanged -= OnPlayback;
        }
        _session = _mgr?.GetCurrentSession();
        if (_session != null)
        {
            _session.MediaPropertiesChanged += OnProps;
            _session.PlaybackInfoChanged += OnPlayback;
        }
        // Runs even with no session, so Current is cleared and Changed fires.
        await RefreshAsync();
    }

    /// <summary>
    /// These handlers discard the returned tasks. RefreshAsync catches and logs its own errors.
    /// </summary>
    private void OnSessionChanged(GlobalSystemMediaTransportControlsSessionManager m, CurrentSessionChangedEventArgs e) { _ = AttachAsync(); }
    private void OnProps(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e) { _ = RefreshAsync(); }
    private void OnPlayback(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs e) { _ = RefreshAsync(); }

    private async Task RefreshAsync()
    {
        try
        {
            // A local copy, so a session swap during the awaits below cannot mix data from two
            // sessions.
            var s = _session;
            if (s == null) { _current = null; Changed?.Invoke(); return; }
            var props = await s.TryGetMediaPropertiesAsync();
            var info = s.GetPlaybackInfo();
            var tl = s.GetTimelineProperties();
            if (props == null || string.IsNullOrWhiteSpace(props.Title))
            { _current = null; Changed?.Invoke(); return; }

            var app = s.SourceAppUserModelId ?? "";
            var i = app.LastIndexOf('!'); if (i >= 0) app = app[(i + 1)..];
            // Keep the part after '!' and drop a trailing ".exe" (e.g. "Spotify.exe" -> "Spotify").
            if (app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) app = app[..^4];
            // Pos and Dur are in milliseconds. An EndTime of zero counts as unknown and gives a
            // null Dur, while an EndTime of 3:30 gives 210000.
            _current = new MediaMsg
            {
                Playing = info != null && info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                App = app,
                Title = props.Title,
                Artist = props.Artist,
                Pos = tl == null ? null : (long?)tl.Position.TotalMilliseconds,
                Dur = tl == null || tl.EndTime == TimeSpan.Zero ? null : (long?)tl.EndTime.TotalMilliseconds,
                CanPrev = info?.Controls.IsPreviousEnabled ?? false,
                CanNext = info?.Controls.IsNextEnabled ?? false
            };
            Changed?.Invoke();
        }
        catch (Exception e) { PhoneLinkLog.Debug("PC media refresh: " + e.Message); }
    }

    public async Task CommandAsync(string cmd)
    {
        // With no attached session, the command is dropped. Results of the Try calls are not
        // checked.
        var s = _session; if (s == null) return;
        switch (cmd)
        {
            case "pause": await s.TryPauseAsync(); break;
            case "play": await s.TryPlayAsync(); break;
            case "next": await s.TrySkipNextAsync(); break;
            case "prev": await s.TrySkipPreviousAsync(); break;
            // Any unrecognised string, null included, toggles play/pause.
            default: await s.TryTogglePlayPauseAsync(); break;
        }
    }

    public void Dispose()
    {
        // Only unsubscribes; the manager and session references are kept.
        if (_mgr != null) _mgr.CurrentSessionChanged -= OnSessionChanged;
        if (_session != null) { _session.MediaPropertiesChanged -= OnProps; _session.PlaybackInfoChanged -= OnPlayback; }
    }
}
