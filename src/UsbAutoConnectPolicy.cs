/*
 * Decides when to auto-connect one preferred USB device and when the user must pick one. State is
 * the preference, an enabled flag and a latch that allows one attempt per presence. The latch is
 * cleared when the device disappears, the listener restarts, or the policy is enabled or disabled
 * again.
 */
using System.Collections.Generic;
using System.Linq;
using static DalreRo.WindowsAccessoryTransport;

namespace DalreRo;

public sealed class UsbAutoConnectPolicy
{
    public Device? Preferred { get; private set; }
    public bool Enabled { get; private set; }
    private bool attemptedWhilePresent;

    public UsbAutoConnectPolicy(Device? preferred = null)
    {
        Preferred = preferred;
        Enabled = preferred != null;
    }

    public void EnableAutomatic()
    {
        Enabled = true;
        attemptedWhilePresent = false;
    }

    public void Enable(Device device)
    {
        Preferred = device;
        Enabled = true;
        attemptedWhilePresent = false;
    }

    public void Disable()
    {
        Preferred = null;
        Enabled = false;
        attemptedWhilePresent = false;
    }

    public void ListenerRestarted() => attemptedWhilePresent = false;

    public void MarkStarted() => attemptedWhilePresent = true;

    /// <summary>
    /// A preference is physical, not an exact device identifier. Accessory-mode devices match
    /// by their USB instance only.
    /// The serial number stays authoritative for ordinary devices, which can share a PID.
    /// </summary>
    public static bool Matches(Device approved, Device candidate)
    {
        // If the candidate is an accessory, only the Id counts. If only the approved device is,
        // the Id must match and the candidate must pass the device class check. Otherwise vendor
        // and product must match, then the serial decides, or the Id when the approved serial is
        // empty.
        var approvedAccessory = approved.Vendor == UsbAccessoryProtocol.GoogleVendor &&
            UsbAccessoryProtocol.IsApprovedAccessoryProduct(approved.Product);
        var candidateAccessory = candidate.Vendor == UsbAccessoryProtocol.GoogleVendor &&
            UsbAccessoryProtocol.IsApprovedAccessoryProduct(candidate.Product);
        if (candidateAccessory) return candidate.Id == approved.Id;

        if (approvedAccessory)
        {
            return candidate.Id == approved.Id && UsbAccessoryProtocol.IsCandidateDeviceClass(candidate.Vendor);
        }

        if (candidate.Vendor != approved.Vendor || candidate.Product != approved.Product) return false;
        return string.IsNullOrEmpty(approved.Serial) ? candidate.Id == approved.Id :
            candidate.Serial == approved.Serial;
    }

    /// <summary>
    /// True when a choice is ambiguous or unresolved. With two devices and no preference it is
    /// true. With a preference that matches none or both of them it is also true.
    /// </summary>
    public bool NeedsSelection(IReadOnlyList<Device> devices) =>
        Enabled && devices.Count > 0 &&
        (Preferred is null ? devices.Count > 1 : devices.Count(d => Matches(Preferred, d)) != 1);

    public Device? Next(IReadOnlyList<Device> devices, bool listenerReady, bool running, bool busyWithOtherDevice)
    {
        if (!Enabled) return null;
        // With no preference, the only connected device is adopted, but only when the listener is
        // ready and idle. With two devices nothing is adopted.
        Preferred ??= listenerReady && !running && !busyWithOtherDevice && devices.Count == 1 ? devices[0] : null;
        if (Preferred is null) return null;
        var matches = devices.Where(d => Matches(Preferred, d)).ToArray();
        // When no device matches, the latch is cleared, so the next time the device is plugged in
        // it will be tried again.
        if (matches.Length != 1) { if (matches.Length == 0) attemptedWhilePresent = false; return null; }
        if (!listenerReady || running || busyWithOtherDevice || attemptedWhilePresent) return null;
        attemptedWhilePresent = true;
        // A non-accessory match replaces the stored preference with the fresh record. An accessory
        // match keeps the original preference.
        if (matches[0].Vendor != UsbAccessoryProtocol.GoogleVendor ||
            !UsbAccessoryProtocol.IsApprovedAccessoryProduct(matches[0].Product))
        {
            Preferred = matches[0];
        }
        return Preferred;
    }
}
