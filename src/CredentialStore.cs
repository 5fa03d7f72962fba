/*
 * Stores pairing credentials in a JSON file under the user's application data folder, with the
 * payload encrypted by DPAPI in current-user scope. A version-1 envelope holds one Pairing, and a
 * version-2 envelope holds a host ID with 1 to 64 records. Load decodes the file and rewrites it
 * when invalid records were dropped. It turns plain legacy JSON into an unapproved version-1
 * record, and returns a warning result instead of throwing on I/O, crypto or format errors. Every
 * write goes to a temporary file that is then moved over the target. The file also holds an opt-in
 * diagnostic log that redacts sensitive text before queueing it for a background writer.
 */
namespace DalreRo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;

/// <summary>
/// On disk only ProtectedCredential is encrypted, while Version and Approved are stored as plain
/// JSON next to it.
/// </summary>
internal sealed class CredentialEnvelope
{
    public int Version { get; set; }
    public string ProtectedCredential { get; set; } = "";
    public bool Approved { get; set; }
}

/// <summary>
/// This is the plaintext inside a version-2 envelope, and on decode its own Version must be 1.
/// </summary>
internal sealed class CredentialCollection
{
    public int Version { get; set; } = 1;
    public string HostID { get; set; } = "";
    public List<Pairing> Records { get; set; } = [];
}

internal static class CredentialRecordCodec
{
    /// <summary>
    /// Applies only to single-record envelopes, because EncodeCollection writes version 2 as a
    /// literal.
    /// </summary>
    internal const int CurrentVersion = 1;

    internal static string Encode(
        Pairing credential,
        bool approved,
        Func<byte[], byte[]> protect)
    {
        // Validation runs before anything is serialized, so an approved credential that still has
        // Expires set is rejected here.
        PairingCredentialPolicy.ValidateStored(credential, approved);
        var plain = JsonSerializer
            .SerializeToUtf8Bytes(credential, WireJson.Options);
        try
        {
            return JsonSerializer.Serialize(new CredentialEnvelope
            {
                Version = CurrentVersion,
                Approved = approved,
                ProtectedCredential = Convert.ToBase64String(protect(plain))
            }, WireJson.Options);
        }
        finally
        {
            // The plaintext buffer is zeroed whether protect returns or throws.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal static string EncodeCollection(
        string hostID,
        IReadOnlyList<Pairing> records,
        Func<byte[], byte[]> protect)
    {
        // Rejects a hostID that is not a GUID and record counts outside 1 to 64, so an empty list
        // or 65 records throws before anything is encrypted.
        if (!Guid.TryParse(hostID, out _) || records.Count is < 1 or > 64)
        {
            throw new InvalidDataException("Credential collection failed validation.");
        }
        foreach (var record in records)
        {
            // Every record is checked as approved, so a single record with an expiry makes the
            // whole save fail. Decode is more lenient and drops bad records one by one.
            PairingCredentialPolicy.ValidateStored(record, true);
        }
        var plain = JsonSerializer.SerializeToUtf8Bytes(new CredentialCollection
        {
            HostID = hostID,
            Records = [.. records]
        }, WireJson.Options);
        try
        {
            return JsonSerializer.Serialize(new CredentialEnvelope
            {
                Version = 2,
                Approved = true,
                ProtectedCredential = Convert.ToBase64String(protect(plain))
            }, WireJson.Options);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    internal static CredentialLoadResult Decode(string json, Func<byte[], byte[]> unprotect)
    {
        // A JSON literal null deserializes to null and is reported as an empty record.
        var envelope = JsonSerializer.Deserialize<CredentialEnvelope>(json, WireJson.Options)
            ?? throw new InvalidDataException("Credential record is empty.");
        // Only versions 1 and 2 are accepted, and a blank payload is rejected before base64
        // decoding.
        if (envelope.Version is not (1 or 2) ||
            string.IsNullOrWhiteSpace(envelope.ProtectedCredential))
        {
            throw new InvalidDataException("Credential record version is not supported.");
        }
        byte[] protectedBytes;
        try
        {
            protectedBytes = Convert.FromBase64String(envelope.ProtectedCredential);
        }
        catch (FormatException error)
        {
            // A base64 error is rethrown as InvalidDataException so that callers handle every
            // malformed record through one exception type.
            throw new InvalidDataException("Credential record is malformed.", error);
        }
        // Any exception from unprotect propagates unchanged to the caller.
        var plain = unprotect(protectedBytes);
        try
        {
            if (envelope.Version == CurrentVersion)
            {
                var credential = JsonSerializer.Deserialize<Pairing>(plain, WireJson.Options)
                    ?? throw new InvalidDataException("Credential payload is empty.");
                PairingCredentialPolicy.ValidateStored(credential, envelope.Approved);
                // A version-1 record without HostID takes its own Id, so a successful version-1
                // result always carries a HostID.
                if (credential.HostID == null)
                {
                    credential.HostID = credential.Id;
                }
                return new CredentialLoadResult
                {
                    Credential = credential,
                    Credentials = [credential],
                    HostID = credential.HostID,
                    Approved = envelope.Approved
                };
            }
            var collection = JsonSerializer.Deserialize<CredentialCollection>(plain, WireJson.Options)
                ?? throw new InvalidDataException("Credential collection is empty.");
            if (collection.Version != 1 ||
                !Guid.TryParse(collection.HostID, out _) ||
                collection.Records.Count is < 1 or > 64)
            {
                throw new InvalidDataException("Credential collection failed validation.");
            }
            // Records are validated one at a time, so a single bad entry does not discard the
            // others.
            var valid = new List<Pairing>();
            foreach (var record in collection.Records)
            {
                try
                {
                    PairingCredentialPolicy.ValidateStored(record, true);
                    valid.Add(record);
                }
                catch (InvalidDataException)
                {
                    // Quarantine an individually malformed record without
                    // discarding independent host-scoped memberships.
                }
            }
            // If every record fails validation, the whole collection is rejected.
            if (valid.Count == 0)
            {
                throw new InvalidDataException("Credential collection has no valid records.");
            }
            // Credential is the first valid record. If, for example, 3 records were stored and 2
            // pass, PrunedInvalidRecords is true and Load rewrites the file with those 2.
            return new CredentialLoadResult
            {
                Credential = valid[0],
                Credentials = valid,
                HostID = collection.HostID,
                Approved = true,
                PrunedInvalidRecords = valid.Count != collection.Records.Count
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}

/// <summary>
/// A default instance, with no credential and no warning, means no file was found. WarningKey set
/// with no credential means the stored data could not be used.
/// </summary>
public sealed class CredentialLoadResult
{
    public IReadOnlyList<Pairing> Credentials { get; init; } = [];
    public Pairing? Credential { get; init; }
    public string? HostID { get; init; }
    public bool Approved { get; init; }
    public bool MigratedLegacy { get; init; }
    public bool PrunedInvalidRecords { get; init; }
    public string? WarningKey { get; init; }
    public string? Warning { get; init; }
}

internal static class PairingCredentialPolicy
{
    /// <summary>
    /// A null fingerprint is allowed. A non-null one must be base64 that decodes to exactly 32
    /// bytes, which is a 44-character string ending in one padding character.
    /// </summary>
    private static bool ValidFingerprint(string? value)
    {
        if (value is null)
        {
            return true;
        }
        try
        {
            return Convert.FromBase64String(value).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A credential with no Expires never expires, and an expiry exactly equal to utcNow counts as
    /// expired.
    /// </summary>
    internal static bool InvitationExpired(Pairing credential, DateTime utcNow)
    {
        return credential.Expires is { } expiration &&
            expiration.ToUniversalTime() <= utcNow.ToUniversalTime();
    }

    /// <summary>
    /// The copy has Expires cleared, and it gets a new Secret array so that it shares no buffer
    /// with the source.
    /// </summary>
    internal static Pairing PermanentCopy(Pairing source)
    {
        return new Pairing
        {
            Id = source.Id,
            Secret = [.. source.Secret],
            Host = source.Host,
            Port = source.Port,
            Name = source.Name,
            Expires = null,
            HostID = source.HostID,
            ClientID = source.ClientID,
            ClientPublicKeyFingerprint = source.ClientPublicKeyFingerprint
        };
    }

    /// <summary>
    /// A stored credential needs a GUID Id, a 32-byte Secret, a non-blank Host of at most 255
    /// characters, Port at least 2 and a non-blank Name of at most 128. HostID and ClientID may be
    /// null, but if set they must be GUIDs, and the fingerprint must pass ValidFingerprint. When
    /// approved is true, Expires must also be null.
    /// </summary>
    internal static void ValidateStored(Pairing credential, bool approved)
    {
        var valid = Guid.TryParse(credential.Id, out _) &&
            credential.Secret.Length == 32 &&
            !string.IsNullOrWhiteSpace(credential.Host) &&
            credential.Host.Length <= 255 &&
            credential.Port >= 2 &&
            !string.IsNullOrWhiteSpace(credential.Name) &&
            credential.Name.Length <= 128 &&
            (credential.HostID is null || Guid.TryParse(credential.HostID, out _)) &&
            (credential.ClientID is null || Guid.TryParse(credential.ClientID, out _)) &&
            ValidFingerprint(credential.ClientPublicKeyFingerprint) &&
            (!approved || credential.Expires is null);
        if (!valid)
        {
            throw new InvalidDataException("Credential record failed validation.");
        }
    }

    internal static Pairing ParseLegacy(string json)
    {
        // Legacy JSON is a bare Pairing. It is made permanent before validation and is validated
        // as unapproved.
        var candidate = PermanentCopy(
            JsonSerializer.Deserialize<Pairing>(json, WireJson.Options)
                ?? throw new InvalidDataException("Legacy credential is empty."));
        ValidateStored(candidate, false);
        return candidate;
    }
}

[SupportedOSPlatform("windows")]
public static class CredentialStore
{
    /// <summary>
    /// DPAPI needs the same entropy bytes to unprotect data that it used to protect it, so changing
    /// this value makes existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Pelbevan.Display.Windows.Pairing.v1");

    /// <summary>
    /// Creates the folder if it is missing, so callers can write to the returned path right away.
    /// </summary>
    private static string GetFilePath()
    {
        var directory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Pelbevan");
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        return Path.Combine(directory, "credential.json");
    }

    /// <summary>
    /// 32 bytes matches the Secret length that ValidateStored requires.
    /// </summary>
    public static byte[] RandomKey() => RandomNumberGenerator.GetBytes(32);

    public static void Save(Pairing credential, bool approved)
    {
        var path = GetFilePath();
        var json = CredentialRecordCodec.Encode(credential, approved,
            plain => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        WriteAtomic(path, json);
    }

    public static void SaveAll(string hostID, IReadOnlyList<Pairing> credentials)
    {
        var path = GetFilePath();
        var json = CredentialRecordCodec.EncodeCollection(hostID, credentials,
            plain => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
        WriteAtomic(path, json);
    }

    private static void WriteAtomic(string path, string json)
    {
        // A unique temporary name in the same folder lets the move replace the file in one step,
        // so a reader sees either the old content or the new content.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            File.Move(temporary, path, true);
        }
        finally
        {
            // The temporary file still exists only when the write or the move failed. Errors
            // during cleanup are swallowed so they do not hide the original exception.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
            }
        }
    }

    public static CredentialLoadResult Load()
    {
        var path = GetFilePath();
        // A missing file is a normal first run, so it returns an empty result with no warning.
        if (!File.Exists(path))
        {
            return new CredentialLoadResult();
        }
        try
        {
            var info = new FileInfo(path);
            // Files that are empty or larger than 65536 bytes are rejected before they are read.
            if (info.Length is <= 0 or > 65536)
            {
                throw new InvalidDataException("Credential record has an invalid size.");
            }
            var json = File.ReadAllText(path);
            try
            {
                var result = CredentialRecordCodec.Decode(json,
                    protectedBytes => ProtectedData.Unprotect(
                        protectedBytes, Entropy, DataProtectionScope.CurrentUser));
                // Rewrites the file with only the valid records so they are not pruned again on
                // the next load.
                if (result.PrunedInvalidRecords && result.HostID is not null)
                {
                    SaveAll(result.HostID, result.Credentials);
                }
                return result;
            }
            catch (JsonException)
            {
                return MigrateLegacy(json);
            }
            catch (InvalidDataException) when
                (!json.Contains("protectedCredential", StringComparison.OrdinalIgnoreCase))
            {
                return MigrateLegacy(json);
            }
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException
            or CryptographicException
            or JsonException
            or InvalidDataException)
        {
            // No credential is returned, only a warning key for the caller to show.
            return new CredentialLoadResult { WarningKey = "StoredPairingUnverified" };
        }
    }

    private static CredentialLoadResult MigrateLegacy(string json)
    {
        // The legacy credential has its HostID overwritten with its Id, and it is saved as an
        // unapproved version-1 envelope. The warning asks the user to confirm it.
        var credential = PairingCredentialPolicy.ParseLegacy(json);
        credential.HostID = credential.Id;
        Save(credential, false);
        return new CredentialLoadResult
        {
            Credential = credential,
            Credentials = [credential],
            HostID = credential.HostID,
            Approved = false,
            MigratedLegacy = true,
            WarningKey = "StoredPairingNeedsConfirmation"
        };
    }

    public static void Clear()
    {
        var path = GetFilePath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

/// <summary>
/// Lines is null unless the debug environment variable equals "1", and in that case Write does
/// nothing.
/// </summary>
static class DiagnosticLog
{
    internal const int MaximumLineLength = 4096;
    /// <summary>
    /// Created by the static initializer, so the environment variable is read once per process.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<string>? Lines = CreateQueue();
    internal static bool Enabled => Lines is not null;
    /// <summary>
    /// Redacts key=value pairs and keeps the key as written, so "token=abc; x" becomes
    /// "token=[redacted]; x".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Sensitive = new(
        "(?i)(secret|psk|token|clipboard|pairingKey)\\s*[:=]\\s*[^,; ]+",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Matches a quoted key that contains a sensitive word and is followed by a colon.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex StructuredSensitive = new(
        "\"[^\"]*(?:secret|psk|token|clipboard|pairingKey)[^\"]*\"\\s*:",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    static readonly System.Text.RegularExpressions.Regex ClipboardTranscript = new(
        "clipboard\\s*[:=]",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    static readonly System.Text.RegularExpressions.Regex Bearer = new(
        "Bearer\\s+[^\\s,;]+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    /// <summary>
    /// Redaction runs in a fixed order: cut at a structured key, cut at a clipboard marker, mask
    /// Bearer values, mask key=value pairs, then truncate.
    /// </summary>
    internal static string Sanitize(string message)
    {
        var sanitized = message;
        var structured = StructuredSensitive.Match(sanitized);
        if (structured.Success)
        {
            // Everything from the matching key onward is dropped. For example,
            // {"id":1,"authToken":"x"} becomes {"id":1,[redacted structured field].
            sanitized = sanitized[..structured.Index] + "[redacted structured field]";
        }
        var clipboard = ClipboardTranscript.Match(sanitized);
        if (clipboard.Success)
        {
            sanitized = sanitized[..clipboard.Index] + "clipboard=[redacted]";
        }
        sanitized = Bearer.Replace(sanitized, "Bearer [redacted]");
        sanitized = Sensitive.Replace(sanitized, "$1=[redacted]");
        // Lines longer than 4096 characters keep their first 4096 characters and get "
        // [truncated]" appended.
        return sanitized.Length <= MaximumLineLength
            ? sanitized
            : sanitized[..MaximumLineLength] + " [truncated]";
    }

    static System.Collections.Concurrent.BlockingCollection<string>? CreateQueue()
    {
        // Keep the hot diagnostic path free of file I/O by default. The queue
        // is bounded and the writer thread starts only for an explicit opt-in.
        if (Environment.GetEnvironmentVariable("PELBEVAN_DEBUG_LOG") != "1")
        {
            return null;
        }
        // Capacity is 256, and Write uses TryAdd with no timeout, so lines are dropped instead of
        // blocking callers when the writer falls behind.
        var created = new System.Collections.Concurrent.BlockingCollection<string>(256);
        // The first queued line records process and build details and whether several feature
        // environment variables are set to "1".
        created.TryAdd($"{DateTimeOffset.Now:O} BUILD pid={Environment.ProcessId} module={typeof(DiagnosticLog).Module.ModuleVersionId:D} version={typeof(DiagnosticLog).Assembly.GetName().Version} receiver_timer={Environment.GetEnvironmentVariable("PELBEVAN_P01_RECEIVER_TIMER") == "1"} queue_idr={Environment.GetEnvironmentVariable("PELBEVAN_P01_QUEUE_IDR") == "1"} encode_admission={Environment.GetEnvironmentVariable("PELBEVAN_P01_ENCODE_ADMISSION") == "1"}");
        // A background thread does not keep the process alive when it exits.
        var writer = new Thread(() => Run(created)) { IsBackground = true, Name = "Pelbevan diagnostics" };
        writer.Start();
        return created;
    }

    static void Run(System.Collections.Concurrent.BlockingCollection<string> queue)
    {
        var directory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Pelbevan", "Logs");
        var path = Path.Combine(directory, "pelbevan.log");
        // GetConsumingEnumerable blocks until a line arrives, because nothing in this class
        // completes the queue.
        foreach (var line in queue.GetConsumingEnumerable())
        {
            try
            {
                Directory.CreateDirectory(directory);
                // At 1,000,000 bytes the log is renamed to a ".1" file, replacing any earlier one,
                // so at most two files exist.
                if (File.Exists(path) && new FileInfo(path).Length >= 1_000_000)
                {
                    var previous = path + ".1";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(path, previous);
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The timestamp is added after sanitizing, so redaction and truncation apply only to the
    /// message.
    /// </summary>
    public static void Write(string message) =>
        Lines?.TryAdd($"{DateTimeOffset.Now:O} {Sanitize(message)}");
}
