/*
 * Holds one logged tool action: its time, tool, status and result.
 */
namespace DriverPilot;
public record AiAction(DateTime Time,string Tool,string Status,string Result);
