// Stand-in for the PhoneLink.Core transport library: one pairing attempt, seen from the PC.
using System.Security.Cryptography;

namespace PhoneLink.Core;

public enum PairingOutcome { Pending, Paired, WrongCode, Cancelled, Rejected }

/// <summary>A phone asked to pair; it must send back <see cref="DisplayCode"/>, which the PC shows.</summary>
public sealed class PairingRequest
{
    readonly TaskCompletionSource _cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PairingRequest(string deviceName, string fingerprint)
    {
        DeviceName = deviceName;
        Fingerprint = fingerprint;
        var n = RandomNumberGenerator.GetInt32(1_000_000);
        DisplayCode = $"{n / 1000:000} {n % 1000:000}";
    }

    public string DeviceName { get; }
    internal string Fingerprint { get; }
    public string DisplayCode { get; }
    public PairingOutcome Outcome { get; internal set; }
    internal Task Cancelled => _cancelled.Task;

    /// <summary>Ends the attempt from the PC: it finishes as Cancelled.</summary>
    public void Cancel() => _cancelled.TrySetResult();

    internal bool Matches(string? code) => code != null && code.Replace(" ", "") == DisplayCode.Replace(" ", "");
}
