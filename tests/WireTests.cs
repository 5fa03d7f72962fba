/*
 * Exercises the wire format: the parser's framing of a 4-byte length and a kind byte across split
 * reads, and its rules for skipping and for fatal errors. It also covers the control decoder's
 * version and per-action field checks, range checks on remote input and receiver feedback,
 * held-input bookkeeping, and the JSON options for dates and UUIDs. Invalid returns the
 * WireException message, so the theories compare error codes.
 */
using System.Text;
using Xunit;

namespace DalreRo.Tests;

public class WireTests
{
    static Control Decode(string json) => Control.Decode(Encoding.UTF8.GetBytes(json));
    static string Invalid(string json) => Assert.Throws<WireException>(() => Decode(json)).Message;
    const string Uuid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";

    /// <summary>
    /// Builds a frame by hand: a big-endian 32-bit length that counts the kind byte plus the body,
    /// then the kind, then a zeroed body. Length and body size are set separately, so a frame can
    /// claim a length its body does not match.
    /// </summary>
    static byte[] Frame(int length, byte kind, int body)
    {
        var frame = new byte[4 + 1 + body];
        frame[0] = (byte)(length >> 24); frame[1] = (byte)(length >> 16); frame[2] = (byte)(length >> 8); frame[3] = (byte)length;
        frame[4] = kind;
        return frame;
    }

    [Fact]
    public void FrameSplitAcrossReadsComesOutOnce()
    {
        // The control frame arrives in pieces of 3, 4 and the remaining bytes; the parser buffers
        // the partial input and yields the packet only when the last piece arrives.
        var encoded = new Control { Action = ControlAction.Keyframe }.Encode().Encoded();
        var parser = new PacketParser();
        Assert.Empty(parser.Append(encoded[..3]));
        Assert.Empty(parser.Append(encoded[3..7]));
        var packet = Assert.Single(parser.Append(encoded[7..]));
        Assert.Equal(ControlAction.Keyframe, Control.Decode(packet.Payload).Action);
        // An empty append with nothing buffered yields nothing.
        Assert.Empty(parser.Append([]));
    }

    [Fact]
    public void OverLimitControlFrameIsSkippedAndTheNextStillParses()
    {
        // The claimed length, MaximumControlLength + 1, counts the kind byte plus a body of
        // MaximumControlLength. The parser skips that whole body and resumes at the audio packet.
        var oversized = Frame(PacketParser.MaximumControlLength + 1, (byte)PacketKind.Control, PacketParser.MaximumControlLength);
        var next = new Packet(PacketKind.Audio, [1, 2, 3]).Encoded();
        var packet = Assert.Single(new PacketParser().Append([.. oversized, .. next]));
        Assert.Equal(PacketKind.Audio, packet.Kind);
        Assert.Equal([1, 2, 3], packet.Payload);
    }

    [Fact]
    public void BadLengthsAndUnknownKindsAreFatal()
    {
        // A length of 0 or below is fatal, while a length of 1, the kind byte alone, gets past
        // this check to the kind check.
        Assert.Equal("invalidLength", Assert.Throws<WireException>(() => new PacketParser().Append(Frame(0, 1, 0))).Message);
        Assert.Equal("invalidLength", Assert.Throws<WireException>(() => new PacketParser().Append(Frame(-5, 1, 0))).Message);
        Assert.Equal("invalidType", Assert.Throws<WireException>(() => new PacketParser().Append(Frame(1, 0, 0))).Message);
        Assert.Equal("invalidType", Assert.Throws<WireException>(() => new PacketParser().Append(Frame(1, 6, 0))).Message);
        Assert.Throws<WireException>(() => new Packet(PacketKind.Video, new byte[PacketParser.MaximumLength]).Encoded());
        // Worked: a payload of MaximumLength - 1 encodes to MaximumLength + 4 bytes, 4 for the
        // length field and 1 for the kind. A payload one byte larger makes Encoded throw.
        Assert.Equal(PacketParser.MaximumLength + 4, new Packet(PacketKind.Video, new byte[PacketParser.MaximumLength - 1]).Encoded().Length);
    }

    [Fact]
    public void ControlRefusesAnotherVersionAndOversizedMessages()
    {
        Assert.Equal("incompatibleVersion", Invalid("{\"version\":2,\"action\":\"hello\"}"));
        Assert.Equal(ControlAction.Hello, Decode("{\"version\":1,\"action\":\"hello\"}").Action);
        // The action must be a JSON string, so a number fails in the JSON reader rather than as a
        // WireException.
        Assert.Throws<System.Text.Json.JsonException>(() => Decode("{\"version\":1,\"action\":3}"));
        // Encode checks size as well, and 17000 characters of clipboard text is refused there.
        Assert.Throws<WireException>(() => new Control { Action = ControlAction.Clipboard, ClipboardString = new string('x', 17000) }.Encode());
    }

    /// <summary>
    /// Each field is accepted only with its own action, and some actions require fields. A keyboard
    /// message carries exactly one of textInput or deleteBackward, input needs an inputSession, and
    /// values such as pairingStatus, sessionMode and the settings fps must be known ones.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":1,\"action\":\"keyboard\",\"textInput\":\"a\"}", true)]
    [InlineData("{\"version\":1,\"action\":\"keyboard\",\"deleteBackward\":true}", true)]
    [InlineData("{\"version\":1,\"action\":\"keyboard\",\"textInput\":\"a\",\"deleteBackward\":true}", false)]
    [InlineData("{\"version\":1,\"action\":\"keyboard\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"keyboard\",\"textInput\":\"\",\"deleteBackward\":false}", false)]
    [InlineData("{\"version\":1,\"action\":\"ended\",\"endedReason\":\"denied\"}", true)]
    [InlineData("{\"version\":1,\"action\":\"error\",\"endedReason\":\"denied\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"pairResult\",\"pairingStatus\":\"known\"}", true)]
    [InlineData("{\"version\":1,\"action\":\"pairResult\",\"pairingStatus\":\"maybe\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"hello\",\"pairingStatus\":\"known\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"pairRequest\",\"pairingCheckID\":\"" + Uuid + "\"}", true)]
    [InlineData("{\"version\":1,\"action\":\"pairResult\",\"pairingCheckID\":\"" + Uuid + "\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"companion\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"companionAction\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"input\",\"input\":{\"kind\":\"mouseMove\",\"x\":0.5,\"y\":0.5,\"deltaX\":0,\"deltaY\":0,\"clickCount\":1}}", false)]
    [InlineData("{\"version\":1,\"action\":\"input\",\"inputSession\":\"" + Uuid + "\",\"input\":{\"kind\":\"mouseMove\",\"x\":0.5,\"y\":0.5,\"deltaX\":0,\"deltaY\":0,\"clickCount\":1}}", true)]
    [InlineData("{\"version\":1,\"action\":\"audioReady\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"hello\",\"sessionMode\":\"tv\"}", false)]
    [InlineData("{\"version\":1,\"action\":\"hello\",\"sessionMode\":\"panel\"}", true)]
    [InlineData("{\"version\":1,\"action\":\"settings\",\"settings\":{\"quality\":\"crisp\",\"fps\":30,\"aspect\":1.5}}", true)]
    [InlineData("{\"version\":1,\"action\":\"settings\",\"settings\":{\"quality\":\"crisp\",\"fps\":45,\"aspect\":1.5}}", false)]
    public void ControlAcceptsEachFieldOnlyWithItsAction(string json, bool valid)
    {
        // Valid rows only need to decode without throwing; invalid rows must fail with
        // invalidPayload.
        if (valid) Decode(json);
        else Assert.Equal("invalidPayload", Invalid(json));
    }

    /// <summary>
    /// Y is 0.5 in every row. An x or pressure of 1.0 passes but 1.01 and 1.5 fail, a mouse move
    /// must have zero deltas, scroll deltas stay within -1 to 1, and four clicks, button 2 on a
    /// press, and a magnification of 8.5 are refused.
    /// </summary>
    [Theory]
    [InlineData(RemoteInputKind.MouseMove, 1.0, 0.0, 0.0, 1, 0, 0.0, 1.0, true)]
    [InlineData(RemoteInputKind.MouseMove, 1.01, 0.0, 0.0, 1, 0, 0.0, 0.0, false)]
    [InlineData(RemoteInputKind.MouseMove, 0.5, 0.3, 0.0, 1, 0, 0.0, 0.0, false)]
    [InlineData(RemoteInputKind.Scroll, 0.5, -1.0, 1.0, 1, 0, 0.0, 0.0, true)]
    [InlineData(RemoteInputKind.Scroll, 0.5, -1.5, 0.0, 1, 0, 0.0, 0.0, false)]
    [InlineData(RemoteInputKind.MouseDown, 0.5, 0.0, 0.0, 4, 0, 0.0, 0.0, false)]
    [InlineData(RemoteInputKind.MouseDown, 0.5, 0.0, 0.0, 1, 2, 0.0, 0.0, false)]
    [InlineData(RemoteInputKind.Magnify, 0.5, 0.0, 0.0, 1, 0, 8.5, 0.0, false)]
    [InlineData(RemoteInputKind.MouseMove, 0.5, 0.0, 0.0, 1, 0, 0.0, 1.5, false)]
    public void RemoteInputStaysWithinItsBounds(RemoteInputKind kind, double x, double deltaX, double deltaY, int clicks, int button,
        double magnification, double pressure, bool valid)
    {
        var input = new RemoteInput { Kind = kind, X = x, Y = 0.5, DeltaX = deltaX, DeltaY = deltaY, ClickCount = clicks,
            Button = button, Magnification = magnification, Pressure = pressure };
        Assert.Equal(valid, input.IsValid);
    }

    /// <summary>
    /// Negative counts and a decode time of 1000.5 ms are refused inside a feedback action.
    /// </summary>
    [Theory]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":0,\"decodeMilliseconds\":4.5}", true)]
    [InlineData("{\"receivedFrames\":-1,\"droppedFrames\":0,\"decodeMilliseconds\":4.5}", false)]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":-2,\"decodeMilliseconds\":4.5}", false)]
    [InlineData("{\"receivedFrames\":60,\"droppedFrames\":0,\"decodeMilliseconds\":1000.5}", false)]
    public void FeedbackOutsideItsBoundsIsRefused(string feedback, bool valid)
    {
        var json = "{\"version\":1,\"action\":\"feedback\",\"receiverVideoFeedback\":" + feedback + "}";
        if (valid) Assert.Equal(60, Decode(json).ReceiverVideoFeedback!.ReceivedFrames);
        else Assert.Equal("invalidPayload", Invalid(json));
    }

    [Fact]
    public void HeldInputIsReleasedOnce()
    {
        var state = new RemoteInputState();
        // A press or a pen begin returns true only when it changes the state, so a repeat reports
        // no change.
        Assert.True(state.MouseDown(0));
        Assert.False(state.MouseDown(0));
        Assert.True(state.PenBegin());
        Assert.False(state.PenBegin());
        Assert.True(state.HasHeldContacts);
        // ReleaseMouseButtons lists the buttons still held, here just 0; the pen releases once,
        // and after both no contacts remain.
        Assert.Equal([0], state.ReleaseMouseButtons());
        Assert.True(state.ReleasePen());
        Assert.False(state.ReleasePen());
        Assert.False(state.HasHeldContacts);
    }

    [Fact]
    public void SwiftDatesAreSecondsSince2001()
    {
        // The shared options write a DateTime as seconds from their reference instant, so one day
        // after it is 86400, and that number reads back as the same date.
        var options = WireJson.Options;
        var date = new DateTime(2001, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal("86400", System.Text.Json.JsonSerializer.Serialize(date, options));
        Assert.Equal(date, System.Text.Json.JsonSerializer.Deserialize<DateTime>("86400", options));
        // A date string is refused, and so is 1e300, which no DateTime can hold.
        Assert.Throws<System.Text.Json.JsonException>(() => System.Text.Json.JsonSerializer.Deserialize<DateTime>("\"2001-01-02\"", options));
        Assert.Throws<System.Text.Json.JsonException>(() => System.Text.Json.JsonSerializer.Deserialize<DateTime>("1e300", options));
        // A lowercase UUID is written in uppercase.
        Assert.Equal("\"6F9619FF-8B86-D011-B42D-00C04FC964FF\"", System.Text.Json.JsonSerializer.Serialize(Guid.Parse(Uuid.ToLowerInvariant()), options));
    }
}
