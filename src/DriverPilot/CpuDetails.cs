/*
 * Holds optional processor core, thread and clock figures, each defaulting to null.
 */
namespace DriverPilot;

public record CpuDetails(int? Cores = null, int? Threads = null, int? MaxClockMhz = null);
