/*
 * Seals a Pairing for a receiver's advertised P-256 key and opens it with the matching private
 * key. Seal serializes the pairing to JSON and makes a fresh ephemeral key and a random nonce.
 * SealPayload then runs ECDH against the advertised point, Agree turns the shared secret into an
 * AES-256 key with HKDF-SHA256, and Transform encrypts with AES-GCM. Open splits the same framing
 * and repeats the agreement from the other side, so both sides derive the same key. ClientKey
 * holds the long-lived key pair: its uncompressed public point is advertised, and its private half
 * is stored as PKCS#8 and reloaded.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace DalreRo;

/// <summary>P-256 + HKDF-SHA256(zero salt) + AES-GCM.</summary>
public static class PairingSeal
{
    /// <summary>
    /// One curve description is used for every key generated, decoded or agreed here; the named
    /// form carries the prime256v1 OID with it.
    /// </summary>
    private static readonly ECDomainParameters P256 =
        new ECNamedDomainParameters(X9ObjectIdentifiers.Prime256v1,
            ECNamedCurveTable.GetByOid(X9ObjectIdentifiers.Prime256v1));

    public sealed class ClientKey
    {
        /// <summary>
        /// The constructors that take a private key derive the public half from its scalar, so the
        /// pair always matches.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _pair;

        /// <summary>Fresh P-256 key for a new pairing attempt.</summary>
        public ClientKey() => _pair = Generate();

        /// <summary>Reopens a stored identity key (pkcs8-DER private).</summary>
        public ClientKey(byte[] privateKeyDer)
        {
            // The cast assumes the DER holds an EC key; any other key type throws
            // InvalidCastException.
            var priv = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(privateKeyDer);
            _pair = new AsymmetricCipherKeyPair(PublicFor(priv), priv);
        }

        private ClientKey(ECPrivateKeyParameters privateKey)
        {
            _pair = new AsymmetricCipherKeyPair(PublicFor(privateKey), privateKey);
        }

        internal static ClientKey FromScalar(byte[] scalar)
            => new(new ECPrivateKeyParameters(new BigInteger(1, scalar), P256));

        /// <summary>Uncompressed 65-byte P-256 public point, base64 — 88 chars.</summary>
        public string Advertised => Convert.ToBase64String(UncompressedPoint(_pair.Public));

        /// <summary>
        /// Each instance gets a fresh random GUID by default; WithIdentity replaces it and returns
        /// the same object for chaining.
        /// </summary>
        public string AdvertisedID { get; private set; } = Guid.NewGuid().ToString();

        public ClientKey WithIdentity(string identity)
        {
            AdvertisedID = identity;
            return this;
        }

        /// <summary>pkcs8-DER private key, so the identity survives restarts.</summary>
        public byte[] ExportPrivateKey()
            => PrivateKeyInfoFactory.CreatePrivateKeyInfo(_pair.Private).GetEncoded();

        /// <summary>
        /// The ECDSA generator only supplies a P-256 key pair here; the same keys are used for
        /// ECDH.
        /// </summary>
        internal static AsymmetricCipherKeyPair Generate()
        {
            var gen = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
            gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            return gen.GenerateKeyPair();
        }

        internal AsymmetricKeyParameter Private => _pair.Private;

        private static AsymmetricKeyParameter PublicFor(ECPrivateKeyParameters priv)
            => new ECPublicKeyParameters(P256.Curve.CreatePoint(
                P256.G.Multiply(priv.D).Normalize().AffineXCoord.ToBigInteger(),
                P256.G.Multiply(priv.D).Normalize().AffineYCoord.ToBigInteger()), P256);
    }

    /// <summary>
    /// GCM nonce and tag sizes, and a compressed point's length: one 0x02 or 0x03 prefix byte plus
    /// a 32-byte X.
    /// </summary>
    private const int NonceLength = 12, TagLength = 16, CompressedP256Length = 33;

    /// <summary>SHA-256 of the 65-byte uncompressed P-256 point.</summary>
    public static string PublicKeyFingerprint(string advertisedPublicKey)
    {
        var point = DecodeBase64(advertisedPublicKey) ?? throw new WireException("invalidPayload");
        // Only the 65-byte uncompressed form with prefix 0x04 is accepted, so compressed keys are
        // rejected.
        if (point.Length != 65 || point[0] != 0x04)
            throw new WireException("invalidPayload");
        P256.Curve.DecodePoint(point); // rejects off-curve keys
        // The hash covers the raw 65 bytes; 32 bytes of SHA-256 encode to 44 base64 characters.
        return Convert.ToBase64String(SHA256.HashData(point));
    }

    /// <summary>
    /// Seals compact Pairing JSON for the TV. Layout:
    /// [ephemeral compressed P-256][12-byte nonce][ciphertext][16-byte tag], base64.
    /// </summary>
    public static string Seal(Pairing pairing, string advertisedPublicKey)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(pairing, WireJson.Options);
        // A new ephemeral key and nonce on each call mean that sealing the same pairing twice
        // gives different output.
        var ephemeral = ClientKey.Generate();
        var nonce = new byte[NonceLength];
        RandomNumberGenerator.Fill(nonce);
        return SealPayload(plaintext, advertisedPublicKey, ephemeral, nonce);
    }

    /// <summary>
    /// A deterministic path with a caller-chosen scalar and nonce; the nonce length is checked here
    /// because Seal always makes 12 bytes.
    /// </summary>
    internal static string SealForTesting(byte[] plaintext, string advertisedPublicKey,
        byte[] ephemeralPrivateScalar, byte[] nonce)
    {
        if (nonce.Length != NonceLength) throw new WireException("invalidPayload");
        var priv = new ECPrivateKeyParameters(new BigInteger(1, ephemeralPrivateScalar), P256);
        var pub = new ECPublicKeyParameters(P256.G.Multiply(priv.D), P256);
        return SealPayload(plaintext, advertisedPublicKey, new AsymmetricCipherKeyPair(pub, priv), nonce);
    }

    private static string SealPayload(byte[] plaintext, string advertisedPublicKey,
        AsymmetricCipherKeyPair ephemeral, byte[] nonce)
    {
        var tvPointBytes = DecodeBase64(advertisedPublicKey) ?? throw new WireException("invalidPayload");
        if (tvPointBytes.Length != 65 || tvPointBytes[0] != 0x04)
            throw new WireException("invalidPayload");
        var tvPublic = new ECPublicKeyParameters(P256.Curve.DecodePoint(tvPointBytes), P256);
        if (tvPublic.IsPrivate) throw new WireException("invalidPayload");
        // The value named key is the GCM ciphertext with its 16-byte tag appended.
        var key = Transform(Agree(ephemeral.Private, tvPublic), nonce, plaintext, forEncryption: true);
        // Example: 100 bytes of JSON give 33 + 12 + 116 = 161 bytes, which encode to 216 base64
        // characters.
        return Convert.ToBase64String(Concat(CompressedPoint(ephemeral.Public), nonce, key));
    }

    /// <summary>Receiver-side unseal; mirrors the sender's construction.</summary>
    public static Pairing Open(string sealedValue, ClientKey key)
    {
        var framed = DecodeBase64(sealedValue) ?? throw new WireException("invalidPayload");
        // 61 bytes is the smallest frame: point, nonce and tag around an empty plaintext.
        if (framed.Length < CompressedP256Length + NonceLength + TagLength)
            throw new WireException("invalidPayload");
        // Compressed points start with 0x02 or 0x03; DecodePoint below then validates the point
        // itself.
        if (framed[0] != 0x02 && framed[0] != 0x03) throw new WireException("invalidPayload");
        var pointBytes = new byte[CompressedP256Length];
        Buffer.BlockCopy(framed, 0, pointBytes, 0, CompressedP256Length);
        var sender = new ECPublicKeyParameters(P256.Curve.DecodePoint(pointBytes), P256);
        var nonce = new byte[NonceLength];
        Buffer.BlockCopy(framed, CompressedP256Length, nonce, 0, NonceLength);
        // This holds the ciphertext followed by its tag; Transform verifies the tag, so a wrong
        // key or an altered byte throws WireException.
        var rest = new byte[framed.Length - CompressedP256Length - NonceLength];
        Buffer.BlockCopy(framed, CompressedP256Length + NonceLength, rest, 0, rest.Length);
        var plain = Transform(Agree(key.Private, sender), nonce, rest, forEncryption: false);
        // The JSON literal null deserializes to null and is rejected as well.
        return JsonSerializer.Deserialize<Pairing>(plain, WireJson.Options)
            ?? throw new WireException("invalidPayload");
    }

    /// <summary>
    /// Computes the ECDH shared X coordinate and left-pads it to 32 bytes, because
    /// ToByteArrayUnsigned drops leading zeros. HKDF-SHA256 with a 32-byte zero salt and empty info
    /// then gives a 32-byte AES key. Example: a secret that starts with one zero byte comes back as
    /// 31 bytes and is copied at offset 1.
    /// </summary>
    private static byte[] Agree(AsymmetricKeyParameter own, AsymmetricKeyParameter peer)
    {
        var agreement = new ECDHBasicAgreement();
        agreement.Init(own.IsPrivate ? own : new ECPublicKeyParameters(((ECPublicKeyParameters)own).Q, P256));
        var raw = agreement.CalculateAgreement(peer.IsPrivate
            ? peer : new ECPublicKeyParameters(((ECPublicKeyParameters)peer).Q, P256)).ToByteArrayUnsigned();
        var padded = new byte[32];
        Buffer.BlockCopy(raw, 0, padded, 32 - raw.Length, raw.Length);
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(padded, new byte[32], Array.Empty<byte>()));
        var key = new byte[32];
        hkdf.GenerateBytes(key, 0, key.Length);
        return key;
    }

    /// <summary>
    /// Uses a 128-bit tag; GetOutputSize adds 16 bytes when encrypting and removes them when
    /// decrypting, so output is sized exactly.
    /// </summary>
    private static byte[] Transform(byte[] key, byte[] nonce, byte[] input, bool forEncryption)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(forEncryption, new AeadParameters(new KeyParameter(key), 128, nonce));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            // DoFinal writes the tag when encrypting and checks it when decrypting; a mismatch
            // raises InvalidCipherTextException, which is turned into WireException.
            gcm.DoFinal(output, n);
            return output;
        }
        catch (InvalidCipherTextException)
        {
            throw new WireException("invalidPayload");
        }
    }

    /// <summary>
    /// Normalizing gives the affine X used in the 33-byte form that opens every sealed frame.
    /// </summary>
    private static byte[] CompressedPoint(AsymmetricKeyParameter key)
        => ((ECPublicKeyParameters)key).Q.Normalize().GetEncoded(compressed: true);

    private static byte[] UncompressedPoint(AsymmetricKeyParameter key)
    {
        var point = ((ECPublicKeyParameters)key).Q.Normalize();
        // The advertised key is the uncompressed point; the sealed pairing
        // envelope separately uses the compacter compressed point form.
        var encoded = new byte[65];
        encoded[0] = 0x04;
        var x = point.AffineXCoord.ToBigInteger().ToByteArrayUnsigned();
        var y = point.AffineYCoord.ToBigInteger().ToByteArrayUnsigned();
        Buffer.BlockCopy(x, 0, encoded, 1 + 32 - x.Length, x.Length);
        // X fills bytes 1–32 and Y fills bytes 33–64, each right-aligned; a 31-byte Y is copied at
        // offset 34, leaving byte 33 zero.
        Buffer.BlockCopy(y, 0, encoded, CompressedP256Length + 32 - y.Length, y.Length);
        return encoded;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var output = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, output, offset, part.Length);
            offset += part.Length;
        }
        return output;
    }

    /// <summary>
    /// Returns null on malformed base64 so callers can throw WireException instead of
    /// FormatException.
    /// </summary>
    private static byte[]? DecodeBase64(string value)
    {
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { return null; }
    }
}
