// Stand-in for the PhoneLink.Core transport library: the PC's listener. It takes a phone's
// pairing, its session and the data channels it opens, over plain TCP. mDNS is not provided.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace PhoneLink.Core;

public sealed class PhoneLinkHostOptions
{
    public required DeviceIdentity Identity { get; init; }
    public required PinStore Pins { get; init; }
    public IReadOnlyList<IPhoneLinkModule> Modules { get; init; } = [];
    public string PcName { get; init; } = Environment.MachineName;
    public string? MdnsInstanceName { get; init; }
    public int BasePort { get; init; } = 47621;
    public int PortCount { get; init; } = 1;
    public bool LoopbackOnly { get; init; }
    public bool AdvertiseMdns { get; init; }
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan LinkLostAfter { get; init; } = TimeSpan.FromSeconds(45);
}

public sealed class PhoneLinkHost : IAsyncDisposable
{
    static readonly TimeSpan PairingTimeout = TimeSpan.FromMinutes(2);
    readonly PhoneLinkHostOptions _options;
    readonly CancellationTokenSource _cts = new();
    readonly Dictionary<string, PeerContext> _peers = [];
    TcpListener? _listener;

    public PhoneLinkHost(PhoneLinkHostOptions options) => _options = options;

    /// <summary>The port actually bound, the first free one of the configured range.</summary>
    public int Port { get; private set; }
    public bool IsListening => _listener != null && !_cts.IsCancellationRequested;
    public string PcName => _options.PcName;
    /// <summary>Pairing requests are refused while this is false.</summary>
    public bool PairingWindowOpen { get; set; }
    public PairingInvite CurrentInvite =>
        new(_options.LoopbackOnly ? IPAddress.Loopback : PairingInvite.BestLocalAddress() ?? IPAddress.Loopback,
            Port, PcName, _options.Identity.Fingerprint);

    /// <summary>A phone asked to pair; raised off the UI thread.</summary>
    public event Action<PairingRequest>? PairingRequested;
    /// <summary>A pairing attempt ended; its <see cref="PairingRequest.Outcome"/> says how.</summary>
    public event Action<PairingRequest>? PairingFinished;

    public Task StartAsync()
    {
        for (var port = _options.BasePort; port < _options.BasePort + _options.PortCount && _listener == null; port++)
        {
            var l = new TcpListener(_options.LoopbackOnly ? IPAddress.Loopback : IPAddress.Any, port);
            try { l.Start(); _listener = l; Port = port; }
            catch (SocketException) { }
        }
        if (_listener == null) throw new IOException($"No free port in {_options.BasePort}..{_options.BasePort + _options.PortCount - 1}");
        PhoneLinkLog.Info($"PhoneLink listening on port {Port}{(_options.LoopbackOnly ? " (loopback)" : "")}");
        if (_options.AdvertiseMdns) PhoneLinkLog.Info($"mDNS is not available here; {_options.MdnsInstanceName} is not advertised");
        _ = AcceptLoopAsync(_listener);
        return Task.CompletedTask;
    }

    /// <summary>Forgets a phone: its pin goes and its session ends; the modules are told before it returns.</summary>
    public void Unpair(string fingerprint)
    {
        _options.Pins.Remove(fingerprint);
        PeerContext? peer;
        lock (_peers) _peers.Remove(fingerprint, out peer);
        if (peer == null) return;
        peer.Close();
        TellDisconnected(peer);
    }

    /// <summary>Each module hears of a session's end once, whether Unpair or the session itself ends it.</summary>
    void TellDisconnected(PeerContext peer)
    {
        if (Interlocked.Exchange(ref peer.DisconnectTold, 1) == 1) return;
        foreach (var m in _options.Modules)
            try { m.OnPeerDisconnected(peer); } catch (Exception e) { PhoneLinkLog.Error("disconnect", e); }
    }

    async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(() => HandleAsync(tcp));
        }
    }

    async Task HandleAsync(TcpClient tcp)
    {
        var stream = tcp.GetStream();
        var gate = new SemaphoreSlim(1, 1);
        try
        {
            // The first frame says what the connection is for.
            using var first = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            first.CancelAfter(TimeSpan.FromSeconds(10));
            if (await Wire.ReadJsonAsync(stream, first.Token).ConfigureAwait(false) is not { } hello) { tcp.Dispose(); return; }
            var op = Wire.Str(hello, "op");
            var fp = Wire.Str(hello, "fp") ?? "";
            var name = Wire.Str(hello, "name") ?? "Phone";
            if (op == "pair") { await PairAsync(stream, gate, fp, name).ConfigureAwait(false); tcp.Dispose(); return; }
            if (!_options.Pins.Contains(fp)) { await ReplyAsync(stream, gate, "unpaired").ConfigureAwait(false); tcp.Dispose(); return; }
            if (op == "session") await SessionAsync(tcp, stream, gate, fp, name).ConfigureAwait(false);
            else if (op == "channel") await ChannelAsync(tcp, stream, gate, fp, Wire.Str(hello, "channel") ?? "", Wire.Str(hello, "session")).ConfigureAwait(false);
            else tcp.Dispose();
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException or JsonException)
        {
            tcp.Dispose();
        }
    }

    Task ReplyAsync(Stream s, SemaphoreSlim gate, string? error) =>
        Wire.SendJsonAsync(s, gate, new { ok = error == null, error, pc = PcName, fp = _options.Identity.Fingerprint,
            caps = _options.Modules.ToDictionary(m => m.CapabilityId, m => m.ProtocolVersion) }, _cts.Token);

    async Task PairAsync(Stream s, SemaphoreSlim gate, string fp, string name)
    {
        if (!PairingWindowOpen || fp.Length == 0) { await ReplyAsync(s, gate, "closed").ConfigureAwait(false); return; }
        var req = new PairingRequest(name, fp);
        await ReplyAsync(s, gate, null).ConfigureAwait(false);
        PairingRequested?.Invoke(req);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        wait.CancelAfter(PairingTimeout);
        var answer = Wire.ReadJsonAsync(s, wait.Token);
        if (await Task.WhenAny(answer, req.Cancelled).ConfigureAwait(false) == req.Cancelled)
            req.Outcome = PairingOutcome.Cancelled;
        else
        {
            JsonElement? code = null;
            try { code = await answer.ConfigureAwait(false); } catch (Exception e) when (e is IOException or OperationCanceledException or JsonException) { }
            req.Outcome = code is not { } c ? PairingOutcome.Rejected
                : req.Matches(Wire.Str(c, "code")) ? PairingOutcome.Paired : PairingOutcome.WrongCode;
        }
        if (req.Outcome == PairingOutcome.Paired) _options.Pins.Add(new PinnedDevice(name, fp));
        PhoneLinkLog.Info($"Pairing with {name}: {req.Outcome}");
        try
        {
            await ReplyAsync(s, gate, req.Outcome switch
            {
                PairingOutcome.Paired => null, PairingOutcome.WrongCode => "code",
                PairingOutcome.Cancelled => "cancelled", _ => "rejected",
            }).ConfigureAwait(false);
        }
        catch (IOException) { }
        finally { PairingFinished?.Invoke(req); }
    }

    async Task SessionAsync(TcpClient tcp, Stream s, SemaphoreSlim gate, string fp, string name)
    {
        var peer = new PeerContext(fp, name, tcp, s);
        PeerContext? old;
        lock (_peers) { _peers.TryGetValue(fp, out old); _peers[fp] = peer; }
        // A new session of the same phone replaces the old one.
        old?.Close();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var ct = cts.Token;
        try
        {
            await ReplyAsync(s, gate, null).ConfigureAwait(false);
            PhoneLinkLog.Info($"Session with {name} ({fp[..8]})");
            _ = PingLoopAsync(peer, ct);
            foreach (var m in _options.Modules) await m.OnPeerConnectedAsync(peer, ct).ConfigureAwait(false);
            while (await Wire.ReadAsync(s, ct).ConfigureAwait(false) is { } f)
            {
                Interlocked.Exchange(ref peer.LastHeardTicks, Environment.TickCount64);
                if (f.Type == Wire.Ping) await peer.SendFrameAsync(0, Wire.Pong, []).ConfigureAwait(false);
                else if (f.Type == Wire.Json) await DispatchAsync(peer, f.Payload, ct).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or SocketException) { }
        finally
        {
            cts.Cancel();
            peer.Close();
            lock (_peers) if (_peers.GetValueOrDefault(fp) == peer) _peers.Remove(fp);
            PhoneLinkLog.Info($"Session with {name} ended");
            TellDisconnected(peer);
        }
    }

    /// <summary>Each JSON message goes to every handler, in the order it arrived.</summary>
    async Task DispatchAsync(PeerContext peer, byte[] payload, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (Wire.Str(doc.RootElement, "t") is not { } type) return;
            foreach (var h in _options.Modules.OfType<IPhoneLinkMessageHandler>())
                await h.OnMessageAsync(peer, type, doc.RootElement, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException) { PhoneLinkLog.Error("message", e); }
    }

    /// <summary>Pings every PingInterval; a session silent for LinkLostAfter is closed.</summary>
    async Task PingLoopAsync(PeerContext peer, CancellationToken ct)
    {
        try
        {
            while (peer.IsConnected)
            {
                await Task.Delay(_options.PingInterval, ct).ConfigureAwait(false);
                if (Environment.TickCount64 - Interlocked.Read(ref peer.LastHeardTicks) > _options.LinkLostAfter.TotalMilliseconds)
                {
                    PhoneLinkLog.Info($"Link to {peer.Name} lost");
                    peer.Close();
                    return;
                }
                await peer.SendFrameAsync(0, Wire.Ping, []).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException) { }
    }

    async Task ChannelAsync(TcpClient tcp, Stream s, SemaphoreSlim gate, string fp, string name, string? session)
    {
        PeerContext? peer;
        lock (_peers) peer = _peers.GetValueOrDefault(fp);
        var module = _options.Modules.FirstOrDefault(m => name == m.CapabilityId || name.StartsWith(m.CapabilityId + ".", StringComparison.Ordinal));
        if (peer is not { IsConnected: true } || module == null)
        {
            await ReplyAsync(s, gate, peer == null ? "no-session" : "unknown-channel").ConfigureAwait(false);
            tcp.Dispose();
            return;
        }
        await ReplyAsync(s, gate, null).ConfigureAwait(false);
        var channel = new LinkChannel(name, session, tcp, s);
        try { await module.OnChannelAsync(peer, channel, _cts.Token).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { PhoneLinkLog.Error("channel " + name, e); }
        finally { channel.Close(); }
    }

    public ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener?.Stop();
        lock (_peers) foreach (var p in _peers.Values) p.Close();
        return ValueTask.CompletedTask;
    }
}
