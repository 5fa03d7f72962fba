/*
 * Signs update manifests with a throwaway Ed25519 key and feeds them to the manifest parser and to
 * the update service. It checks that a valid release is returned and that bad signatures, expiry,
 * replay, wrong package types, duplicate keys and disallowed download URLs are refused. It also
 * checks that the reminder state carries across service instances through a state file. A fixed
 * clock and OS version make the expiry and platform rules deterministic.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace DalreRo.Tests;

public class UpdateTests
{
    /// <summary>
    /// A new key is made for each run, and its public half is what the parser and the service
    /// verify against, so only manifests signed here pass.
    /// </summary>
    static readonly Ed25519PrivateKeyParameters Signing = new(new SecureRandom());
    static byte[] PublicKey => Signing.GeneratePublicKey().GetEncoded();
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    static readonly Version Windows11 = new(10, 0, 22631);

    /// <summary>
    /// Builds the payload JSON by hand. The defaults give build 42 for windows-x64 with an exe
    /// download and English and Turkish notes, and each parameter lets one test break a single
    /// rule.
    /// </summary>
    static string Payload(uint build = 42, string url = "https://cdn.pelbevan.com/Pelbevan-1.2.3.exe", string expires = "2027-01-01T00:00:00Z") =>
        "{\"channel\":\"stable\",\"publishedAt\":\"2026-12-01T00:00:00Z\",\"expiresAt\":\"" + expires + "\",\"releases\":{\"windows-x64\":" +
        "{\"version\":\"1.2.3\",\"build\":" + build + ",\"minimumOS\":\"10.0.19041\",\"downloadUrl\":\"" + url +
        "\",\"notes\":{\"en\":\"Fixes\",\"tr\":\"Düzeltmeler\"}}}}";

    static byte[] Manifest(string payload, bool tamper = false, string extra = "")
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signer = new Ed25519Signer();
        signer.Init(true, Signing);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        var signature = signer.GenerateSignature();
        if (tamper) signature[0] ^= 1;
        // The envelope carries the base64 payload and signature, whose flipped bit under tamper is
        // enough to fail verification. extra is spliced in raw before the closing brace, which is
        // how a repeated key gets in.
        return Encoding.UTF8.GetBytes($$"""{"schemaVersion":1,"keyId":"{{HostUpdateManifest.KeyId}}","payload":"{{Convert.ToBase64String(bytes)}}","signature":"{{Convert.ToBase64String(signature)}}"{{extra}}}""");
    }

    static HostUpdateRelease? Parse(byte[] manifest, uint highest = 0) =>
        HostUpdateManifest.Parse(manifest, "windows-x64", Windows11, highest, Now, PublicKey);

    [Fact]
    public void SignedManifestYieldsTheRelease()
    {
        var release = Parse(Manifest(Payload()))!;
        Assert.Equal(("1.2.3", 42u, "Düzeltmeler"), (release.Version, release.Build, release.Notes["tr"]));
        Assert.Null(HostUpdateManifest.Parse(Manifest(Payload()), "linux-arm64", Windows11, 0, Now, PublicKey));
        // The payload's minimumOS is build 19041, so an OS at build 17763 gets an exception, where
        // an unknown platform only gets null.
        Assert.Throws<NotSupportedException>(() => HostUpdateManifest.Parse(Manifest(Payload()), "windows-x64", new Version(10, 0, 17763), 0, Now, PublicKey));
    }

    [Fact]
    public void ManifestsThatCannotBeTrustedAreRefused()
    {
        Assert.Equal("signature", Assert.Throws<FormatException>(() => Parse(Manifest(Payload(), tamper: true))).Message);
        // The expiry here lies ten minutes before the fixed clock.
        Assert.Equal("expired", Assert.Throws<FormatException>(() => Parse(Manifest(Payload(expires: "2026-12-14T11:50:00Z")))).Message);
        // Replay is judged against the highest build already seen: 43 rejects build 42, while an
        // equal 42 is still accepted.
        Assert.Equal("replay", Assert.Throws<FormatException>(() => Parse(Manifest(Payload()), highest: 43)).Message);
        Assert.Equal(42u, Parse(Manifest(Payload()), highest: 42)!.Build);
        Assert.Equal("package extension", Assert.Throws<FormatException>(() => Parse(Manifest(Payload(url: "https://cdn.pelbevan.com/Pelbevan.dmg")))).Message);
        Assert.Equal("duplicate key", Assert.Throws<FormatException>(() => Parse(Manifest(Payload(), extra: ",\"keyId\":\"x\""))).Message);
    }

    /// <summary>
    /// A URI comes back only for https to the allowed host with no user info, no explicit port (not
    /// even 443), no fragment and no leading whitespace.
    /// </summary>
    [Theory]
    [InlineData("https://cdn.pelbevan.com/a.exe", true)]
    [InlineData("http://cdn.pelbevan.com/a.exe", false)]
    [InlineData("https://evil.example/a.exe", false)]
    [InlineData("https://user@cdn.pelbevan.com/a.exe", false)]
    [InlineData("https://cdn.pelbevan.com:443/a.exe", false)]
    [InlineData("https://cdn.pelbevan.com/a.exe#x", false)]
    [InlineData(" https://cdn.pelbevan.com/a.exe", false)]
    public void DownloadsComeOnlyFromTheProductHostsOverHttps(string url, bool allowed) =>
        Assert.Equal(allowed, HostUpdateManifest.DownloadUri(url) is not null);

    /// <summary>
    /// Answers every request with 200 and the fixed manifest bytes, so the service runs without a
    /// network.
    /// </summary>
    sealed class ManifestHandler(byte[] manifest) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(manifest), RequestMessage = request });
    }

    /// <summary>
    /// hoursLater moves the clock the service reads, modelling time that passes between runs.
    /// </summary>
    static HostUpdateService Service(string state, uint installed, int hoursLater = 0) =>
        new(new HttpClient(new ManifestHandler(Manifest(Payload()))), state, () => Now.AddHours(hoursLater), PublicKey, installed, Windows11);

    [Fact]
    public async Task ServiceOffersANewerBuildAndRemembersLater()
    {
        var state = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            using (var service = Service(state, 41))
            {
                await service.Check();
                Assert.Equal(42u, service.Release!.Build);
                Assert.True(service.ReminderDue);
                service.Later();
                Assert.False(service.ReminderDue);
            }
            // A fresh service on the same state file still sees the reminder deferred, so Later
            // was written to that file.
            using (var reopened = Service(state, 41))
            {
                await reopened.Check();
                Assert.False(reopened.ReminderDue);
            }
            using (var dayLater = Service(state, 41, hoursLater: 24))
            {
                await dayLater.Check();
                Assert.True(dayLater.ReminderDue);
            }
            // With build 42 installed nothing newer is offered, and a manual check reports
            // UpdateCurrent.
            using var current = Service(state, 42);
            await current.Check(manual: true);
            Assert.Null(current.Release);
            Assert.Equal("UpdateCurrent", current.Message);
        }
        finally { File.Delete(state); }
    }
}
