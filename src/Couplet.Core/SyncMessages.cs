/*
 * Plain settable data classes for sync messages and their parts. Each message class has a T
 * property preset to its own type string. IdMsg is the exception: its T starts empty. Feature
 * flags default to on, in both SyncFeatures and the flat FeaturesMsg. NotifPost adds two read-only
 * helpers for display: one picks a reply action and the other picks a name.
 */
namespace Couplet.Core;

/// <summary>
/// Every flag starts true, so a flag absent from the input stays enabled.
/// </summary>
public sealed class SyncFeatures
{
    public bool Clip { get; set; } = true;
    public bool Notif { get; set; } = true;
    public bool Texts { get; set; } = true;
    public bool Media { get; set; } = true;
    public bool Files { get; set; } = true;
}

public sealed class BatteryInfo
{
    public int Pct { get; set; }
    public bool Charging { get; set; }

    /// <summary>
    /// Value equality on both fields lets an unchanged reading compare equal to the previous one.
    /// GetHashCode combines the same pair to stay consistent with it.
    /// </summary>
    public override bool Equals(object? obj) => obj is BatteryInfo b && b.Pct == Pct && b.Charging == Charging;
    public override int GetHashCode() => HashCode.Combine(Pct, Charging);
}

public sealed class Hello2Msg
{
    public string T { get; set; } = "sync.hello2";
    public SyncFeatures Features { get; set; } = new();
    public bool Pro { get; set; }
    public BatteryInfo? Battery { get; set; }
    public string Lang { get; set; } = "en";
}

public sealed class BatteryMsg
{
    public string T { get; set; } = "sync.battery";
    public int Pct { get; set; }
    public bool Charging { get; set; }
}

public sealed class FeaturesMsg
{
    public string T { get; set; } = "sync.features";
    public bool Clip { get; set; } = true;
    public bool Notif { get; set; } = true;
    public bool Texts { get; set; } = true;
    public bool Media { get; set; } = true;
    public bool Files { get; set; } = true;

    /// <summary>
    /// Copies the five flat flags into a new SyncFeatures object.
    /// </summary>
    public SyncFeatures ToFeatures() => new()
    {
        Clip = Clip, Notif = Notif, Texts = Texts, Media = Media, Files = Files,
    };
}

public sealed class ClipMsg
{
    public string T { get; set; } = "sync.clip";
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Sensitive { get; set; }
    public long Ts { get; set; }
}

public sealed class IdMsg
{
    /// <summary>
    /// Empty by default; the sender sets the type for whatever id-only message it builds.
    /// </summary>
    public string T { get; set; } = "";
    public string Id { get; set; } = "";
}

public sealed class NotifLine
{
    public string? Who { get; set; }
    public string? Text { get; set; }
    public long Ts { get; set; }
}

public sealed class NotifAction
{
    public string Id { get; set; } = "0";
    public string Title { get; set; } = "";
    public bool Reply { get; set; }
}

public sealed class NotifPost
{
    public string T { get; set; } = "sync.notif.post";
    public string Key { get; set; } = "";
    public string? Pkg { get; set; }
    public string? App { get; set; }
    public string? Title { get; set; }
    public string? Text { get; set; }
    public long Ts { get; set; }
    public string Kind { get; set; } = "other";
    public bool Hidden { get; set; }
    public string? Icon { get; set; }
    public string? Person { get; set; }
    public List<NotifLine>? Lines { get; set; }
    public List<NotifAction>? Actions { get; set; }

    /// <summary>
    /// Null when Actions is null or no action has Reply set.
    /// </summary>
    public NotifAction? ReplyAction => Actions?.FirstOrDefault(a => a.Reply);
    /// <summary>
    /// Fallback order is Person, then Title (each skipped when blank), then App, then Pkg, then "".
    /// For example, Person " " and Title null with App null and Pkg "x" yields "x".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Person) ? (string.IsNullOrWhiteSpace(Title) ? App ?? Pkg ?? "" : Title!) : Person!;
}

public sealed class NotifSnapshot
{
    public string T { get; set; } = "sync.notif.snapshot";
    /// <summary>
    /// Starts as an empty list, so Items is non-null on a newly built snapshot.
    /// </summary>
    public List<NotifPost> Items { get; set; } = [];
}

public sealed class NotifRemoveMsg
{
    public string T { get; set; } = "sync.notif.remove";
    public string Key { get; set; } = "";
}
