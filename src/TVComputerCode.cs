/*
 * Turns a D-format GUID host ID into eight decimal digits: its first eight hex digits mod
 * 100,000,000, zero-padded, or null for anything else.
 */
using System.Globalization;

namespace DalreRo;

public static class TVComputerCode
{
    public static string? FromHostID(string id)
    {
        if (!Guid.TryParseExact(id, "D", out _)
            || !uint.TryParse(id[..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var prefix))
        {
            return null;
        }

        return (prefix % 100_000_000u).ToString("D8", CultureInfo.InvariantCulture);
    }
}
