/*
 * Plain data for a device offered for pairing and for a blocked device.
 */
namespace DalreRo;

/// <summary>A device offered for pairing.</summary>
public sealed record PairingPrompt(string ClientID, string Name, string PublicKey);

public sealed class BlockedDevice
{
    public string ClientID { get; set; } = "";
    public string Name { get; set; } = "";
    public string? PublicKeyFingerprint { get; set; }
}
