using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PhoneLink.Core;

namespace Couplet.Core;

public enum TextStatus { Received, Sending, Sent, Failed }
