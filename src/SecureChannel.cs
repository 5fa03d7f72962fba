/*
 * Accepts TCP connections, runs a PSK TLS handshake against the current pairings and lets at most
 * one authenticated connection at a time through ActiveSessionGate. Each connection is served on
 * its own task, and Serve's finally block always ends the session, releases the gate and closes
 * the socket. Admit decides from the Hello and the pairing state whether the receiver stays. It
 * answers Accepted with settings clamped to the receiver's capabilities, starts the companion or
 * video, then blocks in Receive until the connection ends. Capture, audio, the bitrate controller
 * and the virtual display outlive sessions and are guarded by mediaLock, with current naming the
 * only session allowed to change them. Capture reports back through the internal Record and Report
 * methods and SendPacket, and each Session's writer thread drains its queue.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace DalreRo;

/// <summary>
/// The encrypted session listener. One receiver at a time authenticates with a pairing's PSK,
/// says Hello, is admitted (approved, trusted or refused) and then drives either the display (video,
/// sound, input, clipboard) or the companion panel. One writer thread drains the outbound queue:
/// control first, then audio, then video.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    /// <summary>Listening this long without any connection reaching TLS suggests a firewall.</summary>
    private const long FirewallHintAfterMs = 30_000;
    /// <summary>
    /// The wait handed to gate.TryAcquire before a second authenticated connection is refused with
    /// hostBusy.
    /// </summary>
    private static readonly TimeSpan BusyGrace = TimeSpan.FromSeconds(2);
    private readonly HostModel model;
    private TcpListener listener;
    private readonly ActiveSessionGate gate = new();
    private readonly CancellationTokenSource shutdown = new();
    private readonly object mediaLock = new();
    private readonly long listeningSince = Environment.TickCount64;
    /// <summary>
    /// UpdateCredentials replaces the whole array, and each handshake in Serve reads it once.
    /// </summary>
    private volatile Pairing[] credentials;
    /// <summary>
    /// Set at the end of Admit and cleared in EndSession under mediaLock. Media methods compare
    /// against it with ReferenceEquals, so a session that has ended cannot start capture or audio
    /// again.
    /// </summary>
    private volatile Session? current;
    /// <summary>
    /// Set by the first connection that reaches Serve, even before TLS completes; from then on
    /// WaitingWithoutEverConnecting stays false.
    /// </summary>
    private volatile bool everConnected;
    private Timer? firewallHint;
    private VideoCapture? capture;
    private AdaptiveBitrate? bitrate;
    private VirtualDisplay? display;
    /// <summary>The pairing the virtual display was set up for; it may come back to a retained display.</summary>
    private string? displayOwner;
    /// <summary>
    /// True only while a display is kept after a receiver dropped mid-stream;
    /// ReleaseRetainedDisplay acts only when it is set.
    /// </summary>
    private bool retained;
    private AudioCapture? audio;
    /// <summary>
    /// Diagnostic counters updated from capture callbacks with Interlocked; they are reset when a
    /// session starts streaming.
    /// </summary>
    private long capturedFrames, replacedFrames, encodedFrames, encodedBytes;

    public SecureChannel(HostModel model, Pairing[] credentials, ushort port)
    {
        this.model = model;
        this.credentials = credentials;
        // Dual-mode on every interface, so a USB relay on ::1 or 127.0.0.1 and Wi-Fi peers both reach it.
        listener = TcpListener.Create(port);
    }

    public ushort Port { get; private set; }
    /// <summary>
    /// True only for a display session, never a panel, whose Hello announced clipboard version 1.
    /// </summary>
    public bool ClipboardReady => current is { Panel: false, Hello.ClipboardVersion: 1 };
    public string? StreamDimensions { get; private set; }
    public bool ReceiverConstrained { get; private set; }
    /// <summary>
    /// Example: with no connection after 30 000 ms this turns true. The one-shot timer from
    /// StartAccepting refreshes diagnostics at that moment so the hint appears.
    /// </summary>
    public bool WaitingWithoutEverConnecting =>
        !everConnected && Environment.TickCount64 - listeningSince >= FirewallHintAfterMs;
    public bool UsesLoopback => current?.Loopback == true;
    public bool IsStreaming => current?.Streaming == true;

    public void StartAccepting()
    {
        // The filter retries only when a specific port was requested; if binding to port 0 itself
        // fails, the exception leaves StartAccepting.
        try { listener.Start(); }
        catch (SocketException) when (((IPEndPoint)listener.LocalEndpoint).Port != 0)
        {
            // A saved port that is taken gives way to one the system chooses; HostModel then rewrites the pairings.
            listener = TcpListener.Create(0);
            listener.Start();
        }
        // Read after Start so it holds the port the system chose when 0 was used.
        Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        // Fires once, because the period is Infinite, so the UI re-evaluates
        // WaitingWithoutEverConnecting exactly when it can first become true.
        firewallHint = new Timer(_ => model.RefreshDiagnostics(), null, FirewallHintAfterMs, Timeout.Infinite);
        // The accept loop runs on the thread pool; StartAccepting returns as soon as the listener
        // is up.
        _ = Task.Run(AcceptLoop);
    }

    /// <summary>New handshakes use the new set; a running session keeps its key.</summary>
    public void UpdateCredentials(Pairing[] credentials) => this.credentials = credentials;

    private async Task AcceptLoop()
    {
        while (!shutdown.IsCancellationRequested)
        {
            // A single failed accept (SocketException) is ignored and the loop goes on; only
            // cancellation or a disposed listener ends it.
            try
            {
                var client = await listener.AcceptTcpClientAsync(shutdown.Token);
                // Disables Nagle's algorithm so small control messages are sent without waiting to
                // be coalesced.
                client.NoDelay = true;
                // Each connection is served on its own task, so a slow handshake does not hold up
                // further accepts; the gate decides which one becomes active.
                _ = Task.Run(() => Serve(client));
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { }
        }
    }

    private async Task Serve(TcpClient client)
    {
        Session? session = null;
        var owned = false;
        try
        {
            if (!everConnected)
            {
                everConnected = true;
                model.RefreshDiagnostics();
            }
            // Bounds each read during the TLS handshake and the Hello to 10 seconds. A peer that
            // stalls there gets an IOException, which the catch below logs.
            client.ReceiveTimeout = 10_000;
            var protocol = new TlsServerProtocol(client.GetStream());
            // The PSK server takes the credentials array as it is now; a later UpdateCredentials
            // does not affect this handshake, and a failed Accept throws before the gate is
            // touched.
            var server = new PskTlsServer(new BcTlsCrypto(new SecureRandom()), credentials);
            protocol.Accept(server);
            var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
            session = new Session(client, protocol, server.SelectedIdentity ?? "",
                IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote));
            // The gate is tried only after TLS succeeds, so a connection without a valid key never
            // waits for the active session. A refused connection still gets an encrypted hostBusy,
            // and owned stays false so finally does not release the gate.
            if (!(owned = gate.TryAcquire(BusyGrace)))
            {
                model.LogLocalizedStatus("StatusHostBusy");
                await session.EndAsync("hostBusy");
                return;
            }
            var hello = session.ReadControl();
            // A first control message that is not Hello, or a closed stream (null), ends the
            // connection here; finally still releases the gate.
            if (hello is not { Action: ControlAction.Hello }) return;
            // The handshake and Hello are bounded; afterwards the receiver may stay quiet, and one
            // that vanished without closing is noticed by keep-alive within about half a minute.
            client.ReceiveTimeout = 0;
            // Probes start after 10 idle seconds and repeat every 3 seconds; after 5 unanswered
            // probes the read fails, about 10 + 5 × 3 = 25 seconds.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 3);
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
            // Stored before Admit because Admit, EffectiveSettings and UpdateAudio all read the
            // Hello from the session.
            session.Hello = hello;
            await Admit(session);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("Session ended: " + exception.Message);
        }
        finally
        {
            // EndSession runs only for the connection that held the gate, and its own check
            // against current skips sessions refused in Admit before they became current. Its
            // errors are logged so the gate is still released.
            try { if (owned && session is not null) EndSession(session); }
            catch (Exception exception) { DiagnosticLog.Write("Session end failed: " + exception.Message); }
            // The gate is released after EndSession, so the next receiver cannot become current
            // while this one's media is still being torn down.
            if (owned) gate.Release();
            session?.Close();
            client.Dispose();
        }
    }

    private async Task Admit(Session session)
    {
        var hello = session.Hello!;
        var name = hello.Name ?? "Unknown device";
        // While the companion is off a panel gets the end that switching it off gives.
        if (hello.SessionMode == "panel" && !model.Companion.Enabled)
        {
            await session.EndAsync("endedByHost");
            return;
        }
        Pairing? approved = null;
        var invitation = model.Credential;
        // Pairing mode admits only the pending invitation, matched to the PSK identity
        // case-insensitively and not expired. The user is asked first, and the Pairing that
        // ApproveCurrentCredential returns goes back to the receiver in Accepted.
        if (model.IsPairingMode && invitation is not null &&
            invitation.Id.Equals(session.Identity, StringComparison.OrdinalIgnoreCase) &&
            !PairingCredentialPolicy.InvitationExpired(invitation, DateTime.UtcNow))
        {
            if (!await model.RequestPeerApproval(name))
            {
                model.LogLocalizedStatus("StatusPeerDenied", name);
                await session.EndAsync("denied");
                return;
            }
            approved = model.ApproveCurrentCredential(session.Identity, name);
        }
        else if (model.IsTrustedCredential(session.Identity)) model.SetActiveCredential(session.Identity);
        else
        {
            await session.EndAsync("unknownPairing");
            return;
        }

        // Without announced capabilities the receiver is the basic one: no touch and no sound.
        session.Capabilities = hello.CapabilitiesVersion == 1 && hello.ReceiverCapabilities is { } capabilities
            ? capabilities : ReceiverCapabilities.Basic;
        session.Panel = hello.SessionMode == "panel";
        // Touch needs both the capability and the Hello flag; Accepted also requires the host's
        // touch setting before offering it.
        var touch = session.Capabilities.Touch && hello.SupportsTouch == true;
        model.SetReceiverTouchCapability(touch);
        session.Settings = EffectiveSettings(session);
        // Accepted is queued before current is set and media starts, and the writer always sends
        // control before video, so the receiver has the settings before the first frame.
        session.Enqueue(new Control
        {
            Action = ControlAction.Accepted, Name = Environment.MachineName, Settings = session.Settings,
            TouchAvailable = touch && model.TouchEnabled, ClipboardAllowed = model.ClipboardEnabled, AudioVersion = 1,
            CompanionVersion = 1, InputSession = session.InputSession, Credential = approved
        });
        current = session;
        model.ConnectedDeviceName = name;
        model.LogLocalizedStatus("StatusConnected", name);
        model.UpdateClipboardStatus();
        // The per-second Tick lives as long as Admit; the using disposes it when Receive returns.
        using var refresh = new Timer(_ => Tick(session), null, 1000, 1000);
        if (session.Panel)
        {
            // The companion sends through this session's control queue until EndSession clears
            // Send.
            model.Companion.Send = session.Enqueue;
            model.Companion.Begin();
        }
        else StartVideo(session);
        // Blocks this task until the receiver ends or the connection closes; Serve's finally then
        // ends the session.
        Receive(session);
    }

    /// <summary>Reads until the receiver ends the session or the connection closes.</summary>
    private void Receive(Session session)
    {
        // ReadControl returns null when the stream closes, which leaves the loop without setting
        // EndedByPeer, so EndSession may retain the display for a dropped receiver.
        while (session.ReadControl() is { } control)
        {
            // Actions without a case, or whose when condition fails, are ignored without reply.
            switch (control.Action)
            {
                case ControlAction.Ended:
                case ControlAction.Error:
                    // Marks a deliberate end by the receiver, so EndSession releases the display
                    // instead of retaining it.
                    session.EndedByPeer = true;
                    DiagnosticLog.Write($"Receiver ended: {control.EndedReason ?? control.ErrorCode}");
                    return;
                // Input counts only when it carries this session's InputSession id and touch is
                // effectively enabled; it is applied with the bounds of the streamed display.
                case ControlAction.Input when control.InputSession == session.InputSession && model.EffectiveTouchEnabled:
                    InputInjector.Apply(control.Input!, session.Bounds);
                    break;
                case ControlAction.Keyboard when model.EffectiveTouchEnabled:
                    if (control.DeleteBackward == true) InputInjector.DeleteBackward();
                    else InputInjector.Type(control.TextInput!);
                    break;
                case ControlAction.Clipboard when model.ClipboardEnabled && control.ClipboardString is { } text:
                    model.Clipboard?.Receive(text);
                    model.SetClipboardResult("ClipboardReceived");
                    break;
                case ControlAction.CompanionAction when session.Panel:
                    model.Companion.Execute(control.CompanionRequest!);
                    break;
                case ControlAction.Feedback when control.ReceiverVideoFeedback is { } feedback:
                    bitrate?.Feedback(feedback);
                    break;
                case ControlAction.Keyframe:
                    capture?.RequestKeyframe();
                    break;
                // AudioReady must echo the AudioSession id the host sent, so a late reply to an
                // audio start that was since stopped does nothing.
                case ControlAction.AudioReady when control.AudioSession == session.AudioSession:
                    StartAudioCapture(session);
                    break;
            }
        }
    }

    private void EndSession(Session session)
    {
        // Only the current session tears down shared media; a session refused before becoming
        // current reaches this and returns at once.
        if (!ReferenceEquals(current, session)) return;
        lock (mediaLock)
        {
            // Audio stops without AudioStop because the connection is going away.
            StopAudio(session, notify: false);
            bitrate?.Retire();
            capture?.Stop();
            // A receiver that dropped while streaming may come back to the same display.
            if (session.Streaming && !session.EndedByPeer && !session.EndedByHost && display is not null)
            {
                retained = true;
                model.DisplayRetained = true;
            }
            else if (displayOwner == session.Identity) ReleaseDisplay();
            session.Streaming = false;
            current = null;
        }
        if (session.Panel)
        {
            model.Companion.End();
            model.Companion.Send = null;
        }
        // Lets go of any keys or touches still held by this receiver.
        InputInjector.ReleaseAll();
        StreamDimensions = null;
        ReceiverConstrained = false;
        model.Streaming = false;
        model.ConnectedDeviceName = null;
        // A session that ends because the channel is disposed leaves StopSharing's status in place.
        if (!shutdown.IsCancellationRequested) model.LogLocalizedStatus("StatusDisconnected");
        model.UpdateClipboardStatus();
        model.RefreshDiagnostics();
    }

    /// <summary>HostModel's quality, rate and resolution within the receiver's aspect, size and capabilities.</summary>
    private StreamSettings EffectiveSettings(Session session)
    {
        var requested = new StreamSettings
        {
            Quality = model.Quality, Fps = model.Fps, Resolution = model.Resolution,
            Aspect = model.Resolution == StreamResolution.UltraHD ? 16.0 / 9.0 : session.Hello?.Settings?.Aspect ?? 59.0 / 41.0,
            MaxWidth = session.Hello?.Settings?.MaxWidth, MaxHeight = session.Hello?.Settings?.MaxHeight
        };
        // When even the constrained settings are not valid, the request is returned unchanged.
        if (!Constrained(requested, session.Capabilities, out var lowered, out var constrained)) return requested;
        // Shown to the user and reset to false in EndSession.
        ReceiverConstrained = lowered;
        return constrained;
    }

    /// <summary>
    /// The receiver's constraint of a request; lowered says whether it cut size, rate or quality.
    /// False when even the constrained settings are not valid.
    /// </summary>
    internal static bool Constrained(StreamSettings requested, ReceiverCapabilities capabilities,
        out bool lowered, out StreamSettings constrained)
    {
        constrained = capabilities.Constrain(requested);
        // A receiver cap that makes a 16:9-only resolution impossible falls back to the quality preset.
        if (!constrained.IsValid) constrained.Resolution = null;
        // Each of size, rate and quality is compared on its own: a 60 fps request capped to 30 fps
        // counts as lowered even when size and quality are unchanged.
        lowered = constrained.Width < requested.Width || constrained.Height < requested.Height ||
            constrained.Fps < requested.Fps || constrained.Quality < requested.Quality;
        return constrained.IsValid;
    }

    private bool StartVideo(Session session)
    {
        lock (mediaLock)
        {
            // A session that is no longer current, or a panel, never starts capture.
            if (!ReferenceEquals(current, session) || session.Panel) return false;
            // Settings are recomputed on every call, so ApplySettings picks up the host's changed
            // quality, rate or resolution.
            var settings = session.Settings = EffectiveSettings(session);
            // Another receiver's retained display goes; the same receiver's is kept and set to the new mode.
            if (displayOwner != session.Identity) ReleaseDisplay();
            // Acquire is called for the same owner too, so a retained or running display is set to
            // the new size.
            display = VirtualDisplayManager.Acquire(settings.Width, settings.Height);
            displayOwner = session.Identity;
            retained = false;
            model.DisplayRetained = false;
            // The old controller is retired before the new one replaces it, so CanEncodeVideo
            // refuses an encoder still tied to the old one.
            bitrate?.Retire();
            // The diagnostics count the frames of the session that starts streaming.
            if (!session.Streaming) capturedFrames = replacedFrames = encodedFrames = encodedBytes = 0;
            session.Streaming = display is not null;
            if (display is null)
            {
                // No other screen is streamed instead; Start display tries again.
                model.LogLocalizedStatus("StatusVirtualDisplayUnavailable");
                capture?.Stop();
                StreamDimensions = null;
            }
            else
            {
                session.Bounds = display.Bounds;
                // One VideoCapture is created once and reused by every later session; Dispose
                // stops it.
                capture ??= new VideoCapture(this);
                bitrate = new AdaptiveBitrate(settings, capture);
                capture.Start(settings, display.DeviceName);
                StreamDimensions = $"{settings.Width} × {settings.Height} · {settings.Fps} fps";
            }
        }
        // These run outside mediaLock; UpdateAudio and StopAudio take the lock themselves.
        model.Streaming = session.Streaming;
        UpdateAudio(session);
        model.RefreshDiagnostics();
        return session.Streaming;
    }

    /// <summary>Starts the display for a connected receiver that is not streaming; the receiver gets the settings it streams with.</summary>
    public bool StartDisplay()
    {
        // Only a connected session that is not streaming; when StartVideo fails the receiver is
        // sent nothing.
        if (current is not { Streaming: false } session || !StartVideo(session)) return false;
        session.Enqueue(new Control { Action = ControlAction.Settings, Settings = session.Settings });
        return true;
    }

    /// <summary>HostModel's new settings go to the running capture and to the receiver.</summary>
    public void ApplySettings()
    {
        // Only while streaming. StartVideo reacquires the display at the new size and restarts
        // capture with a fresh bitrate controller before the receiver gets the settings.
        if (current is not { Streaming: true } session) return;
        StartVideo(session);
        session.Enqueue(new Control { Action = ControlAction.Settings, Settings = session.Settings });
    }

    public void ReleaseRetainedDisplay()
    {
        lock (mediaLock)
        {
            if (retained) ReleaseDisplay();
        }
    }

    /// <summary>
    /// Every caller holds mediaLock.
    /// </summary>
    private void ReleaseDisplay()
    {
        VirtualDisplayManager.Release();
        display = null;
        displayOwner = null;
        retained = false;
        model.DisplayRetained = false;
    }

    public void SetAudioEnabled(bool enabled)
    {
        if (current is { } session) UpdateAudio(session);
    }

    /// <summary>Sound runs while it is on, the display streams and the receiver allows it.</summary>
    private void UpdateAudio(Session session)
    {
        // Turning sound off or stopping the stream stops capture and tells the receiver with
        // AudioStop.
        if (!model.AudioEnabled || !session.Streaming) { StopAudio(session, notify: true); return; }
        if (session.Hello?.AudioVersion != 1 || !session.Capabilities.Audio)
        {
            model.SetAudioStatus("AudioStatusNotAllowed");
            return;
        }
        if (!DriverInstaller.IsVbCableInstalled)
        {
            model.SetAudioStatus("AudioStatusCableMissing");
            return;
        }
        // AudioSession is claimed under the lock so two callers cannot both send AudioStart; the
        // new id is what AudioReady must echo before capture begins.
        lock (mediaLock)
        {
            if (session.AudioSession is not null) return;
            session.AudioSession = Guid.NewGuid();
        }
        session.Enqueue(new Control { Action = ControlAction.AudioStart, AudioSession = session.AudioSession, AudioVersion = 1 });
        model.SetAudioStatus("AudioStatusWaitingReceiver");
    }

    private void StartAudioCapture(Session session)
    {
        lock (mediaLock)
        {
            // Capture starts at most once, and only for the current session; a repeated AudioReady
            // finds audio already set.
            if (audio is not null || !ReferenceEquals(current, session)) return;
            try
            {
                // Each PCM buffer is queued on this session's audio lane, between control and
                // video in priority.
                audio = new AudioCapture(pcm => { session.EnqueueAudio(new Packet(PacketKind.Audio, pcm)); });
                model.SetAudioStatus("AudioStatusStreaming");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("Audio capture failed: " + exception.Message);
                // Any failure to open capture is reported to the user as the cable missing.
                model.SetAudioStatus("AudioStatusCableMissing");
            }
        }
    }

    private void StopAudio(Session session, bool notify)
    {
        lock (mediaLock)
        {
            audio?.Dispose();
            audio = null;
            // Capture is disposed in any case, but with no audio session started nothing is sent
            // and the status is left as it is, so a repeat call sends no second AudioStop.
            if (session.AudioSession is null) return;
            session.AudioSession = null;
        }
        if (notify) session.Enqueue(new Control { Action = ControlAction.AudioStop });
        model.SetAudioStatus("AudioStatusIdle");
    }

    public void SetTouchEnabled(bool enabled)
    {
        // The up events that would let go are dropped from now on.
        if (!enabled) InputInjector.ReleaseAll();
        // The receiver is told in both directions; Receive separately ignores input while touch is
        // effectively off.
        current?.Enqueue(new Control { Action = ControlAction.Touch, TouchAvailable = enabled });
    }

    public void SendClipboard(string text)
    {
        if (current is not { } session) return;
        Packet packet;
        // Encoding before queuing catches text too large for a message; that WireException becomes
        // ClipboardTooLarge instead of an error.
        try { packet = new Control { Action = ControlAction.Clipboard, ClipboardString = text }.Encode(); }
        catch (WireException)
        {
            model.SetClipboardResult("ClipboardTooLarge");
            return;
        }
        session.EnqueuePacket(packet);
        model.SetClipboardResult("ClipboardSent");
    }

    /// <summary>
    /// Completes true once the writer has written and flushed the message; false with no session, a
    /// full queue or a session closed first.
    /// </summary>
    public Task SendControlFlushedAsync(Control control) =>
        current?.EnqueueFlushed(control.Encode()) ?? Task.FromResult(false);

    /// <summary>
    /// Starts the disconnect without waiting for the Ended message to flush.
    /// </summary>
    public void DisconnectCurrentClient() => _ = DisconnectCurrentClientAsync();

    /// <summary>Sends Ended "endedByHost" and closes; true when the message was written and flushed.</summary>
    public Task<bool> DisconnectCurrentClientAsync() => current?.EndAsync("endedByHost") ?? Task.FromResult(true);

    private void Tick(Session session)
    {
        // When a window of send results is ready, it is kept for the summary and given to the
        // bitrate controller.
        if (session.Diagnostics.TakeWindow(1000) is { } window)
        {
            session.LastWindow = window;
            bitrate?.SendWindow(window);
        }
        model.RefreshDiagnostics();
    }

    public string? BuildDiagnosticsSummary()
    {
        if (current is not { } session) return null;
        // The 64-bit counters are read with Interlocked because capture threads update them
        // concurrently.
        var queue = session.Queue.DiagnosticSnapshot();
        var lines = new List<string>
        {
            $"Frames: {Interlocked.Read(ref capturedFrames)} captured, {Interlocked.Read(ref replacedFrames)} replaced, " +
            $"{Interlocked.Read(ref encodedFrames)} encoded ({Interlocked.Read(ref encodedBytes) / 1024} KiB)",
            $"Queue: {queue.Control} control, {queue.Audio} audio, {queue.Video} video, {queue.Bytes / 1024} KiB, " +
            $"oldest video {queue.VideoAgeMs} ms{(queue.WaitingForKeyframe ? ", waiting for keyframe" : "")}"
        };
        if (session.LastWindow is { } window)
            lines.Add($"Sends: {window.Completed} done, {window.Failed} failed, max {window.MaxMs} ms" +
                (window.Completed > 0 ? $", mean {window.SumMs / window.Completed} ms" : ""));
        if (bitrate is { } controller)
            lines.Add($"Bitrate: target {controller.Target / 1000} kbps, encoder {controller.EncoderBitrate / 1000} kbps");
        return string.Join(Environment.NewLine, lines);
    }

    internal AdaptiveBitrate? CaptureBitrateController() => bitrate;

    internal void ReportEncoderBitrate(AdaptiveBitrate owner, int requested, int actual, long applyDelayMs, double operationMs)
    {
        // The controller that started the encoder records the reported rate even if another
        // controller has replaced it since.
        owner.EncoderReported(actual);
        DiagnosticLog.Write($"Encoder bitrate requested={requested} actual={actual} delay={applyDelayMs}ms took={operationMs:F1}ms");
    }

    internal void ReportLocalizedVideoStatus(string key, params object[] arguments) => model.LogLocalizedStatus(key, arguments);

    internal void ReportVideoError(Exception error)
    {
        DiagnosticLog.Write(error.ToString());
        model.LogLocalizedStatus("StatusVideoFailed");
    }

    internal void RecordCapturedFrame(bool replacedPending)
    {
        Interlocked.Increment(ref capturedFrames);
        if (replacedPending) Interlocked.Increment(ref replacedFrames);
    }

    /// <summary>Only this start's controller may encode, and not while the writer is stalled.</summary>
    internal bool CanEncodeVideo(AdaptiveBitrate? owner) =>
        owner is { IsCurrent: true } && ReferenceEquals(owner, bitrate) && current is { } session && !session.Diagnostics.WriterStalled;

    /// <summary>The bitrate a new encoder starts at; it counts as the owner's encoder bitrate.</summary>
    internal int EncoderStartBitrateFor(AdaptiveBitrate? owner, int fallback)
    {
        // A retired or foreign controller gets the caller's fallback and changes no state.
        if (owner is null || !ReferenceEquals(owner, bitrate)) return fallback;
        var start = owner.Target;
        // The target counts as the encoder's rate until the encoder reports its own.
        owner.EncoderReported(start);
        return start;
    }

    internal void RecordEncodedFrame(int bytes)
    {
        Interlocked.Increment(ref encodedFrames);
        Interlocked.Add(ref encodedBytes, bytes);
    }

    /// <summary>
    /// Video into the queue: TimedVideo for receivers that announced it, plain Video otherwise. A
    /// discard lowers the bitrate and asks for a recovery keyframe.
    /// </summary>
    internal void SendPacket(Packet packet)
    {
        // Video is dropped when no streaming session exists.
        if (current is not { Streaming: true } session) return;
        if (packet.Kind == PacketKind.TimedVideo && session.Hello?.TimedVideoVersion != 1)
            packet = new Packet(PacketKind.Video, packet.Payload[8..]);
        // A true result means the queue discarded video. The controller then backs off, and a
        // keyframe is requested only when RequestRecoveryKeyframe reports that one is needed.
        if (session.Queue.EnqueueVideo(packet, out _))
        {
            bitrate?.Congested(session.Diagnostics.WriterStalled);
            if (session.Queue.RequestRecoveryKeyframe()) capture?.RequestKeyframe();
        }
        // Wakes the writer even when nothing was discarded, so the new frame goes out without the
        // 50 ms wait.
        session.Wake();
    }

    public void Dispose()
    {
        // Cancelled first, so AcceptLoop exits and the ending session leaves StopSharing's status
        // in place.
        shutdown.Cancel();
        listener.Stop();
        firewallHint?.Dispose();
        // Waits at most one second for Ended to flush before capture is disposed.
        if (current is { } session) session.EndAsync("endedByHost").Wait(TimeSpan.FromSeconds(1));
        lock (mediaLock)
        {
            audio?.Dispose();
            audio = null;
            capture?.Dispose();
            capture = null;
        }
    }

    /// <summary>One authenticated connection, its framing and its writer thread.</summary>
    private sealed class Session
    {
        private readonly TcpClient client;
        private readonly TlsServerProtocol protocol;
        private readonly PacketParser parser = new();
        /// <summary>
        /// Packets parsed beyond the one being returned wait here, because one read may contain
        /// several packets or only part of one.
        /// </summary>
        private readonly Queue<Packet> received = new();
        private readonly AutoResetEvent signal = new(false);
        /// <summary>
        /// Waiters from EnqueueFlushed, completed by the writer with the write's outcome or by
        /// Close with false.
        /// </summary>
        private readonly Dictionary<Packet, TaskCompletionSource<bool>> flushes = new();
        private readonly Thread writer;
        private volatile bool closed;

        public Session(TcpClient client, TlsServerProtocol protocol, string identity, bool loopback)
        {
            this.client = client;
            this.protocol = protocol;
            Identity = identity;
            Loopback = loopback;
            // The writer starts at construction, before Hello, so a hostBusy or denial can be
            // sent; as a background thread it does not keep the process alive.
            writer = new Thread(Write) { IsBackground = true, Name = "Pelbevan session writer" };
            writer.Start();
        }

        public string Identity { get; }
        public bool Loopback { get; }
        public OutboundPacketQueue Queue { get; } = new();
        public MediaSendDiagnostics Diagnostics { get; } = new();
        public MediaSendDiagnostics.Window? LastWindow { get; set; }
        public Control? Hello { get; set; }
        public ReceiverCapabilities Capabilities { get; set; } = ReceiverCapabilities.Basic;
        public StreamSettings? Settings { get; set; }
        public bool Panel { get; set; }
        public Guid InputSession { get; } = Guid.NewGuid();
        public Guid? AudioSession { get; set; }
        public System.Drawing.Rectangle Bounds { get; set; }
        public volatile bool Streaming;
        public volatile bool EndedByPeer;
        public volatile bool EndedByHost;

        /// <summary>The next control message, or null when the connection closed.</summary>
        public Control? ReadControl()
        {
            // Reads up to 16 KiB at a time and parses until a control packet decodes.
            var buffer = new byte[16384];
            while (true)
            {
                while (received.Count > 0)
                {
                    var packet = received.Dequeue();
                    // Packets of any other kind from the receiver are skipped.
                    if (packet.Kind != PacketKind.Control) continue;
                    try { return Control.Decode(packet.Payload); }
                    catch (Exception exception) when (exception is WireException or System.Text.Json.JsonException)
                    {
                        // A malformed message is dropped; the session goes on.
                        DiagnosticLog.Write("Control dropped: " + exception.Message);
                    }
                }
                var count = protocol.Stream.Read(buffer, 0, buffer.Length);
                // A zero read means the peer closed the stream; a reset connection throws instead,
                // and the exception reaches Serve's catch.
                if (count <= 0) return null;
                foreach (var packet in parser.Append(buffer[..count])) received.Enqueue(packet);
            }
        }

        public void Enqueue(Control control) => EnqueuePacket(control.Encode());

        public void EnqueuePacket(Packet packet)
        {
            // A full control queue drops the message and only logs it, and the writer is woken in
            // either case.
            if (!Queue.EnqueueControl(packet)) DiagnosticLog.Write("Control queue full; message dropped");
            signal.Set();
        }

        public void EnqueueAudio(Packet packet)
        {
            Queue.EnqueueAudio(packet);
            signal.Set();
        }

        public Task<bool> EnqueueFlushed(Packet packet)
        {
            var flushed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (flushes)
            {
                // Registration uses the lock Close takes, so a waiter is either completed by Close
                // or never registered once closed.
                if (closed) return Task.FromResult(false);
                flushes[packet] = flushed;
            }
            // The waiter is removed again when the queue refuses the packet, so it is not left
            // pending.
            if (!Queue.EnqueueControl(packet)) { lock (flushes) flushes.Remove(packet); return Task.FromResult(false); }
            signal.Set();
            return flushed.Task;
        }

        public void Wake() => signal.Set();

        /// <summary>Sends Ended with the reason, waits for it to be flushed, then closes.</summary>
        public Task<bool> EndAsync(string reason)
        {
            // Set before anything is sent, so EndSession never retains the display after a session
            // the host ended.
            EndedByHost = true;
            // Waits at most 2 seconds and then closes in every case. The result is true only when
            // the writer confirmed the write, because a timeout faults the task.
            return EnqueueFlushed(new Control { Action = ControlAction.Ended, EndedReason = reason }.Encode())
                .WaitAsync(TimeSpan.FromSeconds(2)).ContinueWith(task =>
                {
                    Close();
                    return task.IsCompletedSuccessfully && task.Result;
                }, TaskScheduler.Default);
        }

        private void Write()
        {
            while (!closed)
            {
                // Takes one packet per pass, so newly queued control overtakes waiting audio and
                // video.
                if (!(Queue.TryDequeueControl(out var packet) || Queue.TryDequeueAudio(out packet) || Queue.TryDequeueVideo(out packet)))
                {
                    // The 50 ms wait bounds how late the writer notices closed when no signal
                    // arrives.
                    signal.WaitOne(50);
                    continue;
                }
                var bytes = packet.Encoded();
                // These calls bracket each write so Diagnostics can detect a blocked writer, which
                // CanEncodeVideo and SendPacket read as WriterStalled.
                Diagnostics.Begin(packet.Kind, bytes.Length);
                Diagnostics.WriterStarted();
                var written = false;
                try
                {
                    protocol.Stream.Write(bytes, 0, bytes.Length);
                    protocol.Stream.Flush();
                    written = true;
                }
                catch (Exception exception) when (exception is IOException or TlsException or ObjectDisposedException or SocketException)
                {
                    DiagnosticLog.Write("Session write failed: " + exception.Message);
                    // A failed write closes the session; the loop then ends because closed is set.
                    Close();
                }
                finally
                {
                    Diagnostics.Complete(written);
                    Diagnostics.WriterFinished();
                }
                TaskCompletionSource<bool>? flushed;
                // The waiter is completed with the write's outcome, including after a failed
                // write.
                lock (flushes) flushes.Remove(packet, out flushed);
                flushed?.TrySetResult(written);
            }
        }

        public void Close()
        {
            lock (flushes)
            {
                // Close may run from the writer, EndAsync and Serve; only the first call acts.
                if (closed) return;
                closed = true;
                foreach (var flushed in flushes.Values) flushed.TrySetResult(false);
                flushes.Clear();
            }
            // Wakes the writer so it sees closed and exits instead of waiting for the timeout.
            signal.Set();
            // Closing TLS on a broken connection may throw; that is ignored so the socket is still
            // closed.
            try { protocol.Close(); } catch (Exception) { }
            client.Close();
        }
    }
}
