/*
 * Keeps the phone's current notifications sorted newest first by Ts, beside suggested replies
 * keyed by notification key. One lock on the item list guards both collections, and Items hands
 * out a copy. Remove, Snapshot and Clear drop replies whose notification is gone.
 */
namespace Couplet.Core;

/// <summary>The phone's live notifications, newest first, and the suggested replies for them.</summary>
public sealed class NotificationStore
{
    readonly List<NotifPost> _items = [];
    readonly Dictionary<string, IReadOnlyList<string>> _replies = [];

    public IReadOnlyList<NotifPost> Items { get { lock (_items) return _items.ToList(); } }

    /// <summary>Adds or replaces by key; true when the key is new.</summary>
    public bool Post(NotifPost n)
    {
        lock (_items)
        {
            // A removed count of zero means the key was new. A replaced post keeps its suggested
            // replies.
            var added = _items.RemoveAll(x => x.Key == n.Key) == 0;
            _items.Add(n);
            Sort();
            return added;
        }
    }

    /// <summary>Replaces everything with the phone's full list.</summary>
    public void Snapshot(IEnumerable<NotifPost> items)
    {
        lock (_items)
        {
            _items.Clear();
            // With duplicate keys, the first post of each key is kept.
            _items.AddRange(items.DistinctBy(n => n.Key));
            Sort();
            // Replies for keys missing from the new snapshot are dropped.
            foreach (var key in _replies.Keys.Where(k => _items.All(n => n.Key != k)).ToList()) _replies.Remove(key);
        }
    }

    public void Remove(string key)
    {
        lock (_items) { _items.RemoveAll(n => n.Key == key); _replies.Remove(key); }
    }

    public NotifPost? Get(string key) { lock (_items) return _items.FirstOrDefault(n => n.Key == key); }

    public void Clear() { lock (_items) { _items.Clear(); _replies.Clear(); } }

    public void SetReplies(string key, IReadOnlyList<string> options) { lock (_items) _replies[key] = options; }

    public IReadOnlyList<string> RepliesFor(string key) { lock (_items) return _replies.GetValueOrDefault(key) ?? []; }

    void Sort() => _items.Sort((a, b) => b.Ts.CompareTo(a.Ts));
}
