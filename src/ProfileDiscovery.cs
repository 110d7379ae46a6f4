/*
 * Lists Plug and Play devices through WMI, keeps those whose names contain a relevant term, and
 * summarizes three Bluetooth profiles from that list. A profile's state pairs a flag, true when
 * any matching device reports status OK, with every matching device. A WMI failure returns the
 * devices gathered so far with the error message and no profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Continuum.Native;

internal static class ProfileDiscovery {
  /// <summary>
  /// Matched as case-insensitive substrings of the device name.
  /// </summary>
  private static readonly string[] Relevant = ["iphone", "hands-free", "map mas", "phonebook access"];

  public static object Capture() {
    var devices = new List<PnpDevice>();
    try {
      using var searcher = new ManagementObjectSearcher("SELECT Name, Status, PNPDeviceID, Service FROM Win32_PnPEntity WHERE Name IS NOT NULL");
      using var results = searcher.Get();
      // Each ManagementObject is disposed at the end of its own iteration.
      foreach (ManagementObject item in results) using (item) {
        var name = Convert.ToString(item["Name"]) ?? "";
        if (!Relevant.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase))) continue;
        devices.Add(new PnpDevice(name, Convert.ToString(item["Status"]) ?? "Unknown", Convert.ToString(item["PNPDeviceID"]) ?? "", Convert.ToString(item["Service"])));
      }
    } catch (Exception error) {
      return new { status = "Running", mode = "native", error = error.Message, devices };
    }
    // For example, a "Hands-Free" device whose status is "Error" appears in the device array but
    // leaves the flag false.
    ProfileState state(string term) {
      return new ProfileState(devices.Any(x => x.Name.Contains(term, StringComparison.OrdinalIgnoreCase) && x.Status.Equals("OK", StringComparison.OrdinalIgnoreCase)), devices.Where(d => d.Name.Contains(term, StringComparison.OrdinalIgnoreCase)).ToArray());
    }
    return new { status = "Running", mode = "native", capturedAt = DateTimeOffset.UtcNow, devices, profiles = new { handsFree = state("Hands-Free"), mapMas = state("MAP MAS"), phonebook = state("Phonebook Access") } };
  }
}
