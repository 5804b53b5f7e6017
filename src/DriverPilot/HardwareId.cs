/*
 * Parses a device instance ID into bus, vendor, product and optional subsystem IDs; only the PCI
 * and USB forms succeed, and anything else gives null.
 */
using System.Text.RegularExpressions;

namespace DriverPilot;

public sealed record HardwareId(string Bus, string VendorId, string ProductId, string SubsystemId)
{
    public static HardwareId Parse(string instanceId)
    {
        if (instanceId is null || instanceId.Length > 512) return null;
        // Each ID must be followed by &, a backslash or the end of the string; case is ignored on
        // input, but the results are upper-cased.
        var pci = Regex.Match(instanceId, @"\APCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})(?:&SUBSYS_([0-9A-F]{8}))?(?=&|\\|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (pci.Success)
        {
            // A SUBSYS_ part the pattern could not capture, such as one with fewer than eight hex
            // digits, rejects the whole ID instead of dropping the subsystem.
            if (instanceId.Contains("&SUBSYS_", StringComparison.OrdinalIgnoreCase) && !pci.Groups[3].Success) return null;
            return new("pci", pci.Groups[1].Value.ToUpperInvariant(), pci.Groups[2].Value.ToUpperInvariant(),
                pci.Groups[3].Success ? pci.Groups[3].Value.ToUpperInvariant() : null);
        }
        var usb = Regex.Match(instanceId, @"\AUSB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?=&|\\|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return usb.Success ? new("usb", usb.Groups[1].Value.ToUpperInvariant(), usb.Groups[2].Value.ToUpperInvariant(), null) : null;
    }
}
