/*
 * Describes one graphics adapter; every field is nullable and defaults to null.
 */
namespace DriverPilot;

public record GpuDetails(string? Name = null, string? PnpId = null, string? DriverVersion = null, long? VramBytes = null);
