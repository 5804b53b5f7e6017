/*
 * Holds one disk's model and firmware strings with a numeric capacity.
 */
namespace DriverPilot;

public record FirmwareDisk(string Model, string Firmware, double CapacityGB);
