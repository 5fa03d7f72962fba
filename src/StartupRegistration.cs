/*
 * Moves the startup command into its current location and removes a legacy registration, with all
 * storage access passed in as delegates.
 */
using System;
using Microsoft.Win32;

namespace DalreRo;

internal static class StartupRegistration
{
    internal static void Migrate(Func<string?> read, Action<string?> write, Func<bool> legacyExists,
        Action removeLegacy, string command)
    {
        var previous = read();
        var legacy = legacyExists();
        if (previous is null && !legacy) return;
        // The value already read is passed on, so read is not called a second time, and
        // removeLegacy only runs when a legacy entry existed.
        SetEnabled(() => previous, write, () => { if (legacy) removeLegacy(); }, command, true);
    }

    internal static void SetEnabled(Func<string?> read, Action<string?> write,
        Action removeLegacy, string command, bool enabled)
    {
        var previous = read();
        if (!enabled) { removeLegacy(); if (previous is not null) write(null); return; }
        // The new command is written before the legacy entry is removed. If that removal throws,
        // the old value is put back and the error is rethrown.
        write(command);
        try { removeLegacy(); }
        catch { write(previous); throw; }
    }
}
