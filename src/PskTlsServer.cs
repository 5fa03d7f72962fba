/*
 * Serves TLS handshakes authenticated only by pre-shared keys, over an application protocol named
 * "pelbevan/1". The server class hands all key lookups to the identity manager, whose credential
 * list is copied once at construction. Every successful lookup records the matched identity, which
 * the server then exposes, so after a handshake it reads as the last identity found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;

namespace DalreRo;

public class PskTlsServer : DefaultTlsServer
{
    private readonly TlsPskIdentityManagerImpl _manager;

    public string? SelectedIdentity => _manager.SelectedIdentity;

    public PskTlsServer(TlsCrypto crypto, IEnumerable<Pairing> credentials) 
        : base(crypto)
    {
        _manager = new TlsPskIdentityManagerImpl(credentials);
    }

    /// <summary>
    /// Tries the client's offered identities in order, and the first one the manager knows wins.
    /// Its key is bound to the HKDF SHA-256 PRF. A null result means no offered identity was
    /// recognised.
    /// </summary>
    public override TlsPskExternal GetExternalPsk(IList<PskIdentity> identities)
    {
        if (identities != null)
        {
            foreach (var identity in identities)
            {
                byte[] psk = _manager.GetPsk(identity.Identity);
                if (psk != null)
                {
                    return new BasicTlsPskExternal(identity.Identity, Crypto.CreateSecret(psk), PrfAlgorithm.tls13_hkdf_sha256);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// No certificate credentials are provided, so authentication rests on the pre-shared keys
    /// alone.
    /// </summary>
    public override TlsCredentials GetCredentials() => null;

    protected override IList<ProtocolName> GetProtocolNames() => new List<ProtocolName> { ProtocolName.AsUtf8Encoding("pelbevan/1") };

    /// <summary>
    /// Removes a status_request entry if the base class added one, so the server never answers a
    /// certificate status request.
    /// </summary>
    public override IDictionary<int, byte[]> GetServerExtensions()
    {
        var ext = base.GetServerExtensions();
        if (ext != null && ext.ContainsKey(ExtensionType.status_request))
            ext.Remove(ExtensionType.status_request);
        return ext;
    }

    public override int[] GetCipherSuites()
    {
        return new int[]
        {
            CipherSuite.TLS_AES_128_GCM_SHA256,
            CipherSuite.TLS_AES_256_GCM_SHA384,
            CipherSuite.TLS_ECDHE_PSK_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_ECDHE_PSK_WITH_AES_256_GCM_SHA384,
            CipherSuite.TLS_PSK_WITH_AES_128_GCM_SHA256,
            CipherSuite.TLS_PSK_WITH_AES_256_GCM_SHA384,
            CipherSuite.TLS_PSK_WITH_AES_128_CBC_SHA256,
            CipherSuite.TLS_PSK_WITH_AES_256_CBC_SHA384
        };
    }

    public override TlsPskIdentityManager GetPskIdentityManager() => _manager;
}

public class TlsPskIdentityManagerImpl : TlsPskIdentityManager
{
    private readonly Pairing[] _credentials;
    
    public string? SelectedIdentity { get; private set; }

    public TlsPskIdentityManagerImpl(IEnumerable<Pairing> credentials)
    {
        _credentials = credentials.ToArray();
    }

    public byte[]? GetHint() => null;

    /// <summary>
    /// Walks the credentials in order, so with duplicate Ids the first wins. A null identity or no
    /// match returns null and leaves SelectedIdentity unchanged.
    /// </summary>
    public byte[]? GetPsk(byte[]? identity)
    {
        if (identity == null) return null;
        
        foreach (var cred in _credentials)
        {
            var credBytes = Encoding.UTF8.GetBytes(cred.Id);
            // FixedTimeEquals makes the comparison time independent of where the bytes first
            // differ.
            if (credBytes.Length == identity.Length &&
                CryptographicOperations.FixedTimeEquals(credBytes, identity))
            {
                SelectedIdentity = cred.Id;
                return cred.Secret.ToArray();
            }
        }
        return null;
    }
}
