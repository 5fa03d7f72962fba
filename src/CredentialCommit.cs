namespace DalreRo;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CredentialCommit
{
    /// <summary>
    /// Replaces by Client ID and calls persist before the caller publishes memory.
    /// </summary>
    public static List<Pairing> Replacing(
        IEnumerable<Pairing> current,
        Pairing credential,
        Action<List<Pairing>> persist)
    {
        // Any existing record whose Client ID matches case-insensitively is dropped, so at most
        // one entry per client survives; records with a null Client ID only match a null incoming
        // ID.
        var updatedCredentials = current
            .Where(candidate => !string.Equals(
                candidate.ClientID,
                credential.ClientID,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        updatedCredentials.Add(credential);
        // Persist runs before the list is returned, so if it throws the caller never publishes an
        // unsaved list.
        persist(updatedCredentials);
        return updatedCredentials;
    }
}
