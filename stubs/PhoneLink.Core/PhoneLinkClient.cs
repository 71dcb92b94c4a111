// Stand-in for the PhoneLink.Core transport library: the phone's half of the link, which the
// phone stand-in speaks to reach a PhoneLinkHost.
using System.Net.Sockets;
using System.Text.Json;

namespace PhoneLink.Core;

public sealed class PhoneLinkClient : IAsyncDisposable
{
    readonly TcpClient _tcp;
    readonly Stream _stream;
    readonly SemaphoreSlim _write = new(1, 1);
    readonly string _host;
    readonly int _port;
    readonly DeviceIdentity _identity;

    PhoneLinkClient(TcpClient tcp, string host, int port, DeviceIdentity identity, string pcName, string pcFingerprint)
    {
        _tcp = tcp; _stream = tcp.GetStream(); _host = host; _port = port; _identity = identity;
        PcName = pcName; PcFingerprint = pcFingerprint;
    }

    public string PcName { get; }
    public string PcFingerprint { get; }

    /// <summary>Asks the PC to pair; <paramref name="askCode"/> gives the code the PC shows.</summary>
    public static async Task<PairingOutcome> PairAsync(string host, int port, DeviceIdentity identity, string name,
        Func<Task<string>> askCode, CancellationToken ct = default)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        var s = tcp.GetStream();
        var gate = new SemaphoreSlim(1, 1);
        await Wire.SendJsonAsync(s, gate, new { op = "pair", fp = identity.Fingerprint, name }, ct).ConfigureAwait(false);
        if (Error(await Wire.ReadJsonAsync(s, ct).ConfigureAwait(false)) != null) return PairingOutcome.Rejected;
        var code = askCode();
        // The PC may end the attempt (Cancel) while the code is being typed.
        var reply = Wire.ReadJsonAsync(s, ct);
        if (await Task.WhenAny(code, reply).ConfigureAwait(false) == code)
        {
            await Wire.SendJsonAsync(s, gate, new { code = await code.ConfigureAwait(false) }, ct).ConfigureAwait(false);
        }
        return Error(await reply.ConfigureAwait(false)) switch
        {
            null => PairingOutcome.Paired, "code" => PairingOutcome.WrongCode,
            "cancelled" => PairingOutcome.Cancelled, _ => PairingOutcome.Rejected,
        };
    }

    /// <summary>Opens a session with a PC this phone is paired with; when <paramref name="pcFingerprint"/>
    /// is given, the PC must have that fingerprint.</summary>
    public static async Task<PhoneLinkClient> ConnectAsync(string host, int port, DeviceIdentity identity, string name,
        string? pcFingerprint = null, CancellationToken ct = default)
    {
        var (tcp, reply) = await OpenAsync(host, port, new { op = "session", fp = identity.Fingerprint, name }, ct).ConfigureAwait(false);
        var fp = Wire.Str(reply, "fp") ?? "";
        if (pcFingerprint != null && fp != pcFingerprint) { tcp.Dispose(); throw new IOException("The PC's fingerprint does not match"); }
        return new PhoneLinkClient(tcp, host, port, identity, Wire.Str(reply, "pc") ?? "", fp);
    }

    public bool IsConnected => _tcp.Connected;

    public Task SendAsync(byte[] json, CancellationToken ct = default) => Wire.WriteAsync(_stream, _write, 0, Wire.Json, json, ct);

    /// <summary>The next JSON message from the PC, or null once the session is closed; pings are answered here.</summary>
    public async Task<JsonElement?> ReceiveAsync(CancellationToken ct = default)
    {
        try
        {
            while (await Wire.ReadAsync(_stream, ct).ConfigureAwait(false) is { } f)
            {
                if (f.Type == Wire.Ping) await Wire.WriteAsync(_stream, _write, 0, Wire.Pong, Array.Empty<byte>(), ct).ConfigureAwait(false);
                else if (f.Type == Wire.Json) return JsonDocument.Parse(f.Payload).RootElement;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        return null;
    }

    /// <summary>Opens a data channel beside this session.</summary>
    public async Task<LinkChannel> OpenChannelAsync(string channel, string? session, CancellationToken ct = default)
    {
        var (tcp, _) = await OpenAsync(_host, _port, new { op = "channel", fp = _identity.Fingerprint, channel, session }, ct).ConfigureAwait(false);
        return new LinkChannel(channel, session, tcp, tcp.GetStream());
    }

    static async Task<(TcpClient, JsonElement)> OpenAsync(string host, int port, object hello, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
            var s = tcp.GetStream();
            await Wire.SendJsonAsync(s, new SemaphoreSlim(1, 1), hello, ct).ConfigureAwait(false);
            var reply = await Wire.ReadJsonAsync(s, ct).ConfigureAwait(false);
            if (Error(reply) is { } error) throw new IOException("Refused: " + error);
            return (tcp, reply!.Value);
        }
        catch { tcp.Dispose(); throw; }
    }

    static string? Error(JsonElement? reply) =>
        reply is not { } r ? "closed" : r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True ? null : Wire.Str(r, "error") ?? "refused";

    public ValueTask DisposeAsync() { _tcp.Dispose(); return ValueTask.CompletedTask; }
}
