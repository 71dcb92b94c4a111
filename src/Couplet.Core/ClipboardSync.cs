using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Couplet.Core;

/// <summary>
/// Clipboard both ways: a clip from the phone is set on the PC and acknowledged; a PC copy goes
/// to the phone when auto-send is on (or on request). Text longer than the clip limit goes as a file.
/// </summary>
public sealed class ClipboardSync
{
    readonly IClipboardPlatform? _platform;
    readonly Func<object, Task> _send;
    readonly int _maxChars;
    readonly Func<string, Task> _sendAsFile;
    readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _acks = new();
    string? _fromPhone;

    /// <param name="maxChars">The longest text sent as a clip message; null for 64 K characters.</param>
    public ClipboardSync(IClipboardPlatform? platform, Func<object, Task> send, ClipHistory history, int? maxChars,
                         Func<string, Task> sendAsFile)
    {
        _platform = platform; _send = send; History = history; _maxChars = maxChars ?? 64 * 1024; _sendAsFile = sendAsFile;
    }

    /// <summary>Whether the phone can take a clip now.</summary>
    public Func<bool> CanSend { get; set; } = () => true;
    /// <summary>Send every PC copy to the phone.</summary>
    public bool AutoSend { get; set; }
    public ClipHistory History { get; }
    /// <summary>How long <see cref="SendNowAsync"/> waits for the phone's acknowledgement.</summary>
    public TimeSpan AckTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public async Task OnReceivedAsync(ClipMsg m)
    {
        if (m.Text.Length == 0) return;
        // Remembered first, so the platform's change event for this text is not sent back.
        _fromPhone = m.Text;
        _platform?.SetText(m.Text, m.Sensitive);
        History.Add(m.Text, m.Sensitive, fromPhone: true);
        try { await _send(new IdMsg { T = "sync.clip.ack", Id = m.Id }).ConfigureAwait(false); }
        catch (IOException) { }
    }

    public void OnAck(string id)
    {
        if (_acks.TryRemove(id, out var ack)) ack.TrySetResult(true);
    }

    /// <summary>A copy made on the PC.</summary>
    public async Task OnLocalChangedAsync(string text, bool sensitive)
    {
        if (string.IsNullOrEmpty(text) || text == _fromPhone || !AutoSend || !CanSend()) return;
        try { await SendAsync(text, sensitive).ConfigureAwait(false); }
        catch (IOException e) { PhoneLinkLog.Debug("clip send: " + e.Message); }
    }

    /// <summary>Sends the text now; true once the phone has it.</summary>
    public async Task<bool> SendNowAsync(string? text, bool sensitive)
    {
        if (string.IsNullOrEmpty(text) || !CanSend()) return false;
        try { return await SendAsync(text, sensitive).ConfigureAwait(false); }
        catch (IOException e) { PhoneLinkLog.Debug("clip send: " + e.Message); return false; }
    }

    async Task<bool> SendAsync(string text, bool sensitive)
    {
        if (text.Length > _maxChars)
        {
            await _sendAsFile(text).ConfigureAwait(false);
            return true;
        }
        var m = new ClipMsg { Id = SyncIds.New(), Text = text, Sensitive = sensitive, Ts = SyncJson.NowMs() };
        var ack = _acks[m.Id] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _send(m).ConfigureAwait(false);
        History.Add(text, sensitive, fromPhone: false);
        var acked = await Task.WhenAny(ack.Task, Task.Delay(AckTimeout)).ConfigureAwait(false) == ack.Task;
        _acks.TryRemove(m.Id, out _);
        return acked;
    }
}

public sealed class ClipEntry
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Pinned { get; set; }
    public bool Sensitive { get; set; }
    public bool FromPhone { get; set; }
    public long Ts { get; set; }
    /// <summary>The line a list shows: sensitive text is masked.</summary>
    [JsonIgnore] public string Display => Sensitive ? "••••••••" : Text.Length > 300 ? Text[..300] + "…" : Text;
}

/// <summary>The clips traded with the phone, pinned first, then newest; kept in history.json
/// without sensitive ones.</summary>
public sealed class ClipHistory
{
    const int Keep = 200;
    readonly string? _path;
    readonly List<ClipEntry> _items;

    public ClipHistory(string? path)
    {
        _path = path;
        _items = SyncJson.LoadList<ClipEntry>(path);
    }

    public IReadOnlyList<ClipEntry> Items
    {
        // Newer entries stand later in the list.
        get { lock (_items) return _items.AsEnumerable().Reverse().OrderByDescending(e => e.Pinned).ToList(); }
    }

    internal void Add(string text, bool sensitive, bool fromPhone)
    {
        lock (_items)
        {
            // The same text again moves to the top instead of standing twice.
            var pinned = _items.Any(e => e.Text == text && e.Pinned);
            _items.RemoveAll(e => e.Text == text);
            _items.Add(new ClipEntry { Id = SyncIds.New(), Text = text, Sensitive = sensitive, FromPhone = fromPhone, Pinned = pinned, Ts = SyncJson.NowMs() });
            var drop = _items.Where(e => !e.Pinned).SkipLast(Keep).ToHashSet();
            _items.RemoveAll(drop.Contains);
            Save();
        }
    }

    public void SetPinned(string id, bool pinned)
    {
        lock (_items)
        {
            if (_items.FirstOrDefault(e => e.Id == id) is not { } e) return;
            e.Pinned = pinned;
            Save();
        }
    }

    public void Remove(string id)
    {
        lock (_items) { _items.RemoveAll(e => e.Id == id); Save(); }
    }

    void Save() => SyncJson.SaveList(_path, _items.Where(e => !e.Sensitive));
}
