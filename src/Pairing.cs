/*
 * Defines the wire data for a paired remote-display session and the checks applied to it. A
 * `Pairing` credential becomes a shareable link through its `Text` property, and `PairingEndpoint`
 * normalises the host and port that such a credential carries. `Control` is the single JSON
 * control envelope: `Encode` turns it into a `Packet`, and `Decode` rejects any incoming message
 * that fails nested `IsValid` checks or per-action field rules. `ActiveSessionGate` lets only one
 * receiver own the host at a time, and `RemoteInputState` remembers which buttons and pen contacts
 * are still held so they can be released.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalreRo;

/// <summary>
/// Its `Text` link is built by serialising the whole object with `WireJson.Options`, encoding the
/// JSON as UTF-8 and then as standard Base64, so the link can contain `+`, `/` and `=`.
/// </summary>
public class Pairing {
    // Stable identity of the trusted host; `Host` and `Port` are merely the most recent network location.
    public string Id { get; set; } = "";
    public byte[] Secret { get; set; } = Array.Empty<byte>();
    public string Host { get; set; } = "";
    public ushort Port { get; set; }
    public DateTime? Expires { get; set; }
    public string Name { get; set; } = "";
    public string? HostID { get; set; }
    public string? ClientID { get; set; }
    public string? ClientPublicKeyFingerprint { get; set; }

    /// <summary>
    /// Without this attribute, serialising `this` inside `Text` would read `Text` again and recurse
    /// without end.
    /// </summary>
    [JsonIgnore]
    public string Text => "pelbevan://pair/" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, WireJson.Options)));
}

public static class PairingEndpoint {
    /// <summary>
    /// Trims the host first and treats a null host as empty. It rejects an empty host, a host over
    /// 253 characters, and port 0 or 1. For example, " box.local " with port 443 returns
    /// ("box.local", 443).
    /// </summary>
    public static (string Host, ushort Port) Validate(string host, ushort port) {
        host = host?.Trim() ?? "";
        if (host.Length == 0 || host.Length > 253 || port <= 1)
            throw new ArgumentException("A pairing credential requires a reachable host and a bound TLS port.");
        return (host, port);
    }
}

public sealed class ActiveSessionGate {
    /// <summary>
    /// 0 means free and 1 means owned; it is changed only through `Interlocked`, so concurrent
    /// callers agree on a single winner.
    /// </summary>
    private int _owned;
    // One receiver owns the host. Rejecting a second client locally prevents concurrent encoder/input sessions.
    public bool TryAcquire() => Interlocked.CompareExchange(ref _owned, 1, 0) == 0;
    /// <summary>
    /// Polls every 10 ms and blocks the calling thread. A zero or negative `grace` still makes
    /// exactly one attempt before returning false.
    /// </summary>
    public bool TryAcquire(TimeSpan grace) {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (true) {
            if (TryAcquire()) return true;
            if (clock.Elapsed >= grace) return false;
            Thread.Sleep(10);
        }
    }
    public bool IsOwned => Volatile.Read(ref _owned) != 0;
    /// <summary>
    /// Clears ownership without checking who holds it, so only the caller whose acquire succeeded
    /// should call it.
    /// </summary>
    public void Release() => Interlocked.Exchange(ref _owned, 0);
}
/// <summary>
/// `JsonRequired` makes deserialisation throw when `Kind`, the coordinates, the deltas or
/// `ClickCount` are missing. `IsValid` expects X and Y to be normalised to 0..1, and allows
/// non-zero deltas (each at most ±1) only for `Scroll`; e.g. a `MouseMove` with DeltaX 0.1 is
/// rejected. `GesturePhase` and `IsPencil` are not checked.
/// </summary>
public class RemoteInput { [JsonRequired] public RemoteInputKind Kind { get; set; } [JsonRequired] public double X { get; set; } [JsonRequired] public double Y { get; set; } [JsonRequired] public double DeltaX { get; set; } [JsonRequired] public double DeltaY { get; set; } [JsonRequired] public int ClickCount { get; set; } = 1; public int Button { get; set; } public double Magnification { get; set; } public bool IsPencil { get; set; } public double Pressure { get; set; } public GesturePhase? GesturePhase { get; set; } [JsonIgnore] public bool IsValid => double.IsFinite(X) && X is >= 0 and <= 1 && double.IsFinite(Y) && Y is >= 0 and <= 1 && double.IsFinite(DeltaX) && Math.Abs(DeltaX) <= 1 && double.IsFinite(DeltaY) && Math.Abs(DeltaY) <= 1 && (Kind == RemoteInputKind.Scroll || (DeltaX == 0 && DeltaY == 0)) && ClickCount is >= 1 and <= 3 && Button is >= 0 and <= 1 && double.IsFinite(Magnification) && Math.Abs(Magnification) <= 8 && double.IsFinite(Pressure) && Pressure >= 0 && Pressure <= 1; }

/// <summary>
/// Action-specific fields are nullable and left out unless set; `Decode` enforces which of them
/// each action needs or allows.
/// </summary>
public class Control { public const int ProtocolVersion = 1; public const int MaxFailureCodeLength = 64;
[JsonRequired] public int Version { get; set; } = ProtocolVersion;
[JsonRequired] public ControlAction Action { get; set; }
public string? Name { get; set; } public StreamSettings? Settings { get; set; }
public Pairing? Credential { get; set; }
public string? PairingID { get; set; }
public string? ErrorCode { get; set; }
public string? Message { get; set; }
public string? EndedReason { get; set; }
public int? Frames { get; set; }
public ReceiverVideoFeedback? ReceiverVideoFeedback { get; set; }
public bool? SupportsTouch { get; set; }
public bool? TouchAvailable { get; set; }
public Guid? InputSession { get; set; }
public RemoteInput? Input { get; set; }
public int? AudioVersion { get; set; }
public Guid? AudioSession { get; set; }
public int? TimedVideoVersion { get; set; }
public string? ClipboardString { get; set; }
public string? TextInput { get; set; }
public bool? DeleteBackward { get; set; }
public int? ClipboardVersion { get; set; }
public bool? ClipboardAllowed { get; set; }
public ReceiverCapabilities? ReceiverCapabilities { get; set; }
public int? CapabilitiesVersion { get; set; }
public int? CompanionVersion { get; set; }
public string? SessionMode { get; set; } // absent => desktop display for compatibility
public CompanionIcon? CompanionIcon { get; set; }
public CompanionSnapshot? CompanionSnapshot { get; set; }
public CompanionRequest? CompanionRequest { get; set; }
public string? ClientID { get; set; }
public string? ClientPublicKey { get; set; }
public string? PairingCheckID { get; set; }
public string? PairingStatus { get; set; }
public bool? PairingAccepted { get; set; }
public string? Admission { get; set; }
/// <summary>
/// Kept as raw JSON, and `Decode` applies no check to it.
/// </summary>
public JsonElement? Statistics { get; set; }
/// <summary>
/// The frame length counts the type byte, so the payload stays under the parser's 16384-byte
/// control cap and a sender cannot emit a message its peer would drop as too long.
/// </summary>
public Packet Encode() { var b = JsonSerializer.SerializeToUtf8Bytes(this, WireJson.Options); if (b.Length >= PacketParser.MaximumControlLength) throw new WireException("invalidLength"); return new(PacketKind.Control, b); }
/// <summary>
/// Rejects input over the size cap before parsing, then requires version 1. Malformed JSON or a
/// missing required field surfaces as the serializer's own exception, not a `WireException`. After
/// that, each action's fields are checked: for example, `PairingStatus` may appear only on
/// `PairResult`, and `Keyboard` needs exactly one of a non-empty `TextInput` or `DeleteBackward`
/// true. So "a" with no flag passes, "a" with true fails, and neither set fails.
/// </summary>
public static Control Decode(byte[] data) { if (data.Length > PacketParser.MaximumControlLength) throw new WireException("invalidLength"); var c = JsonSerializer.Deserialize<Control>(data, WireJson.Options); if (c is null || c.Version != ProtocolVersion) throw new WireException("incompatibleVersion"); if (c.ReceiverVideoFeedback?.IsValid == false) throw new WireException("invalidPayload"); if (c.Name?.Length > 128 || c.Settings?.IsValid == false || c.Input?.IsValid == false || c.ReceiverCapabilities?.IsValid == false) throw new WireException("invalidPayload"); if (c.CompanionVersion != null && c.CompanionVersion != 1) throw new WireException("invalidPayload"); if (c.SessionMode != null && c.SessionMode is not ("display" or "panel")) throw new WireException("invalidPayload"); if (c.CompanionIcon?.Valid == false || c.CompanionSnapshot?.Valid == false || c.CompanionRequest?.Valid == false || c.Action == ControlAction.Companion && c.CompanionSnapshot == null || c.Action == ControlAction.CompanionAction && c.CompanionRequest == null) throw new WireException("invalidPayload"); if (c.PairingID != null && !Guid.TryParse(c.PairingID, out _)) throw new WireException("invalidPayload"); if (c.PairingCheckID != null && (c.Action != ControlAction.PairRequest || !PairAdmission.IsUuid(c.PairingCheckID))) throw new WireException("invalidPayload"); if (c.PairingStatus != null && (c.Action != ControlAction.PairResult || c.PairingStatus is not ("known" or "approvalRequired"))) throw new WireException("invalidPayload"); if (c.ErrorCode != null && c.ErrorCode.Length > MaxFailureCodeLength) throw new WireException("invalidPayload"); if (c.EndedReason != null && (c.EndedReason.Length > MaxFailureCodeLength || c.Action != ControlAction.Ended)) throw new WireException("invalidPayload"); if (c.Action == ControlAction.Input && (c.Input == null || c.InputSession == null)) throw new WireException("invalidPayload"); if ((c.Action == ControlAction.AudioStart || c.Action == ControlAction.AudioReady) && c.AudioSession == null) throw new WireException("invalidPayload"); if (c.Action == ControlAction.Keyboard && (!string.IsNullOrEmpty(c.TextInput) == (c.DeleteBackward ?? false))) throw new WireException("invalidPayload"); return c; }
}

/// <summary>
/// Tracks contacts by button number and pen state, so duplicate or unmatched events can be detected
/// and held contacts can be released when a session stops.
/// </summary>
public sealed class RemoteInputState {
    private readonly HashSet<int> _mouseButtons = new();
    public bool PenDown { get; private set; }
    // One pointer, accepted from `mouseDown` through a matching `mouseUp`.
    public bool MouseDown(int button) => _mouseButtons.Add(button);
    public bool MouseUp(int button) => _mouseButtons.Remove(button);
    public bool PenBegin() { if (PenDown) return false; PenDown = true; return true; }
    public bool PenEnd() { if (!PenDown) return false; PenDown = false; return true; }
    /// <summary>
    /// Returns the held buttons in set order, which is unspecified, and empties the set, so a
    /// second call returns an empty array.
    /// </summary>
    public int[] ReleaseMouseButtons() { var buttons = new int[_mouseButtons.Count]; _mouseButtons.CopyTo(buttons); _mouseButtons.Clear(); return buttons; }
    /// <summary>
    /// Returns false when no pen is down, so callers can tell whether a pen release was actually
    /// needed.
    /// </summary>
    public bool ReleasePen() => PenEnd();
    public bool HasHeldContacts => _mouseButtons.Count > 0 || PenDown;
}

/// <summary>Control verbs, written camel-case on the wire.</summary>
public enum ControlAction {
    Hello, Accepted, Settings, Feedback, Keyframe, Touch, Clipboard, Input, Keyboard,
    AudioStart, AudioReady, AudioStop, Companion, CompanionAction, PairRequest, PairResult, Ended, Error
}

/// <summary>
/// `Scroll` is the only kind that `IsValid` allows to carry non-zero deltas.
/// </summary>
public enum RemoteInputKind { MouseMove, MouseDown, MouseUp, Scroll, Magnify }

public enum GesturePhase { Began, Changed, Ended }

/// <summary>
/// What the receiver reports about once a second: frame counts are never negative and decode time
/// is finite, 0..1000 ms.
/// </summary>
public sealed class ReceiverVideoFeedback {
    public int ReceivedFrames { get; set; }
    public int DroppedFrames { get; set; }
    public double DecodeMilliseconds { get; set; }
    /// <summary>
    /// `Decode` throws `invalidPayload` when a supplied feedback object reports false here.
    /// </summary>
    [JsonIgnore] public bool IsValid => ReceivedFrames >= 0 && DroppedFrames >= 0 &&
        double.IsFinite(DecodeMilliseconds) && DecodeMilliseconds is >= 0 and <= 1000;
}
