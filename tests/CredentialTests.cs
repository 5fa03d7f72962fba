/*
 * Tests for stored pairing credentials. They cover encoding single records and collections into
 * versioned envelopes, refusing bad input, and replacing a client's record only after it is saved.
 * Invitation expiry, log redaction, startup registration rollback and the TV computer code are
 * tested too.
 */
using System.IO;
using System.Text.Json;
using Xunit;

namespace DalreRo.Tests;

public class CredentialTests
{
    /// <summary>
    /// Returns a copy of its input, so the codec's protect and unprotect steps keep the bytes
    /// unchanged and envelopes can be built by hand below.
    /// </summary>
    static readonly Func<byte[], byte[]> Identity = bytes => [.. bytes];

    /// <summary>
    /// Builds a valid record with a fresh Id and secret. Passing clientID gives two records the
    /// same client.
    /// </summary>
    static Pairing Record(string? clientID = null) => new()
    {
        Id = Guid.NewGuid().ToString(), Secret = CredentialStore.RandomKey(), Host = "desk.local", Port = 5000,
        Name = "Tablet", ClientID = clientID ?? Guid.NewGuid().ToString()
    };

    [Fact]
    public void OneRecordRoundTripsAndKeepsItsApproval()
    {
        var record = Record();
        // The false argument is the approval flag, which the envelope keeps and Decode returns.
        var loaded = CredentialRecordCodec.Decode(CredentialRecordCodec.Encode(record, false, Identity), Identity);
        Assert.False(loaded.Approved);
        Assert.Equal(record.Secret, loaded.Credential!.Secret);
        // A single record without a host id takes its own id.
        Assert.Equal(record.Id, loaded.HostID);
    }

    [Fact]
    public void CollectionRoundTripsAndDropsOnlyABadRecord()
    {
        var hostID = Guid.NewGuid().ToString();
        var records = new[] { Record(), Record() };
        // A collection comes back approved, with its own host ID and its records in their original
        // order.
        var loaded = CredentialRecordCodec.Decode(CredentialRecordCodec.EncodeCollection(hostID, records, Identity), Identity);
        Assert.True(loaded.Approved);
        Assert.Equal(hostID, loaded.HostID);
        Assert.Equal(records.Select(r => r.Id), loaded.Credentials.Select(r => r.Id));
        Assert.False(loaded.PrunedInvalidRecords);

        // A collection with one record that fails validation: only it goes, and the result says so.
        var bad = Record();
        // A three-byte secret fails validation, unlike the one from RandomKey.
        bad.Secret = [1, 2, 3];
        // Because Identity leaves bytes unchanged, the Base64 of this plain collection JSON is
        // exactly what Decode unprotects.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new CredentialCollection { HostID = hostID, Records = [records[0], bad] }, WireJson.Options);
        var envelope = JsonSerializer.Serialize(new CredentialEnvelope { Version = 2, Approved = true, ProtectedCredential = Convert.ToBase64String(plain) }, WireJson.Options);
        var pruned = CredentialRecordCodec.Decode(envelope, Identity);
        Assert.True(pruned.PrunedInvalidRecords);
        Assert.Equal(records[0].Id, Assert.Single(pruned.Credentials).Id);
    }

    [Fact]
    public void ApprovedRecordsWithExpiryAndUnknownVersionsAreRefused()
    {
        var expiring = Record();
        expiring.Expires = DateTime.UtcNow.AddMinutes(5);
        // An approved record may not carry an expiry, whether alone or in a collection. The same
        // record still encodes when unapproved.
        Assert.Throws<InvalidDataException>(() => CredentialRecordCodec.Encode(expiring, true, Identity));
        Assert.Throws<InvalidDataException>(() => CredentialRecordCodec.EncodeCollection(Guid.NewGuid().ToString(), [expiring], Identity));
        CredentialRecordCodec.Encode(expiring, false, Identity);
        // An unknown version is refused before the unprotect delegate runs, as the flag checked
        // below shows.
        var future = JsonSerializer.Serialize(new CredentialEnvelope { Version = 3, ProtectedCredential = "AAAA" }, WireJson.Options);
        var unprotected = false;
        Assert.Throws<InvalidDataException>(() => CredentialRecordCodec.Decode(future, bytes => { unprotected = true; return bytes; }));
        Assert.False(unprotected);
    }

    [Fact]
    public void ReplacingSwapsTheClientsRecordAndPublishesOnlyAfterPersisting()
    {
        var client = Guid.NewGuid().ToString();
        var old = Record(client);
        var other = Record();
        // The same client ID in upper case, so the replacement takes the place of old.
        var replacement = Record(client.ToUpperInvariant());
        List<Pairing>? persisted = null;
        // The new list keeps the other records in order with the replacement last. The very list
        // handed to persist is the one returned.
        var result = CredentialCommit.Replacing([old, other], replacement, records => persisted = records);
        Assert.Equal([other, replacement], result);
        Assert.Same(result, persisted);
        // A failed save leaves the caller's list as it was.
        var current = new List<Pairing> { old };
        List<Pairing>? attempted = null;
        // When persisting throws, the exception passes out and the caller's list keeps its
        // contents, because the new list is built separately before the save.
        Assert.Throws<IOException>(() => CredentialCommit.Replacing(current, replacement, records => { attempted = records; throw new IOException(); }));
        Assert.Equal([replacement], attempted);
        Assert.Equal([old], current);
    }

    [Fact]
    public void InvitationExpiresAtItsExactTime()
    {
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var invitation = Record();
        invitation.Expires = now;
        // Expiry is inclusive. At exactly Expires the invitation has expired, one tick earlier it
        // has not, and without Expires it never expires.
        Assert.True(PairingCredentialPolicy.InvitationExpired(invitation, now));
        Assert.False(PairingCredentialPolicy.InvitationExpired(invitation, now.AddTicks(-1)));
        invitation.Expires = null;
        Assert.False(PairingCredentialPolicy.InvitationExpired(invitation, DateTime.MaxValue));
    }

    [Fact]
    public void LogLinesHideSecrets()
    {
        // Secret keys, clipboard text, structured secret fields and bearer tokens are replaced. A
        // line longer than MaximumLineLength is cut and marked as truncated.
        Assert.Equal("psk=[redacted], ok", DiagnosticLog.Sanitize("psk=abc123, ok"));
        Assert.Equal("sent clipboard=[redacted]", DiagnosticLog.Sanitize("sent clipboard: my; secret, text"));
        Assert.Equal("{\"name\":\"x\",[redacted structured field]", DiagnosticLog.Sanitize("{\"name\":\"x\",\"pairingSecret\": \"abc\"}"));
        Assert.Equal("auth Bearer [redacted] done", DiagnosticLog.Sanitize("auth Bearer eyJhbGci done"));
        Assert.EndsWith(" [truncated]", DiagnosticLog.Sanitize(new string('a', DiagnosticLog.MaximumLineLength + 1)));
    }

    [Fact]
    public void StartupEntryIsRestoredWhenTheLegacyShortcutCannotBeRemoved()
    {
        string? entry = "\"old.exe\" --background";
        // The third delegate throws, so enabling fails and the previous entry is written back.
        Assert.Throws<IOException>(() => StartupRegistration.SetEnabled(() => entry, value => entry = value,
            () => throw new IOException(), "\"new.exe\" --background", true));
        Assert.Equal("\"old.exe\" --background", entry);
        // Disabling, with a third delegate that succeeds, removes the entry.
        StartupRegistration.SetEnabled(() => entry, value => entry = value, () => { }, "\"new.exe\" --background", false);
        Assert.Null(entry);
    }

    [Fact]
    public void TvCodeIsTheLowEightDigitsOfTheHostIDPrefix()
    {
        // The first group, read as hex, gives its low eight decimal digits. ffffffff is
        // 4294967295, which gives 94967295, and 00000010 is 16, padded to 00000016. Without dashes
        // the result is null.
        Assert.Equal("94967295", TVComputerCode.FromHostID("ffffffff-0000-0000-0000-000000000000"));
        Assert.Equal("00000016", TVComputerCode.FromHostID("00000010-0000-0000-0000-000000000000"));
        Assert.Null(TVComputerCode.FromHostID("ffffffff00000000000000000000000000"));
    }
}
