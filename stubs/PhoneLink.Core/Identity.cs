// Stand-in for the PhoneLink.Core transport library: device identity, pins and the pairing
// invite. An identity is a random key kept in a file; its fingerprint is the key's SHA-256.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace PhoneLink.Core;

public sealed class DeviceIdentity : IDisposable
{
    readonly byte[] _key;

    DeviceIdentity(byte[] key)
    {
        _key = key;
        Fingerprint = Convert.ToHexStringLower(SHA256.HashData(key));
    }

    public string Fingerprint { get; }

    /// <summary>The identity kept in <paramref name="dir"/> (or the default folder), made on first use.</summary>
    public static DeviceIdentity LoadOrCreate(string? dir)
    {
        dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneLink");
        var path = Path.Combine(dir, "identity.key");
        if (File.Exists(path)) return new DeviceIdentity(File.ReadAllBytes(path));
        Directory.CreateDirectory(dir);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        return new DeviceIdentity(key);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}

public sealed record PinnedDevice(string Name, string Fingerprint);

/// <summary>The phones this PC trusts, kept in a JSON file.</summary>
public sealed class PinStore
{
    readonly string _path;
    readonly List<PinnedDevice> _pins = [];

    public PinStore(string path)
    {
        _path = path;
        if (File.Exists(path)) _pins.AddRange(JsonSerializer.Deserialize<List<PinnedDevice>>(File.ReadAllText(path)) ?? []);
    }

    public IReadOnlyList<PinnedDevice> All { get { lock (_pins) return _pins.ToList(); } }

    internal bool Contains(string fingerprint) { lock (_pins) return _pins.Any(p => p.Fingerprint == fingerprint); }

    internal void Add(PinnedDevice pin)
    {
        lock (_pins) { _pins.RemoveAll(p => p.Fingerprint == pin.Fingerprint); _pins.Add(pin); Save(); }
    }

    internal bool Remove(string fingerprint)
    {
        lock (_pins) { var gone = _pins.RemoveAll(p => p.Fingerprint == fingerprint) > 0; Save(); return gone; }
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_pins));
    }
}

/// <summary>What the pair screen shows: the address to reach this PC and, in the QR code, a URI
/// that also carries the PC's fingerprint for the phone to check.</summary>
public sealed class PairingInvite
{
    internal PairingInvite(IPAddress address, int port, string pcName, string fingerprint)
    {
        Host = $"{address}:{port}";
        Uri = $"phonelink://pair?host={address}&port={port}&fp={fingerprint}&name={System.Uri.EscapeDataString(pcName)}";
    }

    public string Host { get; }
    public string Uri { get; }

    /// <summary>The IPv4 address of the first interface that is up, not loopback, and has a gateway.</summary>
    public static IPAddress? BestLocalAddress() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetIPProperties())
            .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(p => p.UnicastAddresses)
            .Select(u => u.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
}

public static class Base64Url
{
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
