/*
 * Optional platform readings; each one stays null unless supplied.
 */
namespace DriverPilot;

public record PlatformDetails(string FirmwareType = null, int? SecureBoot = null,
    string PowerPlanId = null, int? HwSchMode = null, double? UptimeHours = null);
