/*
 * Runs Phone Sync with one phone peer at a time. On connect, it clears all phone-side state and
 * sends a Hello2 and the PC's media. Incoming JSON messages are sorted by type into the stores,
 * the properties and the events. Public commands serialize messages back to the peer. Every send
 * goes through SendOrThrowAsync, which reads the volatile _peer, so nothing can be sent once the
 * peer is cleared. Handlers drop messages and disconnects from any peer other than the current
 * one. When the host supplies a battery source, a background loop polls it and pushes throttled
 * updates; Dispose stops that loop.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using PhoneLink.Core;

namespace Couplet.Core;

/// <summary>
/// Phone Sync over a PhoneLink peer: notifications, clipboard, battery, find-my-phone, shares,
/// AI replies (Pro), file transfer. Battery, media and clipboard come through
/// <see cref="SyncModuleOptions"/>, which the host fills in. If any is null, the module
/// still works without that part.
/// </summary>
public sealed class SyncModule : IPhoneLinkModule, IPhoneLinkMessageHandler, IDisposable
{
    readonly SyncModuleOptions _options;
    /// <summary>
    /// Outstanding notification actions, keyed by request id, holding the notification key and the
    /// conversation id if there is one. An entry is removed when a sync.notif.result with that
    /// request id arrives.
    /// </summary>
    readonly ConcurrentDictionary<string, (string Key, string? ConvId)> _pendingActions = new();
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Shares, newest first, from either side. Every access locks the list itself, because message
    /// handling and the PC's share commands can insert at the same time.
    /// </summary>
    readonly List<ShareEntry> _shares = [];

    /// <summary>The phone's Hello2 has arrived on this connection. Reset to false on every connect.</summary>
    public bool PhoneHello2Received { get; private set; }
    /// <summary>The phone's features. All are off until Hello2.</summary>
    public SyncFeatures PhoneFeatures { get; private set; } = new();
    /// <summary>
    /// Reset to "en" on connect. A Hello2 without a language also leaves it as "en".
    /// </summary>
    public string PhoneLang { get; private set; } = "en";
    public BatteryInfo? PhoneBattery { get; private set; }
    public bool PhonePro { get; private set; }
    /// <summary>Media playing on the phone. Null means nothing is playing.</summary>
    public MediaMsg? PhoneMedia { get; private set; }
    /// <summary>
    /// Set only after a ring command is sent. Cleared by the phone's sync.ring.stop or by a
    /// disconnect.
    /// </summary>
    public bool Ringing { get; private set; }
    public DigestMsg? Digest { get; private set; }
    public IReadOnlyList<PhotoItem> Photos { get; private set; } = [];

    /// <summary>
    /// The last PC media sent to this peer, used to skip sends that would repeat it. Null forces
    /// the next check to send.
    /// </summary>
    MediaMsg? _lastPcMedia;
    /// <summary>
    /// The last battery reading sent and the time it was sent. BatteryLoopAsync uses both to
    /// throttle updates.
    /// </summary>
    BatteryInfo? _lastSentBattery;
    long _lastBatterySentMs;
    /// <summary>
    /// Volatile because the battery loop, media events and message handlers read it from different
    /// threads.
    /// </summary>
    volatile PeerContext? _peer;

    public string CapabilityId => SyncWire.Capability;
    public int ProtocolVersion => SyncWire.Version;

    public NotificationStore Notifications { get; }
    public TextsStore Texts { get; }
    public ClipboardSync Clipboard { get; }
    public FileTransferManager Files { get; }
    public ISyncSettings Settings => _options.Settings;
    public PeerContext? Peer => _peer;
    public bool IsConnected => _peer is { IsConnected: true };
    public IReadOnlyList<ShareEntry> Shares
    {
        // Returns a copy taken under the lock, so callers can enumerate it while new shares are
        // inserted.
        get { lock (_shares) return _shares.ToList(); }
    }
    /// <summary>Last time we heard from the phone, in ms. Null means never.</summary>
    public long? LastSeenMs { get; set; }

    /// <summary>Fires after any state change.</summary>
    public event Action? Changed;
    public event Action<NotifPost>? NotificationPosted;
    public event Action<string>? NotificationRemoved;
    public event Action<ShareMsg>? ShareReceived;
    public event Action<string, bool, string?>? ActionResult;
    public event Action<PeerContext>? UnlinkedByPhone;
    public event Action? PhoneConnected;
    public event Action? PhoneDisconnected;
    /// <summary>Set by the host. It is called when the phone unlinks this PC.</summary>
    public Action<PeerContext>? UnlinkedByPhoneHandler { get; set; }

    /// <summary>
    /// Each store gets a path under DataDir, or null when there is none; a null path means the data
    /// is neither loaded nor saved. Clipboard can only send while connected and while the phone has
    /// reported the Clip feature, which stays off until its Hello2 or features message. The battery
    /// loop starts only when a source exists, so the loop may read Battery without a null check.
    /// </summary>
    public SyncModule(SyncModuleOptions? options = null)
    {
        _options = options ?? new();
        Notifications = new NotificationStore();
        Texts = new TextsStore(DataPath("texts.json"));
        Clipboard = new ClipboardSync(_options.Clipboard, SendOrThrowAsync, new ClipHistory(DataPath("history.json")), null, SendClipAsFileAsync) { CanSend = () => IsConnected && PhoneFeatures.Clip };
        Files = new FileTransferManager(SendOrThrowAsync, () => IsConnected, () => _options.Settings.ReceivedFolder, DataPath("transfers.json"));
        if (_options.Media != null) _options.Media.Changed += () => _ = SendPcMediaAsync();
        if (_options.Battery != null) _ = Task.Run(() => BatteryLoopAsync(_cts.Token));
    }

    // ── connection ────────────────────────────────────────────────────────────

    public async Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct)
    {
        // Set first, so the Hello2 and media sends below go to this peer.
        _peer = peer;
        PhoneHello2Received = false;
        PhonePro = false;
        // Every feature stays off until the phone says otherwise in sync.hello2 or sync.features.
        PhoneFeatures = new() { Clip = false, Notif = false, Texts = false, Media = false, Files = false };
        PhoneBattery = null;
        PhoneLang = "en";
        Digest = null;
        Photos = [];
        PhoneMedia = null;
        Ringing = false;
        _lastSentBattery = null;
        // Cleared so this session is told what the PC plays, even if it has not changed.
        _lastPcMedia = null;
        var battery = _options.Battery?.Read();
        // The PC never claims Pro, and Clip is the only feature it sets, taken from
        // AutoSendClipboard. Any language other than "ar" is sent as "en".
        await TrySendAsync(new Hello2Msg
        {
            Pro = false,
            Features = new SyncFeatures { Clip = _options.Settings.AutoSendClipboard },
            Battery = battery,
            Lang = _options.Settings.Language == "ar" ? "ar" : "en",
        }).ConfigureAwait(false);
        // The Hello2 reading counts as the last battery sent, so the poll loop waits for a change
        // and 60 s before sending again.
        if (battery != null) { _lastSentBattery = battery; _lastBatterySentMs = SyncJson.NowMs(); }
        // _lastPcMedia was just cleared, so this sends the current media, or a none message,
        // whatever was sent before.
        await SendPcMediaAsync().ConfigureAwait(false);
        await Files.OnConnectedAsync().ConfigureAwait(false);
        PhoneConnected?.Invoke();
        Changed?.Invoke();
    }

    public async Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct)
    {
        // Only the file channel is served; any other channel is logged and left unhandled.
        if (channel.Name == SyncWire.FileChannel) await Files.RunChannelAsync(channel, ct).ConfigureAwait(false);
        else PhoneLinkLog.Warn($"sync: unknown channel {channel.Name}");
    }

    public void OnPeerDisconnected(PeerContext peer)
    {
        // A late disconnect from a connection that has already been replaced is ignored, so it
        // can't wipe the new session.
        if (peer != _peer) return;
        _peer = null;
        // The disconnect time becomes the "last seen" that the next Hello2 uses to decide on a
        // digest request.
        LastSeenMs = SyncJson.NowMs();
        Ringing = false;
        PhoneMedia = null;
        Files.OnDisconnected();
        PhoneDisconnected?.Invoke();
        Changed?.Invoke();
    }

    public async Task OnMessageAsync(PeerContext peer, string type, JsonElement m, CancellationToken ct)
    {
        // Messages from a connection that is not current are dropped without raising Changed.
        if (peer != _peer) return;
        switch (type)
        {
            case "sync.hello2":
                var hello = SyncJson.Read<Hello2Msg>(m);
                if (hello is not null)
                {
                    PhonePro = hello.Pro;
                    // A missing features object becomes a default SyncFeatures.
                    PhoneFeatures = hello.Features ?? new SyncFeatures();
                    PhoneBattery = hello.Battery;
                    PhoneLang = hello.Lang ?? "en";
                    PhoneHello2Received = true;
                    // Asks for a digest only for a Pro phone that has been away more than 300,000
                    // ms. For example, last seen 10 minutes ago gives a request with Since set to
                    // that time; 2 minutes ago gives no request.
                    if (PhonePro && LastSeenMs is { } seen && SyncJson.NowMs() - seen > 300_000)
                        await TrySendAsync(new DigestReqMsg { Since = seen }).ConfigureAwait(false);
                }
                break;
            case "sync.battery":
                var batt = SyncJson.Read<BatteryMsg>(m);
                // Clamps the reported percentage, so 120 is stored as 100 and -5 as 0.
                if (batt is not null)
                    PhoneBattery = new BatteryInfo { Pct = Math.Clamp(batt.Pct, 0, 100), Charging = batt.Charging };
                break;
            case "sync.features":
                var feats = SyncJson.Read<FeaturesMsg>(m);
                if (feats is not null) PhoneFeatures = feats.ToFeatures();
                break;
            case "sync.clip":
                var clip = SyncJson.Read<ClipMsg>(m);
                if (clip is not null) await Clipboard.OnReceivedAsync(clip).ConfigureAwait(false);
                break;
            case "sync.clip.ack":
                if (SyncJson.Str(m, "id") is { } clipId) Clipboard.OnAck(clipId);
                break;
            case "sync.notif.post":
                var post = SyncJson.Read<NotifPost>(m);
                if (post is not null) await OnNotifPostAsync(post).ConfigureAwait(false);
                break;
            case "sync.notif.snapshot":
                var snap = SyncJson.Read<NotifSnapshot>(m);
                if (snap is not null)
                {
                    // The snapshot replaces the notification store and feeds each item into Texts.
                    Notifications.Snapshot(snap.Items ?? []);
                    foreach (var item in snap.Items ?? []) Texts.Ingest(item);
                    // For a Pro phone, asks for AI replies for at most the three newest items that
                    // qualify under WantsReplies.
                    if (PhonePro)
                        foreach (var item in (snap.Items ?? []).Where(WantsReplies).OrderByDescending(i => i.Ts).Take(3))
                            await TrySendAsync(new RepliesReqMsg { Key = item.Key }).ConfigureAwait(false);
                }
                break;
            case "sync.notif.remove":
                // A phone-side removal updates the store, then Texts, then listeners.
                if (SyncJson.Str(m, "key") is { } key)
                { Notifications.Remove(key); Texts.OnRemoved(key); NotificationRemoved?.Invoke(key); }
                break;
            case "sync.notif.result":
                var res = SyncJson.Read<NotifResultMsg>(m);
                if (res is not null)
                {
                    Texts.MarkResult(res.Req, res.Ok);
                    // The request is finished, so its pending entry is dropped, whether or not it
                    // succeeded.
                    _pendingActions.TryRemove(res.Req, out _);
                    ActionResult?.Invoke(res.Req, res.Ok, res.Error);
                }
                break;
            case "sync.media":
                var media = SyncJson.Read<MediaMsg>(m);
                // A message with None set becomes null, which keeps "null means nothing playing"
                // true for PhoneMedia.
                if (media is not null) PhoneMedia = media.None ? null : media;
                break;
            case "sync.media.cmd":
                // The phone drives the PC's media. Host exceptions are logged instead of thrown,
                // so one bad command can't end message handling.
                if (SyncJson.Str(m, "cmd") is { } cmd && _options.Media != null)
                    try { await _options.Media.CommandAsync(cmd).ConfigureAwait(false); }
                    catch (Exception e) { PhoneLinkLog.Warn($"PC media command: {e.Message}"); }
                break;
            case "sync.ring.stop":
                Ringing = false;
                break;
            case "sync.share":
                var sh = SyncJson.Read<ShareMsg>(m);
                // Shares with empty text are ignored. The others go to the front, keeping the list
                // newest first.
                if (sh is not null && !string.IsNullOrEmpty(sh.Text))
                {
                    lock (_shares) _shares.Insert(0, new ShareEntry
                    { Id = sh.Id, Text = sh.Text, Kind = sh.Kind, Ts = sh.Ts, FromPhone = true });
                    ShareReceived?.Invoke(sh);
                }
                break;
            case "sync.file.offer":
                var offer = SyncJson.Read<FileOfferMsg>(m);
                if (offer is not null) await Files.OnOfferAsync(offer).ConfigureAwait(false);
                break;
            case "sync.file.accept":
                var accept = SyncJson.Read<FileAcceptMsg>(m);
                if (accept is not null) Files.OnAccept(accept);
                break;
            case "sync.file.reject":
                var rejected = SyncJson.Read<FileRejectMsg>(m);
                if (rejected is not null) Files.OnReject(rejected);
                break;
            case "sync.file.done":
                var done = SyncJson.Read<FileDoneMsg>(m);
                if (done is not null) Files.OnDone(done);
                break;
            case "sync.file.progress":
                var progress = SyncJson.Read<FileProgressMsg>(m);
                if (progress is not null) Files.OnProgress(progress);
                break;
            case "sync.file.cancel":
                if (SyncJson.Str(m, "id") is { } cancelled) Files.OnCancelFromPhone(cancelled);
                break;
            case "sync.unlink":
                PhoneLinkLog.Info($"Phone {peer.Name} unlinked this PC");
                // Local phone data is cleared before the host handler and listeners run.
                ClearPhoneData();
                UnlinkedByPhoneHandler?.Invoke(peer);
                UnlinkedByPhone?.Invoke(peer);
                break;

            case "sync.ai.replies":
                var reps = SyncJson.Read<RepliesMsg>(m);
                if (reps is not null) Notifications.SetReplies(reps.Key, reps.Options ?? []);
                break;
            case "sync.ai.digest":
                var digest = SyncJson.Read<DigestMsg>(m);
                if (digest is not null) Digest = digest.Count > 0 ? digest : null;
                break;
            case "sync.photos":
                var photos = SyncJson.Read<PhotosMsg>(m);
                if (photos is not null) Photos = photos.Items ?? [];
                break;
            default:
                // Unknown types return here, so Changed is not raised for them.
                return;
        }
        // Raised once for every known type, even when its payload did not parse.
        Changed?.Invoke();
    }

    /// <summary>
    /// Only message or SMS notifications that have a reply action and are not hidden qualify.
    /// </summary>
    static bool WantsReplies(NotifPost n) =>
        n.Kind is "msg" or "sms" && n.ReplyAction != null && !n.Hidden;

    async Task OnNotifPostAsync(NotifPost n)
    {
        // Post reports whether the notification is new. The event and the AI reply request fire
        // only for new ones, while Texts gets every post.
        var added = Notifications.Post(n);
        Texts.Ingest(n);
        if (added) NotificationPosted?.Invoke(n);
        if (added && PhonePro && WantsReplies(n))
            await TrySendAsync(new RepliesReqMsg { Key = n.Key }).ConfigureAwait(false);
    }

    // ── commands (PC -> phone) ────────────────────────────────────────────────

    public Task<bool> RingAsync() => SetRingAsync(true);
    public Task<bool> StopRingAsync() => SetRingAsync(false);

    async Task<bool> SetRingAsync(bool on)
    {
        var sent = on
            ? await TrySendAsync(new RingMsg { On = true }).ConfigureAwait(false)
            : await TrySendAsync(new EmptyMsg("sync.ring.stop")).ConfigureAwait(false);
        // The local ringing state changes only when the command reached the wire.
        if (sent) { Ringing = on; Changed?.Invoke(); }
        return sent;
    }

    /// <summary>
    /// Reply through a messaging notification. <paramref name="convId"/> scopes
    /// the optimistic outgoing echo to one conversation. If it is not given, it is
    /// taken from the notification when that notification is a text. Returns the
    /// request id, or null if the send never reached the wire.
    /// </summary>
    public async Task<string?> ReplyAsync(string key, string text, string? convId = null)
    {
        var n = Notifications.Get(key);
        // The action id comes from the live notification. Failing that, it comes from the
        // conversation whose reply key matches. Failing both, it is "0".
        var actionId = n?.ReplyAction?.Id
            ?? Texts.Conversations.FirstOrDefault(c => c.ReplyKey == key)?.ReplyActionId ?? "0";
        var req = SyncIds.New();
        // When no conversation is given and the notification is a text, its group key scopes the
        // echo.
        convId ??= n != null && TextsStore.IsText(n) ? TextsStore.GroupKey(n) : null;
        // The outgoing echo is added before sending. If the send fails, MarkResult(req, false)
        // below marks that same request as failed.
        if (convId != null) Texts.AddOutgoing(convId, text, req);
        _pendingActions[req] = (key, convId);
        var sent = await TrySendAsync(
            new NotifActionMsg { Key = key, Action = actionId, Reply = text, Req = req }).ConfigureAwait(false);
        if (!sent) { Texts.MarkResult(req, false); return null; }
        return req;
    }

    /// <summary>Reply in a conversation by its Texts id. Returns null if it has no reply action.</summary>
    public async Task<string?> ReplyInConversationAsync(string convId, string text)
    {
        // Gives up unless the conversation exists and has a reply key.
        if (Texts.Get(convId) is not { ReplyKey: { } key }) return null;
        return await ReplyAsync(key, text, convId).ConfigureAwait(false);
    }

    /// <summary>Invoke a notification action (Mark as Read, Delete, …). Returns the request id.</summary>
    public async Task<string?> ActionAsync(string key, string actionId)
    {
        var req = SyncIds.New();
        _pendingActions[req] = (key, null);
        // Returns the request id only when the message reached the wire; otherwise null.
        return await TrySendAsync(new NotifActionMsg { Key = key, Action = actionId, Reply = null, Req = req })
            .ConfigureAwait(false) ? req : null;
    }

    /// <summary>PC-side dismiss: remove from the store and tell the phone.</summary>
    public async Task DismissAsync(string key)
    {
        // Removed locally even if the phone can't be reached; the result of the send is ignored.
        Notifications.Remove(key);
        Texts.OnRemoved(key);
        await TrySendAsync(new NotifRemoveMsg { Key = key }).ConfigureAwait(false);
        Changed?.Invoke();
    }

    public Task<bool> PhoneMediaCommandAsync(string cmd) => TrySendAsync(new MediaCmdMsg { Cmd = cmd });

    public async Task<bool> SendShareAsync(string text)
    {
        // A new id and the current time. Kind is "link" or "text", as ShareMsg.KindOf decides.
        var msg = new ShareMsg { Id = SyncIds.New(), Text = text, Kind = ShareMsg.KindOf(text), Ts = SyncJson.NowMs() };
        // The local share entry is added only after a successful send.
        if (!await TrySendAsync(msg).ConfigureAwait(false)) return false;
        lock (_shares) _shares.Insert(0, new ShareEntry
        { Id = msg.Id, Text = text, Kind = msg.Kind, Ts = msg.Ts, FromPhone = false });
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Send files to the phone. Folders are skipped. Each file goes through
    /// <see cref="FileTransferManager.SendFileAsync"/>.
    /// </summary>
    public async Task SendFilesAsync(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Folders are logged and skipped. Paths that don't exist are skipped without a log.
            if (Directory.Exists(path)) { PhoneLinkLog.Info($"Skipping folder {path}"); continue; }
            if (File.Exists(path))
                await Files.SendFileAsync(path).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each Pro-only request returns false without sending when the phone is not Pro.
    /// </summary>
    public Task<bool> RequestRepliesAsync(string key) =>
        PhonePro ? TrySendAsync(new RepliesReqMsg { Key = key }) : Task.FromResult(false);

    public Task<bool> RequestDigestAsync(long since) =>
        PhonePro ? TrySendAsync(new DigestReqMsg { Since = since }) : Task.FromResult(false);

    public Task<bool> RequestPhotosAsync(int limit = 30) =>
        PhonePro ? TrySendAsync(new PhotosReqMsg { Limit = limit }) : Task.FromResult(false);

    /// <summary>Ask for one photo. It arrives as a normal file offer.</summary>
    public Task<bool> GetPhotoAsync(string id) =>
        PhonePro ? TrySendAsync(new PhotoGetMsg { Id = id }) : Task.FromResult(false);

    /// <summary>
    /// Clears only the local digest; nothing is sent to the phone.
    /// </summary>
    public void DismissDigest() { Digest = null; Changed?.Invoke(); }

    // ── teardown ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Tell the phone it is unlinked. This is best-effort, and a phone that is already
    /// gone is fine. The local copies are then cleared so the next pairing starts blank.
    /// </summary>
    public async Task SendUnlinkAsync()
    {
        // The 300 ms pause happens only when the unlink was sent. Local data is cleared either
        // way.
        if (await TrySendAsync(new EmptyMsg("sync.unlink")).ConfigureAwait(false))
            await Task.Delay(300).ConfigureAwait(false); // let it flush before the transport comes down
        ClearPhoneData();
    }

    public void ClearPhoneData()
    {
        // Clears what came from the phone, but not shares or the connection. Clearing LastSeenMs
        // stops the next Hello2 from asking for a digest.
        Notifications.Clear();
        Texts.Clear();
        Digest = null;
        Photos = [];
        PhoneMedia = null;
        PhoneBattery = null;
        LastSeenMs = null;
        Changed?.Invoke();
    }

    // ── send helpers ──────────────────────────────────────────────────────────

    public async Task SendOrThrowAsync(object message)
    {
        // With no peer this throws IOException, which TrySendAsync turns into false.
        var peer = _peer ?? throw new IOException("No phone connected");
        await peer.SendFrameAsync(0, 1, SyncJson.Serialize(message)).ConfigureAwait(false);
    }

    public async Task<bool> TrySendAsync(object message)
    {
        // Only IOException and ObjectDisposedException become false; any other exception reaches
        // the caller.
        try { await SendOrThrowAsync(message).ConfigureAwait(false); return true; }
        catch (IOException e) { PhoneLinkLog.Debug($"sync send: {e.Message}"); return false; }
        catch (ObjectDisposedException) { return false; }
    }

    /// <summary>Clipboard text too big for a clip message is sent as a file instead.</summary>
    async Task SendClipAsFileAsync(string text)
    {
        // A fresh folder for each clip, so clipboard.txt files sent close together don't overwrite
        // each other.
        var dir = Path.Combine(Path.GetTempPath(), "Couplet", SyncIds.New());
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "clipboard.txt");
        await File.WriteAllTextAsync(path, text).ConfigureAwait(false);
        await Files.SendFileAsync(path, "clipboard.txt", true).ConfigureAwait(false);
    }

    // ── PC media → phone ──────────────────────────────────────────────────────

    async Task SendPcMediaAsync()
    {
        // Does nothing without a media source or while disconnected.
        if (_options.Media == null || !IsConnected) return;
        var m = _options.Media.Current;
        if (m is null)
        {
            await TrySendAsync(new MediaNoneMsg()).ConfigureAwait(false);
            // After a none message, the next real session is always sent.
            _lastPcMedia = null;
            return;
        }
        // Position changes constantly, so comparing it would re-send every tick.
        var last = _lastPcMedia;
        // Skips the send when every compared field matches what was last sent. Pos and Dur are
        // left out of the comparison.
        if (last is not null && last.Playing == m.Playing && last.Title == m.Title && last.Artist == m.Artist
            && last.App == m.App && last.CanNext == m.CanNext && last.CanPrev == m.CanPrev) return;
        _lastPcMedia = m;
        await TrySendAsync(m).ConfigureAwait(false);
    }

    // ── battery poll (host-fed) ───────────────────────────────────────────────

    async Task BatteryLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The wait comes first, so the first poll happens one BatteryPoll after start.
            // Cancelling during the wait ends the loop.
            try { await Task.Delay(_options.BatteryPoll, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            try
            {
                if (!IsConnected) continue;
                var b = _options.Battery!.Read();
                if (b is null) continue;
                // A change is at least 1 point or a flip in charging. For example, 80 charging
                // then 80 not charging counts as changed.
                bool changed = _lastSentBattery is null || Math.Abs(b.Pct - _lastSentBattery.Pct) >= 1 || b.Charging != _lastSentBattery.Charging;
                bool due = SyncJson.NowMs() - _lastBatterySentMs >= 60_000; // at most one update a minute
                // Both conditions are needed. For example, a drop to 79 after 30 s waits, and a
                // later tick sends it once 60 s have passed since the last send.
                if (!changed || !due) continue;
                var sent = await TrySendAsync(new BatteryMsg { Pct = b.Pct, Charging = b.Charging }).ConfigureAwait(false);
                // The state is updated only after a successful send, so a failed send is retried
                // on a later tick.
                if (sent) { _lastSentBattery = b; _lastBatterySentMs = SyncJson.NowMs(); }
            }
            catch (Exception e) { PhoneLinkLog.Warn($"battery: {e.Message}"); }
        }
    }

    public void Dispose()
    {
        // Stops only the battery loop. The media Changed handler stays attached.
        _cts.Cancel();
    }

    /// <summary>
    /// With no DataDir the stores get null and don't persist.
    /// </summary>
    string? DataPath(string file) => _options.DataDir == null ? null : Path.Combine(_options.DataDir, file);
}
