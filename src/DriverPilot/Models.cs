/*
 * Plain data holders: two immutable row records and a mutable Preferences object whose two flags
 * default to true and whose string sets start empty; Rules.ShouldNotify reads Ignored and
 * Notified.
 */
namespace DriverPilot;
using System.Collections.Generic;

public record UpdateRow(string Id, string Title, string Manufacturer, string Class, string Date, string Status);
public record HistoryRow(string Time,string Action,string Detail);
public class Preferences
{
    public bool Monitor{get;set;}=true;
    public bool Notify{get;set;}=true;
    public HashSet<string> Ignored{get;set;}=new();
    public HashSet<string> Notified{get;set;}=new();
    public HashSet<string> SeenEvents{get;set;}=new();
    public HashSet<string> ManufacturerNotified{get;set;}=new();
}
