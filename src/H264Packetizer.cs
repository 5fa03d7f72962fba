using System.Buffers.Binary;

namespace DalreRo;

/// <summary>
/// Turns the encoder's Annex-B output into wire packets. SPS and PPS go out as a Configuration
/// packet ([u16 BE width][u16 BE height] then the units) whenever they change; every other unit of
/// one call goes out in one TimedVideo packet ([u64 BE capture time][flag: 1 when it holds an
/// IDR][units]). Each unit is a 4-byte big-endian length followed by the NAL.
/// </summary>
public sealed class H264Packetizer
{
    private const int Sps = 7, Pps = 8, Idr = 5;
    private readonly int width;
    private readonly int height;
    private byte[]? configuration;

    public H264Packetizer(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    public void Send(byte[] annexB, ulong captureTime, Action<Packet> send)
    {
        var parameterSets = new List<ArraySegment<byte>>();
        var slices = new List<ArraySegment<byte>>();
        foreach (var unit in Units(annexB))
            (((unit[0] & 0x1F) is Sps or Pps) ? parameterSets : slices).Add(unit);

        if (parameterSets.Count > 0)
        {
            var header = new byte[4];
            BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)height);
            var payload = Frame(header, parameterSets);
            // An unchanged parameter set is not sent again; the queue repeats the last one before
            // each keyframe.
            if (configuration is null || !configuration.AsSpan().SequenceEqual(payload))
            {
                configuration = payload;
                send(new Packet(PacketKind.Configuration, payload));
            }
        }
        if (slices.Count == 0) return;
        var prefix = new byte[9];
        BinaryPrimitives.WriteUInt64BigEndian(prefix, captureTime);
        prefix[8] = slices.Any(unit => (unit[0] & 0x1F) == Idr) ? (byte)1 : (byte)0;
        send(new Packet(PacketKind.TimedVideo, Frame(prefix, slices)));
    }

    private static byte[] Frame(byte[] prefix, List<ArraySegment<byte>> units)
    {
        var output = new byte[prefix.Length + units.Sum(unit => 4 + unit.Count)];
        prefix.CopyTo(output, 0);
        var offset = prefix.Length;
        foreach (var unit in units)
        {
            BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offset), (uint)unit.Count);
            unit.AsSpan().CopyTo(output.AsSpan(offset + 4));
            offset += 4 + unit.Count;
        }
        return output;
    }

    /// <summary>Splits at 3- and 4-byte start codes; empty units are skipped.</summary>
    internal static IEnumerable<ArraySegment<byte>> Units(byte[] annexB)
    {
        int start = -1, i = 0;
        while (i + 2 < annexB.Length)
        {
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
            {
                if (start >= 0)
                {
                    // A 4-byte start code leaves one zero byte behind the previous unit.
                    var end = i > start && annexB[i - 1] == 0 ? i - 1 : i;
                    if (end > start) yield return new ArraySegment<byte>(annexB, start, end - start);
                }
                i += 3;
                start = i;
                continue;
            }
            i++;
        }
        if (start >= 0 && start < annexB.Length)
            yield return new ArraySegment<byte>(annexB, start, annexB.Length - start);
    }
}
