using System.Text.Json.Serialization;

namespace Couplet.Core;

public sealed class TextMessage
{
    public string Text { get; set; } = "";
    public long Ts { get; set; }
    public bool Outgoing { get; set; }
    public TextStatus Status { get; set; }
    /// <summary>The request id of a reply sent from the PC.</summary>
    public string? Req { get; set; }
}

public sealed class Conversation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The live notification to reply through; null once it is gone.</summary>
    public string? ReplyKey { get; set; }
    public string? ReplyActionId { get; set; }
    /// <summary>Oldest first.</summary>
    public List<TextMessage> Messages { get; set; } = [];
    [JsonIgnore] public TextMessage? Last => Messages.Count == 0 ? null : Messages[^1];
    [JsonIgnore] public long LastTs => Last?.Ts ?? 0;
}

/// <summary>Text conversations built from the phone's text notifications, kept in texts.json.</summary>
public sealed class TextsStore
{
    readonly string? _path;
    readonly List<Conversation> _convs;

    public TextsStore(string? path)
    {
        _path = path;
        _convs = SyncJson.LoadList<Conversation>(path);
    }

    public static bool IsText(NotifPost n) => n.Kind == "sms";
    public static string GroupKey(NotifPost n) => n.DisplayName;

    /// <summary>Copies, the most recent conversation first.</summary>
    public IReadOnlyList<Conversation> Conversations
    {
        get
        {
            lock (_convs)
                return _convs.OrderByDescending(c => c.LastTs).Select(c => new Conversation
                {
                    Id = c.Id, Name = c.Name, ReplyKey = c.ReplyKey, ReplyActionId = c.ReplyActionId, Messages = c.Messages.ToList(),
                }).ToList();
        }
    }

    public Conversation? Get(string id) => Conversations.FirstOrDefault(c => c.Id == id);

    public void Ingest(NotifPost n)
    {
        if (!IsText(n)) return;
        lock (_convs)
        {
            var id = GroupKey(n);
            var c = _convs.FirstOrDefault(x => x.Id == id);
            if (c == null) _convs.Add(c = new Conversation { Id = id });
            c.Name = n.DisplayName;
            if (n.ReplyAction is { } reply) { c.ReplyKey = n.Key; c.ReplyActionId = reply.Id; }
            // A messaging-style post carries the recent thread; a plain one only its last text.
            var lines = n.Lines is { Count: > 0 } ? n.Lines.Select(l => (l.Text, l.Ts)) : [(n.Text, n.Ts)];
            foreach (var (text, ts) in lines)
                if (!string.IsNullOrEmpty(text) && !c.Messages.Any(m => m.Ts == ts && m.Text == text))
                    c.Messages.Add(new TextMessage { Text = text, Ts = ts, Status = TextStatus.Received });
            c.Messages.Sort((a, b) => a.Ts.CompareTo(b.Ts));
            Save();
        }
    }

    /// <summary>The notification is gone, so its conversations can no longer be replied to.</summary>
    public void OnRemoved(string key)
    {
        lock (_convs)
        {
            foreach (var c in _convs.Where(c => c.ReplyKey == key)) c.ReplyKey = null;
            Save();
        }
    }

    /// <summary>The phone's verdict on a reply: Sent or Failed.</summary>
    public void MarkResult(string req, bool ok)
    {
        lock (_convs)
        {
            if (_convs.SelectMany(c => c.Messages).FirstOrDefault(m => m.Req == req) is not { } m) return;
            m.Status = ok ? TextStatus.Sent : TextStatus.Failed;
            Save();
        }
    }

    /// <summary>The echo of a reply, shown as Sending until its result arrives.</summary>
    public void AddOutgoing(string convId, string text, string req)
    {
        lock (_convs)
        {
            if (_convs.FirstOrDefault(c => c.Id == convId) is not { } c) return;
            c.Messages.Add(new TextMessage { Text = text, Ts = SyncJson.NowMs(), Outgoing = true, Status = TextStatus.Sending, Req = req });
            Save();
        }
    }

    public void Clear()
    {
        lock (_convs) { _convs.Clear(); Save(); }
    }

    void Save() => SyncJson.SaveList(_path, _convs);
}
