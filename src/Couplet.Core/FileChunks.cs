using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Couplet.Core;

/// <summary>A data chunk on the <c>sync.file</c> channel: the file offset (8 bytes, big-endian), then the bytes.</summary>
public static class FileChunkCodec
{
    public static byte[] Encode(long offset, ReadOnlySpan<byte> data)
    {
        var payload = new byte[8 + data.Length];
        BinaryPrimitives.WriteInt64BigEndian(payload, offset);
        data.CopyTo(payload.AsSpan(8));
        return payload;
    }

    public static (long Offset, ReadOnlyMemory<byte> Data) Decode(byte[] payload)
    {
        if (payload.Length < 8) throw new IOException("Bad chunk: " + payload.Length + " bytes");
        return (BinaryPrimitives.ReadInt64BigEndian(payload), payload.AsMemory(8));
    }
}

public static class ChunkSender
{
    /// <summary>Lower-case hex SHA-256 of the file.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false));
    }

    /// <summary>Sends the file from <paramref name="offset"/> in chunks, then the end frame; false
    /// when <paramref name="keepGoing"/> (asked with the next offset) stops it first.</summary>
    public static async Task<bool> SendAsync(string path, long offset, Func<byte, ReadOnlyMemory<byte>, Task> send,
                                             Func<long, bool> keepGoing, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        fs.Position = offset;
        var buf = new byte[SyncWire.ChunkSize];
        while (true)
        {
            var pos = fs.Position;
            if (!keepGoing(pos)) return false;
            var n = await fs.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n == 0) break;
            await send(SyncWire.FileChunk, FileChunkCodec.Encode(pos, buf.AsSpan(0, n))).ConfigureAwait(false);
        }
        await send(SyncWire.FileEnd, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
        return true;
    }
}

/// <summary>The part file of an incoming transfer; an existing one is continued.</summary>
public sealed class PartFileWriter : IAsyncDisposable
{
    readonly string _path;
    FileStream? _fs;

    public PartFileWriter(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
    }

    public long Length => _fs?.Length ?? new FileInfo(_path).Length;

    /// <summary>Writes at <paramref name="offset"/>; a chunk past the end would leave a hole and is refused.</summary>
    public async Task WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var fs = _fs ?? throw new ObjectDisposedException(nameof(PartFileWriter));
        if (offset > fs.Length) throw new IOException($"Gap in {Path.GetFileName(_path)}: chunk at {offset}, file ends at {fs.Length}");
        fs.Position = offset;
        await fs.WriteAsync(data, ct).ConfigureAwait(false);
        await fs.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Checks length then hash, and on a match moves the file to a free name in
    /// <paramref name="folder"/>; otherwise the part file stays where it is.</summary>
    public async Task<(bool Ok, string Path, string? Error)> FinishAsync(long size, string sha256, string folder, string name, CancellationToken ct)
    {
        if (_fs != null) { await _fs.DisposeAsync().ConfigureAwait(false); _fs = null; }
        if (new FileInfo(_path).Length != size) return (false, _path, "io");
        if (!string.Equals(await ChunkSender.Sha256Async(_path, ct).ConfigureAwait(false), sha256, StringComparison.OrdinalIgnoreCase))
            return (false, _path, "hash");
        Directory.CreateDirectory(folder);
        var target = ReceivedFiles.Candidates(folder, name).First(p => !File.Exists(p));
        File.Move(_path, target);
        return (true, target, null);
    }

    public static void TryDelete(string? path)
    {
        try { if (path != null) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_fs != null) await _fs.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>How an offered file lands in the received folder.</summary>
public static class ReceivedFiles
{
    public static class Resolve
    {
        public enum Verdict { DuplicateDone, FreshRename, ResumePart }
    }

    public sealed record Decision(Resolve.Verdict Verdict, string Name, string? ExistingPath, string? PartPath, long Offset)
    {
        public FileAcceptMsg Reply(string id) => new() { Id = id, Offset = Offset };
    }

    /// <summary>
    /// The same content already received is done; a part file of this transfer is resumed;
    /// anything else starts afresh under the first name (and part file) nobody has taken.
    /// </summary>
    public static Decision Decide(string folder, string name, long size, string sha256, string? partPath, Func<string, bool> taken)
    {
        name = Path.GetFileName(name) is { Length: > 0 } n ? n : "file";
        foreach (var p in Candidates(folder, name).TakeWhile(File.Exists))
            if (new FileInfo(p).Length == size
                && string.Equals(ChunkSender.Sha256Async(p, default).GetAwaiter().GetResult(), sha256, StringComparison.OrdinalIgnoreCase))
                return new(Resolve.Verdict.DuplicateDone, Path.GetFileName(p), p, null, size);
        if (partPath != null && File.Exists(partPath))
            return new(Resolve.Verdict.ResumePart, name, null, partPath, Math.Min(new FileInfo(partPath).Length, size));
        var free = Candidates(folder, name).First(p => !taken(p) && !taken(p + ".part"));
        return new(Resolve.Verdict.FreshRename, Path.GetFileName(free), null, free + ".part", 0);
    }

    /// <summary>name, then "stem (1).ext", "stem (2).ext", …</summary>
    internal static IEnumerable<string> Candidates(string folder, string name)
    {
        yield return Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 1; ; i++) yield return Path.Combine(folder, $"{stem} ({i}){ext}");
    }
}

public static class FileNames
{
    static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic" };

    public static bool IsImage(string name) => Images.Contains(Path.GetExtension(name));
}
