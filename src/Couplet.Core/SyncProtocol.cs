/*
 * Defines the sync wire constants, the shared JSON settings and helpers, and the message classes.
 * Each message class carries its type string in T, and Serialize uses the runtime type, so T lands
 * in the JSON that SyncModule's dispatcher matches on. Read and Str turn malformed input into null
 * instead of exceptions. LoadList and SaveList persist lists of these types with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Couplet.Core;

public static class SyncWire
{
    public const string Capability = "sync";
    public const int Version = 1;
    public const string FileChannel = "sync.file";
    public const byte FileChannelId = 3;
    public const byte FileChunk = 32, FileEnd = 33;
    /// <summary>
    /// 262,144 bytes.
    /// </summary>
    public const int ChunkSize = 256 * 1024;
    public const int UsbPhonePort = 47620, BasePort = 47621, PortCount = 9;
}

/// <summary>JSON on the wire (camelCase names); transfers.json uses the same options.</summary>
public static class SyncJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null properties are left
    /// out, and enums are written as camelCase strings.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Unix time in milliseconds, UTC. Every Ts and LastSeenMs value uses this unit.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The message as <typeparamref name="T"/>, or null when it does not fit.</summary>
    public static T? Read<T>(JsonElement m) where T : class
    {
        // Payloads that don't match T give null; callers check for null and skip the message.
        try { return m.Deserialize<T>(Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>A string property of the message, or null.</summary>
    public static string? Str(JsonElement m, string name) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>UTF-8 JSON of the message's runtime type.</summary>
    public static byte[] Serialize(object message) => JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Options);

    /// <summary>A list kept in a JSON file; empty when there is no file or it does not parse.</summary>
    internal static List<T> LoadList<T>(string? path)
    {
        // A missing file or a null path gives an empty list.
        if (path == null || !File.Exists(path)) return [];
        // A JSON null literal also gives an empty list. A parse error is logged and gives an empty
        // list.
        try { return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), Options) ?? []; }
        catch (JsonException e) { PhoneLinkLog.Warn(Path.GetFileName(path) + ": " + e.Message); return []; }
    }

    internal static void SaveList<T>(string? path, IEnumerable<T> items)
    {
        // A null path turns saving into a no-op, as loading does.
        if (path == null) return;
        try
        {
            // Creates the folder before writing. IOException is logged and swallowed; other
            // exceptions reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(items, Options));
        }
        catch (IOException e) { PhoneLinkLog.Warn(Path.GetFileName(path) + ": " + e.Message); }
    }
}

public static class SyncIds
{
    /// <summary>
    /// 32 lowercase hex digits without hyphens. Used for request, share, transfer and temp folder
    /// ids.
    /// </summary>
    public static string New() => Guid.NewGuid().ToString("N");
}

/// <summary>A message that carries only its type.</summary>
public sealed class EmptyMsg(string t)
{
    /// <summary>
    /// The type string is the only property, so the JSON holds just the type.
    /// </summary>
    public string T { get; } = t;
}

public sealed class FileOfferMsg
{
    public string T { get; set; } = "sync.file.offer";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string Mime { get; set; } = "application/octet-stream";
    public string Sha256 { get; set; } = "";
    public long Ts { get; set; }
}

public sealed class FileAcceptMsg
{
    public string T { get; set; } = "sync.file.accept";
    /// <summary>
    /// The id ties accept, reject, progress, done and cancel messages to one offer.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>The byte to resume from.</summary>
    public long Offset { get; set; }
}

public sealed class FileRejectMsg
{
    public string T { get; set; } = "sync.file.reject";
    public string Id { get; set; } = "";
    public string? Reason { get; set; }
}

public sealed class FileDoneMsg
{
    public string T { get; set; } = "sync.file.done";
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public string? Path { get; set; }
    public string? Error { get; set; }
}

public sealed class FileProgressMsg
{
    public string T { get; set; } = "sync.file.progress";
    public string Id { get; set; } = "";
    public long Bytes { get; set; }
}

public sealed class FileCancelMsg
{
    public string T { get; set; } = "sync.file.cancel";
    public string Id { get; set; } = "";
}

/// <summary>What plays on one side; with <see cref="None"/> set, nothing does.</summary>
public class MediaMsg
{
    public string T { get; set; } = "sync.media";
    public bool Playing { get; set; }
    public string? App { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }
    /// <summary>
    /// Position and duration are sent but left out of SyncModule's duplicate check.
    /// </summary>
    public long? Pos { get; set; }
    public long? Dur { get; set; }
    public bool CanPrev { get; set; }
    public bool CanNext { get; set; }
    public bool None { get; set; }
}

public sealed class MediaNoneMsg : MediaMsg
{
    /// <summary>
    /// T stays "sync.media", so the receiver tells this apart from real media only by the None
    /// flag.
    /// </summary>
    public MediaNoneMsg() => None = true;
}

public sealed class MediaCmdMsg
{
    public string T { get; set; } = "sync.media.cmd";
    /// <summary>"play", "pause", "next", "prev"; anything else toggles.</summary>
    public string Cmd { get; set; } = "";
}

public sealed class RingMsg
{
    public string T { get; set; } = "sync.ring";
    public bool On { get; set; }
}

public sealed class NotifActionMsg
{
    public string T { get; set; } = "sync.notif.action";
    public string Key { get; set; } = "";
    public string Action { get; set; } = "";
    /// <summary>The reply text for a reply action, else null.</summary>
    public string? Reply { get; set; }
    /// <summary>
    /// The request id comes back in NotifResultMsg.Req to match the result with this action.
    /// </summary>
    public string Req { get; set; } = "";
}

public sealed class NotifResultMsg
{
    public string T { get; set; } = "sync.notif.result";
    public string Req { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public sealed class RepliesReqMsg
{
    public string T { get; set; } = "sync.ai.replies.req";
    public string Key { get; set; } = "";
}

public sealed class RepliesMsg
{
    public string T { get; set; } = "sync.ai.replies";
    public string Key { get; set; } = "";
    public List<string>? Options { get; set; }
}

public sealed class DigestReqMsg
{
    public string T { get; set; } = "sync.ai.digest.req";
    public long Since { get; set; }
}

public sealed class DigestMsg
{
    public string T { get; set; } = "sync.ai.digest";
    /// <summary>
    /// SyncModule keeps a digest only when Count is above zero.
    /// </summary>
    public int Count { get; set; }
    public List<DigestGroup> Groups { get; set; } = [];
}

public sealed class DigestGroup
{
    public string App { get; set; } = "";
    public int N { get; set; }
    public string Summary { get; set; } = "";
}

public sealed class PhotosReqMsg
{
    public string T { get; set; } = "sync.photos.req";
    public int Limit { get; set; }
}

public sealed class PhotoGetMsg
{
    public string T { get; set; } = "sync.photos.get";
    public string Id { get; set; } = "";
}

public sealed class PhotosMsg
{
    public string T { get; set; } = "sync.photos";
    public List<PhotoItem>? Items { get; set; }
}

public sealed class PhotoItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>A small JPEG, base64.</summary>
    public string? Thumb { get; set; }
}

public sealed class ShareMsg
{
    public string T { get; set; } = "sync.share";
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>"link" for an http(s) URL, else "text".</summary>
    public string Kind { get; set; } = "text";
    public long Ts { get; set; }

    /// <summary>
    /// Trims, then needs an absolute URI with an http or https scheme. Text with another scheme, or
    /// with no scheme at all, gives "text".
    /// </summary>
    public static string KindOf(string text) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https") ? "link" : "text";
}

/// <summary>
/// The local record kept for a share. FromPhone tells phone-sent entries from PC-sent ones.
/// </summary>
public sealed class ShareEntry
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Kind { get; set; } = "text";
    public long Ts { get; set; }
    public bool FromPhone { get; set; }
}
