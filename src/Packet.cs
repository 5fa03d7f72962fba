/*
 * Frames typed packets for a byte stream and parses them back. Encoded writes a 4-byte big-endian
 * length, the kind byte, then the payload, and the length counts the kind byte plus the payload.
 * PacketParser.Append accepts chunks split anywhere and returns each complete frame. It keeps the
 * bytes of an unfinished frame for the next call. Frames over their kind's limit are consumed and
 * dropped, while bad lengths or unknown kinds throw WireException.
 */
using System.Collections.Generic;

namespace DalreRo;

/// <summary>The frame type byte; 0 is never a valid kind.</summary>
public enum PacketKind : byte { Control = 1, Configuration = 2, Video = 3, TimedVideo = 4, Audio = 5 }

public class WireException : Exception
{
    public WireException(string message) : base(message) { }
}

/// <summary>One typed frame ready to send.</summary>
public class Packet
{
    public PacketKind Kind { get; }
    public byte[] Payload { get; }

    public Packet(PacketKind kind, byte[] payload)
    {
        Kind = kind;
        Payload = payload;
    }

    public byte[] Encoded()
    {
        if (Payload.Length >= PacketParser.MaximumLength)
            throw new WireException("invalidLength");
        // Example: a 3-byte Video payload gives the header 00 00 00 04, the kind byte 03, then the
        // payload, 8 bytes in all.
        var output = new byte[Payload.Length + 5];
        Buffer.BlockCopy(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(Payload.Length + 1)), 0, output, 0, 4);
        output[4] = (byte)Kind;
        Buffer.BlockCopy(Payload, 0, output, 5, Payload.Length);
        return output;
    }
}

/// <summary>
/// Big-endian length + 1-byte type framing, 8 MiB cap. Unknown types are
/// rejected and packets over their kind's limit are skipped; bounded so a
/// peer cannot grow memory.
/// </summary>
public class PacketParser
{
    public const int MaximumLength = 8 * 1024 * 1024;
    public const int MaximumControlLength = 16 * 1024;
    public const int MaximumConfigurationLength = 16 * 1024;

    private List<byte> buffer = new();

    private static int LimitFor(PacketKind kind) => kind switch
    {
        PacketKind.Control => MaximumControlLength,
        PacketKind.Configuration => MaximumConfigurationLength,
        _ => MaximumLength
    };

    public List<Packet> Append(byte[] bytes)
    {
        // A single chunk may hold at most one maximal frame plus its length field, and the
        // buffered total at most two such frames.
        if (bytes.Length > MaximumLength + 4 || buffer.Count + bytes.Length > MaximumLength * 2 + 8)
            throw new WireException("invalidLength");

        buffer.AddRange(bytes);
        var output = new List<Packet>();
        var index = 0;

        while (buffer.Count - index >= 4)
        {
            // If the first byte has its high bit set, the value comes out negative, so the check
            // below rejects it along with zero, which would leave no room for a kind byte.
            var length = (buffer[index] << 24) | (buffer[index + 1] << 16) |
                         (buffer[index + 2] << 8) | buffer[index + 3];
            if (length <= 0 || length > MaximumLength)
                throw new WireException("invalidLength");
            if (buffer.Count - index < length + 4)
                break;

            var kind = (PacketKind)buffer[index + 4];
            if (!Enum.IsDefined(kind))
                throw new WireException("invalidType");
            var bodyLength = length - 1;
            // The limit includes the kind byte, so a Control payload may be at most 16383 bytes; a
            // longer frame is still skipped over below.
            if (length <= LimitFor(kind))
            {
                var payload = new byte[bodyLength];
                buffer.CopyTo(index + 5, payload, 0, bodyLength);
                output.Add(new Packet(kind, payload));
            }

            index += 4 + length;
        }

        if (index > 0)
            buffer.RemoveRange(0, index);
        return output;
    }
}
