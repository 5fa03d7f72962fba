/*
 * Tests for pairing and the TLS layer. They cover key fingerprints, the admission decision, the
 * pairing listener's whole request flow over a real loopback socket, and fallback when the saved
 * sharing port is taken. They also check which PSK identities the host's TLS server accepts. Ask
 * and Handshake are the shared helpers that drive a live connection and wait at most ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Xunit;

namespace DalreRo.Tests;

public class PairingTests
{
    /// <summary>
    /// A credential as the host holds it, with a HostID and a random secret.
    /// </summary>
    static Pairing Credential() => new()
    {
        Id = Guid.NewGuid().ToString(), Secret = CredentialStore.RandomKey(), Host = "192.0.2.10", Port = 5000,
        Name = "Desk", HostID = Guid.NewGuid().ToString()
    };

    [Fact]
    public void FingerprintRefusesKeysOffTheCurve()
    {
        // Advertised is Base64, and its decoded bytes are edited below to build bad keys.
        var point = Convert.FromBase64String(new PairingSeal.ClientKey().Advertised);
        // A valid key's fingerprint decodes to 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(PairingSeal.PublicKeyFingerprint(Convert.ToBase64String(point))).Length);
        // Flipping the low bit of byte 64 gives a point the fingerprint refuses. Text that is not
        // Base64, and a 33-byte prefix, are both refused with WireException.
        point[64] ^= 1;
        Assert.ThrowsAny<Exception>(() => PairingSeal.PublicKeyFingerprint(Convert.ToBase64String(point)));
        Assert.Throws<WireException>(() => PairingSeal.PublicKeyFingerprint("not base64"));
        Assert.Throws<WireException>(() => PairingSeal.PublicKeyFingerprint(Convert.ToBase64String(point[..33])));
    }

    [Fact]
    public void AdmissionHasFourOutcomes()
    {
        var key = new PairingSeal.ClientKey().Advertised;
        var fingerprint = PairingSeal.PublicKeyFingerprint(key);
        var id = Guid.NewGuid().ToString();
        PairAdmission.KnownClient[] known = [new(id, fingerprint)];
        // The first argument lists blocked clients and the second known ones. A known ID with its
        // own key is admitted silently, and the ID comparison ignores case.
        Assert.Equal(PairAdmission.Decision.AdmitSilently, PairAdmission.Decide([], known, id.ToUpperInvariant(), key));
        // An unknown ID, or a known ID presenting a different key, needs a prompt.
        Assert.Equal(PairAdmission.Decision.Prompt, PairAdmission.Decide([], known, Guid.NewGuid().ToString(), key));
        Assert.Equal(PairAdmission.Decision.Prompt, PairAdmission.Decide([], known, id, new PairingSeal.ClientKey().Advertised));
        // A blocked key stays refused under a new id.
        Assert.Equal(PairAdmission.Decision.RefusedSilently,
            PairAdmission.Decide([new(Guid.NewGuid().ToString(), fingerprint)], known, Guid.NewGuid().ToString(), key));
        // A blocked ID is refused even with another fingerprint and no known clients.
        Assert.Equal(PairAdmission.Decision.RefusedSilently, PairAdmission.Decide([new(id, "other")], [], id, key));
        // A braced GUID, or a key that cannot be parsed, is refused as malformed.
        Assert.Equal(PairAdmission.Decision.RefuseMalformed, PairAdmission.Decide([], [], "{" + id + "}", key));
        Assert.Equal(PairAdmission.Decision.RefuseMalformed, PairAdmission.Decide([], [], id, "garbage"));
    }

    /// <summary>
    /// Sends one encoded Control and feeds the reads into a PacketParser until a whole packet
    /// arrives, then decodes it. Returns null when the host closes without answering, and each read
    /// fails after 10 seconds.
    /// </summary>
    static async Task<Control?> Ask(ushort port, Control request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(request.Encode().Encoded());
        var parser = new PacketParser();
        var buffer = new byte[65536];
        int read;
        while ((read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10))) > 0)
            if (parser.Append(buffer[..read]).FirstOrDefault() is { } packet) return Control.Decode(packet.Payload);
        return null;
    }

    [Fact]
    public async Task PairingRequestsArePromptedCheckedRefusedAndBlocked()
    {
        var credential = Credential();
        var knownPairing = Guid.NewGuid().ToString();
        var busy = false;
        string? forgotten = null;
        var prompted = new List<string>();
        // The delegates are the host's hooks for busy state, known pairing IDs, the credential per
        // client, and the prompt. Here the prompt records each name and declines only Phone.
        using var listener = new PairingRequestListener(() => credential)
        {
            HostName = "Desk PC",
            IsBusy = () => busy,
            IsPairingKnown = id => id == knownPairing,
            CredentialForClient = id => id == forgotten ? null : credential,
            OnRequest = (id, name, key) => { lock (prompted) prompted.Add(name); return Task.FromResult(name != "Phone"); }
        };
        listener.Start();
        var key = new PairingSeal.ClientKey();
        var clientID = Guid.NewGuid().ToString();
        var request = new Control { Action = ControlAction.PairRequest, ClientID = clientID, ClientPublicKey = key.Advertised, Name = "Tablet" };

        // A first request from an unknown client prompts once. It gets an Admission sealed to the
        // client's key, carrying the host's credential, its name and the requesting client's ID.
        var answer = await Ask(listener.Port, request);
        Assert.Equal(["Tablet"], prompted);
        Assert.True(answer!.PairingAccepted);
        var admitted = PairingSeal.Open(answer.Admission!, key);
        Assert.Equal(credential.Id, admitted.Id);
        Assert.Equal(credential.Secret, admitted.Secret);
        Assert.Equal("Desk PC", admitted.Name);
        Assert.Equal(clientID, admitted.ClientID);

        // With PairingCheckID set, the listener only reports a status: known for a pairing it
        // recognises, approvalRequired otherwise.
        request.PairingCheckID = knownPairing;
        Assert.Equal("known", (await Ask(listener.Port, request))!.PairingStatus);
        request.PairingCheckID = Guid.NewGuid().ToString();
        Assert.Equal("approvalRequired", (await Ask(listener.Port, request))!.PairingStatus);
        request.PairingCheckID = null;

        // While IsBusy returns true, the request is refused with hostBusy.
        busy = true;
        var refused = await Ask(listener.Port, request);
        Assert.Equal((false, "hostBusy"), (refused!.PairingAccepted, refused.ErrorCode));
        busy = false;

        // A known device comes in without a prompt, and is asked about again once its credential is gone.
        listener.UpdateKnown([new(clientID, PairingSeal.PublicKeyFingerprint(key.Advertised))]);
        Assert.True((await Ask(listener.Port, request))!.PairingAccepted);
        Assert.Single(prompted);
        // Once CredentialForClient returns null for this client, the known entry no longer spares
        // it the prompt.
        forgotten = clientID;
        await Ask(listener.Port, request);
        Assert.Equal(2, prompted.Count);

        // A declined prompt gets a rejection without a credential.
        var declined = await Ask(listener.Port, new Control { Action = ControlAction.PairRequest, ClientID = Guid.NewGuid().ToString(),
            ClientPublicKey = new PairingSeal.ClientKey().Advertised, Name = "Phone" });
        Assert.Equal((false, null), (declined!.PairingAccepted, declined.Admission));

        // Blocking this key's fingerprint under an unrelated ID also refuses the client under a
        // fresh ID. The host closes without a reply and shows no prompt, so the count stays at 3.
        listener.Block(Guid.NewGuid().ToString(), PairingSeal.PublicKeyFingerprint(key.Advertised));
        request.ClientID = Guid.NewGuid().ToString();
        Assert.Null(await Ask(listener.Port, request));
        Assert.Equal(3, prompted.Count);
    }

    /// <summary>A TLS 1.2 PSK client offering the ECDHE-PSK and plain PSK GCM suites the host accepts.</summary>
    sealed class PskClient(BcTlsCrypto crypto, string identity, byte[] secret)
        : PskTlsClient(crypto, new BasicTlsPskIdentity(identity, secret))
    {
        /// <summary>
        /// Only these two suites are offered, so the handshake needs the host to agree to one of
        /// them.
        /// </summary>
        protected override int[] GetSupportedCipherSuites() => [0xD001, 0x00A8];
    }

    /// <summary>
    /// Runs the host's PskTlsServer over the given credentials on a free loopback port, against a
    /// client offering identity and secret. Returns the identity the server selected, or null when
    /// its handshake failed.
    /// </summary>
    static async Task<string?> Handshake(Pairing[] credentials, string identity, byte[] secret)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var accepted = await listener.AcceptTcpClientAsync();
            var tls = new PskTlsServer(new BcTlsCrypto(new SecureRandom()), credentials);
            try { new TlsServerProtocol(accepted.GetStream()).Accept(tls); return tls.SelectedIdentity; }
            catch (Exception) { return null; }
        });
        // The client is disposed before the server task is awaited, so a server stuck on a failed
        // handshake sees the socket close. The wait is still capped at 10 seconds.
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            try { new TlsClientProtocol(client.GetStream()).Connect(new PskClient(new BcTlsCrypto(new SecureRandom()), identity, secret)); }
            catch (Exception) { }
        }
        var selected = await server.WaitAsync(TimeSpan.FromSeconds(10));
        listener.Stop();
        return selected;
    }

    [Fact]
    public void SharingBindsAnotherPortWhenTheSavedOneIsTaken()
    {
        // Holds a free port open so that the saved port is taken. The channel must then bind some
        // other nonzero port.
        var taken = TcpListener.Create(0);
        taken.Start();
        var saved = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
        // null! and an empty credential list are enough here, because only port binding is
        // checked.
        using var channel = new SecureChannel(null!, [], saved);
        channel.StartAccepting();
        Assert.NotEqual(saved, channel.Port);
        Assert.NotEqual(0, channel.Port);
        taken.Stop();
    }

    [Fact]
    public async Task TlsAcceptsOnlyAPairedIdentityWithItsKey()
    {
        var pairing = Credential();
        // The matching identity is chosen among several credentials. An unknown identity, or the
        // right one with another secret, fails the handshake.
        Assert.Equal(pairing.Id, await Handshake([Credential(), pairing], pairing.Id, pairing.Secret));
        Assert.Null(await Handshake([pairing], Guid.NewGuid().ToString(), pairing.Secret));
        Assert.Null(await Handshake([pairing], pairing.Id, CredentialStore.RandomKey()));
    }
}
