// Stand-in for the phone (a device). It pairs with the code the PC shows, keeps a session, sends
// its own sync.hello2 and any JSON message, keeps and prints what it receives, acknowledges clips,
// downloads the PC's file offers over a sync.file channel, and offers and uploads files of its own.
using System.Collections.Concurrent;
using System.Text.Json;
using Couplet.Core;
using PhoneLink.Core;

namespace PhoneStandIn;

public sealed class Phone : IAsyncDisposable
{
    readonly DeviceIdentity _id;
    readonly List<JsonElement> _received = [];
    readonly ConcurrentDictionary<string, string> _uploads = new();
    PhoneLinkClient? _link;
    Task _loop = Task.CompletedTask;

    public Phone(string dir, string name = "Phone")
    {
        _id = DeviceIdentity.LoadOrCreate(dir);
        Name = name;
        FilesDir = Path.Combine(dir, "files");
    }

    public string Name { get; }
    /// <summary>Where downloads land; part files are named by transfer id, so a transfer resumes.</summary>
    public string FilesDir { get; }
    /// <summary>What this phone's hello2 says; false unless a test sets it.</summary>
    public bool Pro { get; set; }
    /// <summary>Accept the PC's file offers; a test turns this off to answer them itself.</summary>
    public bool AutoAccept { get; set; } = true;
    public Action<string>? Log { get; set; }
    public bool IsConnected => _link != null && !_loop.IsCompleted;
    /// <summary>Ends when the session does.</summary>
    public Task Session => _loop;

    public IReadOnlyList<JsonElement> Received { get { lock (_received) return _received.ToList(); } }

    public Task<PairingOutcome> PairAsync(string host, int port, Func<Task<string>> askCode) =>
        PhoneLinkClient.PairAsync(host, port, _id, Name, askCode);

    /// <summary>Opens the session, says hello2 and offers again what it had not finished uploading.</summary>
    public async Task ConnectAsync(string host, int port, string? pcFingerprint = null)
    {
        _link = await PhoneLinkClient.ConnectAsync(host, port, _id, Name, pcFingerprint);
        _loop = Task.Run(ReceiveLoopAsync);
        await SendAsync(new
        {
            t = "sync.hello2", pro = Pro, lang = "en",
            features = new { clip = true, notif = true, texts = true, media = true, files = true },
            battery = new { pct = 80, charging = false },
        });
        foreach (var (id, path) in _uploads) await OfferAsync(id, path);
    }

    public async Task DisconnectAsync()
    {
        if (_link != null) await _link.DisposeAsync();
        await _loop;
    }

    public Task SendAsync(object message) =>
        (_link ?? throw new IOException("Not connected")).SendAsync(JsonSerializer.SerializeToUtf8Bytes(message));

    /// <summary>A message typed as one line of JSON. A typed hello2 is refused: it could claim Pro,
    /// which only a test's own call sets.</summary>
    public Task SendJsonAsync(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (SyncJson.Str(doc.RootElement, "t") == "sync.hello2") throw new InvalidOperationException("The phone sends its own hello2");
        return SendAsync(doc.RootElement);
    }

    /// <summary>Offers a file to the PC; it is uploaded once the PC accepts. Returns the transfer id.</summary>
    public async Task<string> SendFileAsync(string path)
    {
        var id = SyncIds.New();
        _uploads[id] = Path.GetFullPath(path);
        await OfferAsync(id, _uploads[id]);
        return id;
    }

    /// <summary>The first message of <paramref name="type"/> received so far (that matches), waiting for it.</summary>
    public async Task<JsonElement> WaitForAsync(string type, Func<JsonElement, bool>? match = null, int timeoutMs = 10_000)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            foreach (var m in Received)
                if (SyncJson.Str(m, "t") == type && (match?.Invoke(m) ?? true)) return m;
            if (Environment.TickCount64 > until) throw new TimeoutException($"No {type} from the PC");
            await Task.Delay(20);
        }
    }

    async Task ReceiveLoopAsync()
    {
        while (_link is { } link && await link.ReceiveAsync() is { } m)
        {
            lock (_received) _received.Add(m);
            Log?.Invoke("< " + m.GetRawText());
            var id = SyncJson.Str(m, "id") ?? "";
            try
            {
                switch (SyncJson.Str(m, "t"))
                {
                    case "sync.clip": await SendAsync(new { t = "sync.clip.ack", id }); break;
                    case "sync.file.offer" when AutoAccept: _ = AcceptAsync(m); break;
                    case "sync.file.accept": _ = UploadAsync(id, m.GetProperty("offset").GetInt64()); break;
                    case "sync.file.done" or "sync.file.reject" or "sync.file.cancel": _uploads.TryRemove(id, out _); break;
                }
            }
            catch (IOException e) { Log?.Invoke("! " + e.Message); }
        }
        Log?.Invoke("Session closed");
    }

    async Task OfferAsync(string id, string path)
    {
        await SendAsync(new
        {
            t = "sync.file.offer", id, name = Path.GetFileName(path), size = new FileInfo(path).Length,
            mime = "application/octet-stream", sha256 = await ChunkSender.Sha256Async(path, default), ts = SyncJson.NowMs(),
        });
    }

    async Task UploadAsync(string id, long offset)
    {
        if (!_uploads.TryGetValue(id, out var path) || _link == null) return;
        try
        {
            var ch = await _link.OpenChannelAsync(SyncWire.FileChannel, id);
            try { await ChunkSender.SendAsync(path, offset, (type, payload) => ch.SendAsync(type, payload, default), _ => true, default); }
            finally { ch.Close(); }
            Log?.Invoke($"Uploaded {Path.GetFileName(path)} from {offset}");
        }
        catch (IOException e) { Log?.Invoke("! upload: " + e.Message); }
    }

    /// <summary>Accepts a PC offer from the bytes already in this transfer's part file, then downloads it.</summary>
    public async Task AcceptAsync(JsonElement offer)
    {
        var id = SyncJson.Str(offer, "id") ?? "";
        var part = Path.Combine(FilesDir, id + ".part");
        try
        {
            await using var w = new PartFileWriter(part);
            await SendAsync(new { t = "sync.file.accept", id, offset = w.Length });
            var ch = await _link!.OpenChannelAsync(SyncWire.FileChannel, id);
            try
            {
                while (await ch.ReadAsync(default) is { } f)
                {
                    if (f.Type == SyncWire.FileChunk)
                    {
                        var (off, data) = FileChunkCodec.Decode(f.Payload);
                        await w.WriteAsync(off, data, default);
                        await SendAsync(new { t = "sync.file.progress", id, bytes = w.Length });
                    }
                    else if (f.Type == SyncWire.FileEnd)
                    {
                        var (ok, path, error) = await w.FinishAsync(offer.GetProperty("size").GetInt64(),
                            SyncJson.Str(offer, "sha256") ?? "", FilesDir, SyncJson.Str(offer, "name") ?? id, default);
                        await SendAsync(new { t = "sync.file.done", id, ok, path, error });
                        Log?.Invoke(ok ? "Saved " + path : "Download failed: " + error);
                        // The PC closes the channel once it has the done message.
                    }
                }
            }
            finally { ch.Close(); }
        }
        catch (IOException e) { Log?.Invoke("! download: " + e.Message); }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _id.Dispose();
    }
}
