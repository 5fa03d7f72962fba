/*
 * Sorts a pairing request into one of four decisions using blocked and known client lists. Checks
 * run in order (ID shape, blocked ID, key parse, blocked fingerprint, known match), and anything
 * unmatched falls through to a prompt.
 */
namespace DalreRo;

public static class PairAdmission
{
    public enum Decision { RefusedSilently, AdmitSilently, Prompt, RefuseMalformed }

    public sealed record BlockedClient(string ClientID, string PublicKeyFingerprint);
    public sealed record KnownClient(string ClientID, string PublicKeyFingerprint);

    public static Decision Decide(IEnumerable<BlockedClient> blocked, IEnumerable<KnownClient> known, string requestedClientID,
        string requestedPublicKey)
    {
        if (requestedClientID == null || !IsUuid(requestedClientID)) return Decision.RefuseMalformed;
        // The blocked ID is checked before the key is parsed, so a blocked ID is refused silently
        // even if its key is empty or unparseable.
        if (blocked.Any(b => b.ClientID.Equals(requestedClientID, StringComparison.OrdinalIgnoreCase))) return Decision.RefusedSilently;
        if (string.IsNullOrWhiteSpace(requestedPublicKey)) return Decision.RefuseMalformed;
        string fingerprint;
        try { fingerprint = PairingSeal.PublicKeyFingerprint(requestedPublicKey); }
        catch { return Decision.RefuseMalformed; }
        if (blocked.Any(b => string.Equals(b.PublicKeyFingerprint, fingerprint, StringComparison.Ordinal))) return Decision.RefusedSilently;
        // The ID and fingerprint must match the same known entry, so a known ID with a new key
        // gets a prompt.
        if (known.Any(k => k.ClientID.Equals(requestedClientID, StringComparison.OrdinalIgnoreCase)
            && string.Equals(k.PublicKeyFingerprint, fingerprint, StringComparison.Ordinal))) return Decision.AdmitSilently;
        return Decision.Prompt;
    }

    public static bool IsUuid(string value)
    {
        if (value.Length != 36) return false;
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // Dashes at 8, 13, 18 and 23 give the 8-4-4-4-12 grouping, and hex digits may be
            // either case.
            var dash = index is 8 or 13 or 18 or 23;
            if (dash) { if (character != '-') return false; }
            else if (!Uri.IsHexDigit(character)) return false;
        }
        return true;
    }
}
