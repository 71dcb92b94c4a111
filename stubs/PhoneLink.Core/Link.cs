// Stand-in for the PhoneLink.Core transport library: the module contract, the peer of a session
// and the data channels. Wire layout (this stand-in's own): every frame is
// [stream:1][type:1][length:4, big-endian][payload]; a session's JSON messages are type 1 on
// stream 0, pings type 2, pongs type 3. There is no encryption: a phone is known by the
// fingerprint it names, and only pinned fingerprints get a session.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>A feature that runs over the link; the host hands it every session and channel.</summary>
public interface IPhoneLinkModule
{
    string CapabilityId { get; }
    int ProtocolVersion { get; }
    Task OnPeerConnectedAsync(PeerContext peer, CancellationToken ct);
    /// <summary>A data channel the phone opened whose name starts with <see cref="CapabilityId"/>.</summary>
    Task OnChannelAsync(PeerContext peer, LinkChannel channel, CancellationToken ct);
    void OnPeerDisconnected(PeerContext peer);
}

/// <summary>A module that takes the session's JSON messages; <c>type</c> is the message's "t".</summary>
public interface IPhoneLinkMessageHandler
{
    Task OnMessageAsync(PeerContext peer, string type, JsonElement message, CancellationToken ct);
}

public readonly record struct Frame(byte Type, byte[] Payload);

/// <summary>One live session with a paired phone.</summary>
public sealed class PeerContext
{
    readonly TcpClient _tcp;
    readonly Stream _stream;
    readonly SemaphoreSlim _write = new(1, 1);
    volatile bool _closed;
    internal long LastHeardTicks = Environment.TickCount64;
    internal int DisconnectTold;

    internal PeerContext(string id, string name, TcpClient tcp, Stream stream)
    {
        Id = id; Name = name; _tcp = tcp; _stream = stream;
    }

    /// <summary>The phone's fingerprint.</summary>
    public string Id { get; }
    public string Name { get; }
    public bool IsConnected => !_closed;

    public async Task SendFrameAsync(byte stream, byte type, byte[] payload)
    {
        if (_closed) throw new IOException("Link closed");
        try { await Wire.WriteAsync(_stream, _write, stream, type, payload, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { throw new IOException("Link closed", e); }
    }

    internal void Close() { _closed = true; _tcp.Dispose(); }
}

/// <summary>A data connection beside a session, named by its feature and its session (e.g. a transfer id).</summary>
public sealed class LinkChannel
{
    readonly TcpClient _tcp;
    readonly Stream _stream;
    readonly SemaphoreSlim _write = new(1, 1);

    internal LinkChannel(string name, string? session, TcpClient tcp, Stream stream)
    {
        Name = name; Session = session; _tcp = tcp; _stream = stream;
    }

    public string Name { get; }
    public string? Session { get; }

    /// <summary>The next frame, or null once the channel is closed.</summary>
    public async ValueTask<Frame?> ReadAsync(CancellationToken ct)
    {
        try { return await Wire.ReadAsync(_stream, ct).ConfigureAwait(false) is { } f ? new Frame(f.Type, f.Payload) : null; }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { return null; }
    }

    public Task SendAsync(byte type, ReadOnlyMemory<byte> payload, CancellationToken ct) =>
        Wire.WriteAsync(_stream, _write, 0, type, payload, ct);

    public void Close() => _tcp.Dispose();
}

/// <summary>The frame codec both halves of the link speak.</summary>
internal static class Wire
{
    public const byte Json = 1, Ping = 2, Pong = 3;
    const int MaxPayload = 16 << 20;

    public static async Task WriteAsync(Stream s, SemaphoreSlim gate, byte stream, byte type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var head = new byte[6];
        head[0] = stream; head[1] = type;
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(2), payload.Length);
        // One frame at a time: frames sent from several tasks never interleave.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await s.WriteAsync(head, ct).ConfigureAwait(false);
            await s.WriteAsync(payload, ct).ConfigureAwait(false);
            await s.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>The next frame, or null when the other side closed between frames.</summary>
    public static async Task<(byte Stream, byte Type, byte[] Payload)?> ReadAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[6];
        if (await s.ReadAtLeastAsync(head, 6, throwOnEndOfStream: false, ct).ConfigureAwait(false) < 6) return null;
        var len = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(2));
        if (len < 0 || len > MaxPayload) throw new IOException($"Bad frame length {len}");
        var payload = new byte[len];
        await s.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return (head[0], head[1], payload);
    }

    public static Task SendJsonAsync(Stream s, SemaphoreSlim gate, object message, CancellationToken ct) =>
        WriteAsync(s, gate, 0, Json, JsonSerializer.SerializeToUtf8Bytes(message), ct);

    public static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The next JSON frame as a document, or null when the connection closed.</summary>
    public static async Task<JsonElement?> ReadJsonAsync(Stream s, CancellationToken ct)
    {
        if (await ReadAsync(s, ct).ConfigureAwait(false) is not { Type: Json } f) return null;
        return JsonDocument.Parse(f.Payload).RootElement;
    }
}
