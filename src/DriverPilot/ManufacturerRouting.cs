/*
 * Chooses a vendor support route from the manufacturer and model strings in a HardwareProfile.
 * Detect normalizes both vendor names, picks the system or the mainboard as the identity, and
 * hands off to that vendor's PortalModule, or returns an "Unbekannt" route when no module matches.
 * Only one MSI board gets a model-specific page.
 */
using System.Text.RegularExpressions;

namespace DriverPilot;

public interface IManufacturerModule
{
    string Vendor { get; }
    ManufacturerRoute Detect(HardwareProfile profile, bool systemIdentity);
}

public record ManufacturerRoute(string Vendor, string Model, string SourceUrl, string BiosGuideUrl, bool ExactModelVerified, bool IsOem, string Reason);

public static class ManufacturerRouting
{
    private static string Clean(string value) => Regex.Replace(value ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// Treats blank text and common firmware filler as no value; the trailing dot is dropped first,
    /// so "To Be Filled By O.E.M." matches.
    /// </summary>
    internal static bool Placeholder(string value)
    {
        var v = Clean(value).TrimEnd('.').ToUpperInvariant();
        return v is "UNKNOWN" or "NONE" or "N/A" or "DEFAULT STRING" or "NOT APPLICABLE" or "SYSTEM PRODUCT NAME" or "SYSTEM MANUFACTURER" or "SYSTEM MODEL" or "TO BE FILLED BY O.E.M" or "";
    }

    /// <summary>
    /// Maps known spellings to one canonical name after collapsing whitespace and trimming a
    /// trailing dot, so "Dell Inc." becomes "Dell"; any other input gives an empty string.
    /// </summary>
    public static string NormalizeVendor(string value) => Clean(value).TrimEnd('.').ToUpperInvariant() switch
    {
        "ASUS" or "ASUSTEK COMPUTER INC" or "ASUSTEK COMPUTER INCORPORATED" => "ASUS",
        "MSI" or "MICRO-STAR INTERNATIONAL CO., LTD" or "MICRO-STAR INTERNATIONAL CO.,LTD" => "MSI",
        "GIGABYTE" or "GIGABYTE TECHNOLOGY CO., LTD" => "Gigabyte",
        "ASROCK" or "ASROCK INC" => "ASRock",
        "DELL" or "DELL INC" or "DELL COMPUTER CORPORATION" => "Dell",
        "HP INC" or "HP" or "HEWLETT-PACKARD" or "HEWLETT PACKARD" => "HP",
        "LENOVO" => "Lenovo",
        "ACER" or "ACER INCORPORATED" => "Acer",
        _ => ""
    };

    /// <summary>
    /// Lookup is an exact match on Vendor against NormalizeVendor output, so these names must equal
    /// its canonical results.
    /// </summary>
    private static readonly IManufacturerModule[] Modules =
    [
        new PortalModule("ASUS", "https://www.asus.com/support/download-center/"),
        new PortalModule("MSI", "https://www.msi.com/support"),
        new PortalModule("Gigabyte", "https://www.gigabyte.com/Support"),
        new PortalModule("ASRock", "https://www.asrock.com/support/"),
        new PortalModule("Dell", "https://www.dell.com/support/home/"),
        new PortalModule("HP", "https://support.hp.com/drivers"),
        new PortalModule("Lenovo", "https://pcsupport.lenovo.com/"),
        new PortalModule("Acer", "https://www.acer.com/support/drivers-and-manuals")
    ];

    private static bool IsCarbon(string model) => model.Equals("MPG X670E CARBON WIFI", StringComparison.OrdinalIgnoreCase) || model.Equals("MPG X670E CARBON WIFI (MS-7D70)", StringComparison.OrdinalIgnoreCase);

    public static ManufacturerRoute Detect(HardwareProfile profile)
    {
        // A null profile becomes all-empty fields, which leads to the unknown-vendor route.
        profile ??= new HardwareProfile("", "", "", "", "", "", "", "", "", false);
        var system = NormalizeVendor(profile.SystemManufacturer);
        var board = NormalizeVendor(profile.BoardManufacturer);
        // Models also count as the same when the board is the MSI Carbon and the system model is
        // only its MS-7D70 code.
        bool sameModel = Clean(profile.SystemModel).Equals(Clean(profile.BoardModel), StringComparison.OrdinalIgnoreCase)
            || (board == "MSI" && IsCarbon(Clean(profile.BoardModel)) && Clean(profile.SystemModel).Equals("MS-7D70", StringComparison.OrdinalIgnoreCase));
        // Portables and the four OEM brands always route by system; otherwise the system wins only
        // if a real system maker differs from the board vendor or a real system model differs from
        // the board model. For example, ASUS for both makers with model "System Product Name"
        // routes by board. An unrecognized, non-placeholder system maker normalizes to "" and so
        // differs from the board vendor, which leads to the unknown route.
        bool systemIdentity = profile.IsPortable || system is "Dell" or "HP" or "Lenovo" or "Acer"
            || (!Placeholder(profile.SystemManufacturer) && (system != board || (!Placeholder(profile.SystemModel) && !sameModel)));
        string vendor = systemIdentity ? system : board;
        var module = Modules.FirstOrDefault(m => m.Vendor == vendor);
        // The fallback keeps the chosen model text, leaves both URLs empty and sets IsOem from
        // systemIdentity.
        return module?.Detect(profile, systemIdentity)
            ?? new ManufacturerRoute("Unbekannt", Clean(systemIdentity ? profile.SystemModel : profile.BoardModel), "", "", false, systemIdentity, "Nicht unterstützt / Zuordnung offen: Hersteller unbekannt oder Platzhalter. Exaktes System-/Mainboardmodell und Revision manuell identifizieren; keine Quelle oder Aktualität geraten.");
    }

    private sealed record PortalModule(string Vendor, string Portal) : IManufacturerModule
    {
        public ManufacturerRoute Detect(HardwareProfile profile, bool systemIdentity)
        {
            string model = Clean(systemIdentity ? profile.SystemModel : profile.BoardModel);
            // The model page applies only when routing by board; the same MSI model reported as
            // the system model gets the general portal, which also serves as the BIOS guide.
            bool carbon = !systemIdentity && Vendor == "MSI" && IsCarbon(model);
            string src = carbon ? "https://www.msi.com/Motherboard/MPG-X670E-CARBON-WIFI/support" : Portal;
            return new ManufacturerRoute(Vendor, model, src, carbon ? "https://www.msi.com/support/technical_details/MB_BIOS_Update" : src,
                carbon, systemIdentity, carbon
                    ? "Bekannte MSI-Modellzuordnung; BIOS-Version weiterhin manuell prüfen."
                    : "Manuelles offizielles Herstellerportal. Exaktes Modell und Revision nicht verifiziert; kein getesteter modellgenauer Support und kein Versionsvergleich.");
        }
    }
}
