using System.Net;
using System.Net.Sockets;

namespace DalreRo;

/// <summary>
/// The host-side pairing endpoint: a single, permanent TCP listener that sits
/// on its own port, separate from the command data plane — so a new device can request
/// pairing without ever authenticating.
///
/// It is started once and bound to every interface.
/// </summary>
public sealed class PairingRequestListener : IDisposable
{
    /// <summary>A request is a couple of small keys; nothing approaches this.</summary>
    public const int MaximumRequestBytes = 16 * 1024;

    /// <summary>
    /// A request that does not complete within this interval is dropped and
    /// frees its slot, so a handful of requests that never complete cannot
    /// fill every handler slot and refuse every later requester.
    /// </summary>
    private readonly TimeSpan _requestTimeout;

    /// <summary>
    /// The credential this listener answers with when no per-device provider
    /// is set. Asked for every pair_request rather than captured once.
    /// </summary>
    private readonly Func<Pairing?> _credentialProvider;

    private readonly TcpListener _listener;

    /// <summary>How many requests may be in flight at once.</summary>
    private readonly SemaphoreSlim _handlerSlots;

    private readonly CancellationTokenSource _cts = new();
    private volatile bool _started;

    /// <summary>Approval status for the pairing a check request asks about.</summary>
    public Func<string, bool>? IsPairingKnown { get; set; }
    private List<PairAdmission.KnownClient> _known = [];
    private readonly List<PairAdmission.BlockedClient> _blocked = [];
    private readonly object _listsLock = new();

    /// <summary>
    /// Choose the credential returned to this device; when unset, the shared
    /// credential provider is used.
    /// </summary>
    public Func<string, Pairing?>? CredentialForClient { get; set; }

    public void UpdateKnown(IEnumerable<PairAdmission.KnownClient> known)
    {
        // The list is replaced by a copy, so later changes to the caller's sequence do not reach
        // admission decisions.
        lock (_listsLock) _known = [.. known];
    }

    public void Block(string clientID, string publicKeyFingerprint)
    {
        lock (_listsLock)
        {
            // A duplicate by ID or by fingerprint is not added again; a null fingerprint matches
            // only by ID.
            if (!_blocked.Any(value => value.ClientID.Equals(clientID, StringComparison.OrdinalIgnoreCase)
                || (publicKeyFingerprint != null && value.PublicKeyFingerprint == publicKeyFingerprint)))
                _blocked.Add(new PairAdmission.BlockedClient(clientID, publicKeyFingerprint));
        }
    }

    /// <summary>Refuse while another command connection is using the one host command connection.</summary>
    public Func<bool>? IsBusy { get; set; }

    public void Unblock(string clientID)
    {
        // Removes by ID only, so every entry with that ID goes, whatever fingerprint it was
        // blocked under.
        lock (_listsLock) _blocked.RemoveAll(value => value.ClientID.Equals(clientID, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<PairAdmission.BlockedClient> Blocked
    {
        // Returns a snapshot taken under the lock, so callers can enumerate it while requests are
        // being decided.
        get { lock (_listsLock) return [.. _blocked]; }
    }

    /// <summary>
    /// Sent as the answer's host name, so a device showing several known
    /// hosts can label them.
    /// </summary>
    public string? HostName { get; set; }

    /// <summary>
    /// Asked when a pair_request from an unknown device arrives. No
    /// callback, or one that says no, and the request is refused.
    /// </summary>
    public Func<string, string, string, Task<bool>>? OnRequest { get; set; }

    public Action<string>? OnRequestTimedOut { get; set; }

    /// <summary>
    /// Fires the moment the listener is actually serving, with the port it
    /// bound.
    /// </summary>
    public Action<ushort>? OnPort { get; set; }

    /// <summary>Port this listener answers on.</summary>
    public ushort Port { get; private set; }

    public PairingRequestListener(Func<Pairing?> credentialProvider, ushort preferredPort = 0,
        int maximumConcurrentHandlers = 4, TimeSpan? requestTimeout = null)
    {
        _credentialProvider = credentialProvider;
        // Port 0 lets the system choose a port; the bound port is read back after Start.
        _listener = new TcpListener(IPAddress.Any, preferredPort);
        _handlerSlots = new SemaphoreSlim(maximumConcurrentHandlers, maximumConcurrentHandlers);
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(20);
    }

    public void Start()
    {
        // A second Start is ignored, but the check and set are not atomic, so two concurrent first
        // calls can both pass it.
        if (_started) return;
        _started = true;
        _listener.Start();
        if (_listener.LocalEndpoint is IPEndPoint endPoint) Port = (ushort)endPoint.Port;
        // Fires only after the listener is bound, so the reported port is the real one even when
        // port 0 was asked for.
        if (Port != 0) OnPort?.Invoke(Port);
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                client.NoDelay = true;
                // A connection beyond the handler cap is closed at once rather than queued,
                // keeping the accept loop free.
                if (!_handlerSlots.Wait(0)) { client.Dispose(); continue; } // at the cap: refuse, cheaply
                _ = HandleAcceptedAsync(client);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; } // a connection that died while waiting in the backlog
            catch (Exception exception)
            {
                DiagnosticLog.Write("PairingRequestListener accept loop: " + exception.Message);
            }
        }
    }

    private async Task HandleAcceptedAsync(TcpClient client)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The deadline covers the whole exchange, including the wait for the user's answer to
            // a prompt.
            deadline.CancelAfter(_requestTimeout);
            await HandleAsync(client, deadline.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            DiagnosticLog.Write("PairingRequestListener handler: " + exception.Message);
        }
        finally
        {
            client.Dispose();
            // Every slot taken in the accept loop is given back here, whether the handler
            // finishes, times out or throws.
            _handlerSlots.Release();
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var request = await ReadRequestAsync(client, cancellationToken);
        if (request is null) return;

        if (request.ClientID is not { } clientID || request.ClientPublicKey is not { } clientPublicKey) return;
        PairAdmission.Decision decision;
        // The decision is taken under the lock so a concurrent UpdateKnown or Block cannot change
        // the lists mid-check.
        lock (_listsLock) decision = PairAdmission.Decide(_blocked, _known, clientID, clientPublicKey);
        // Refused and malformed requests get no answer at all, so the sender learns nothing about
        // why.
        if (decision is PairAdmission.Decision.RefusedSilently or PairAdmission.Decision.RefuseMalformed)
        {
            DiagnosticLog.Write($"PAIR_REQUEST stage=decision result={decision}");
            return;
        }
        // A check request only reports status and never prompts or returns a credential, but it
        // still has to pass the block and format checks first.
        if (request.PairingCheckID is { } pairingCheckID)
        {
            var status = IsPairingKnown?.Invoke(pairingCheckID) == true
                ? "known" : "approvalRequired";
            DiagnosticLog.Write("PAIR_CHECK result=" + status);
            await WriteAnswerAsync(client,
                new Control { Action = ControlAction.PairResult, PairingStatus = status },
                cancellationToken);
            return;
        }
        // Checked before prompting so the user is not asked about a pairing that could not be
        // served.
        if (IsBusy?.Invoke() == true)
        {
            await WriteAnswerAsync(client, new Control
            {
                Action = ControlAction.PairResult, PairingAccepted = false, ErrorCode = "hostBusy"
            }, cancellationToken);
            return;
        }
        // A known device whose per-device credential is gone is asked about again.
        if (decision == PairAdmission.Decision.AdmitSilently
            && CredentialForClient != null && CredentialForClient(clientID) == null)
            decision = PairAdmission.Decision.Prompt;

        DiagnosticLog.Write($"PAIR_REQUEST stage=decision result={decision}");
        if (decision == PairAdmission.Decision.Prompt)
        {
            bool accepted;
            try
            {
                accepted = OnRequest is not null
                    && await OnRequest(clientID, request.Name ?? "Unknown device", clientPublicKey)
                    .WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // No credential goes out after the deadline fires, even if the
                // user still says yes.
                DiagnosticLog.Write("PAIR_REQUEST stage=approval timed_out=true");
                OnRequestTimedOut?.Invoke(clientID);
                // Rethrown so the outer handler drops the connection with no answer written.
                throw;
            }
            DiagnosticLog.Write($"PAIR_REQUEST stage=approval accepted={accepted}");

            if (!accepted)
            {
                await WriteAnswerAsync(client, Rejection(), cancellationToken);
                return;
            }
        }

        await WriteAnswerAsync(client, Sealed(clientID, clientPublicKey), cancellationToken);
    }

    /// <summary>Builds the sealed answer — shared by the silent and the asked-about paths.</summary>
    private Control Sealed(string clientID, string clientPublicKey)
    {
        // Busy is checked again because the host may have become busy while the user was being
        // asked.
        if (IsBusy?.Invoke() == true)
            return new Control { Action = ControlAction.PairResult, PairingAccepted = false, ErrorCode = "hostBusy" };
        var pairing = CredentialForClient is not null ? CredentialForClient(clientID) : _credentialProvider();
        if (pairing is null)
        {
            DiagnosticLog.Write("PairingRequestListener: no credential");
            return Rejection();
        }
        // A fresh copy is built so the shared credential object from the provider is never changed
        // per device.
        pairing = new Pairing
        {
            Id = pairing.Id,
            Secret = pairing.Secret,
            Host = pairing.Host,
            Port = pairing.Port,
            Name = HostName ?? pairing.Name,
            Expires = pairing.Expires,
            HostID = pairing.HostID,
            ClientID = clientID,
            ClientPublicKeyFingerprint = pairing.ClientPublicKeyFingerprint,
        };
        // The fingerprint is taken from the key the device presented, replacing whatever the
        // provider's credential carried.
        pairing.ClientPublicKeyFingerprint = PairingSeal.PublicKeyFingerprint(clientPublicKey);

        string envelope;
        try { envelope = PairingSeal.Seal(pairing, clientPublicKey); }
        catch (Exception exception)
        {
            DiagnosticLog.Write("PairingRequestListener: seal failed — " + exception.Message);
            return Rejection();
        }
        return new Control { Action = ControlAction.PairResult, PairingAccepted = true, Admission = envelope };
    }

    private static Control Rejection()
        => new() { Action = ControlAction.PairResult, PairingAccepted = false };

    /// <summary>Reads the one request frame: its 4-byte length, then exactly that much.</summary>
    private static async Task<Control?> ReadRequestAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var stream = client.GetStream();
        var frame = await ReadFrameAsync(stream, cancellationToken);
        if (frame is null) return null;

        try
        {
            // The parser is given the whole frame including its length prefix; only the first
            // packet is used.
            var packet = new PacketParser().Append(frame).FirstOrDefault();
            if (packet is null || packet.Kind != PacketKind.Control) return null;

            var message = Control.Decode(packet.Payload);
            // The one verb accepted on this listener.
            return message.Action == ControlAction.PairRequest ? message : null;
        }
        catch (WireException) { return null; }
        catch (Exception) { return null; }
    }

    private static async Task WriteAnswerAsync(TcpClient client, Control answer, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = answer.Encode().Encoded();
            var stream = client.GetStream();
            await stream.WriteAsync(bytes, cancellationToken);
            await stream.FlushAsync(cancellationToken);
            DiagnosticLog.Write($"PAIR_REQUEST stage=answer_flushed accepted={answer.PairingAccepted}");
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("PairingRequestListener write: " + exception.Message);
        }
    }

    /// <summary>
    /// Reads exactly one length-prefixed frame, or null if it is empty, over
    /// size, or cut off. The cap is applied before the frame is allocated so a
    /// client cannot make the host hold 4 GB by lying about its own length.
    /// </summary>
    private static async Task<byte[]?> ReadFrameAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        var read = 0;
        while (read < 4)
        {
            var got = await stream.ReadAsync(prefix.AsMemory(read, 4 - read), cancellationToken);
            if (got <= 0) return null;
            read += got;
        }
        // Big-endian length; for example the bytes 00 00 01 00 give 256 body bytes.
        var size = ((uint)prefix[0] << 24) | ((uint)prefix[1] << 16) | ((uint)prefix[2] << 8) | prefix[3];
        // Rejected before allocating, so the largest buffer is 4 + 16384 bytes.
        if (size == 0 || size > MaximumRequestBytes) return null;

        // The prefix is kept at the front of the frame because the packet parser expects the full
        // frame.
        var frame = new byte[4 + (int)size];
        Buffer.BlockCopy(prefix, 0, frame, 0, 4);
        var body = 0;
        while (body < size)
        {
            var got = await stream.ReadAsync(frame.AsMemory(4 + body, (int)size - body), cancellationToken);
            if (got <= 0) return null;
            body += got;
        }
        return frame;
    }

    public void Dispose()
    {
        // Cancelling ends the accept loop and every pending handler, since each deadline is linked
        // to this source.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        try { _listener.Stop(); } catch (SocketException) { }
        _cts.Dispose();
    }
}
