using System.Buffers;
using System.Security.Cryptography;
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
    /// Each chunk is 256 KiB, which is 262,144 bytes.
    /// </summary>
    public const int ChunkSize = 256 * 1024;
    /// <summary>
    /// The base and count describe ports 47621 to 47629.
    /// </summary>
    public const int UsbPhonePort = 47620, BasePort = 47621, PortCount = 9;
}

public enum TransferDirection { ToPhone, FromPhone }

public enum TransferState
{
    Preparing,
    Offered,
    Running,
    Waiting,
    Done,
    Failed,
    Cancelled,
    Declined,
}
