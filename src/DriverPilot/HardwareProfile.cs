/*
 * Declares records describing the machine: system, board and BIOS identity, architecture, Windows
 * build and a portable flag, defaulting to empty or false, plus optional component details.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace DriverPilot;

public record HardwareProfile(
  string SystemManufacturer="",
  string SystemModel="",
  string BoardManufacturer="",
  string BoardModel="",
  string BoardRevision="",
  string BiosVersion="",
  string BiosDate="",
  string Architecture="",
  string WindowsBuild="",
  bool IsPortable=false);
public record HardwareDetails(CpuDetails? Cpu=null,MemoryDetails? Memory=null,List<GpuDetails>? Gpus=null,List<string>? NvidiaSmi=null,StorageDetails? Storage=null,PlatformDetails? Platform=null);
