/*
 * Queries the Windows phone-call APIs for the current call state, for Bluetooth phone-line
 * transport devices and for dialable phone lines, and returns anonymous objects for the caller to
 * serialize. DiscoverAsync only reads each transport's state. RegisterAndEnumerateAsync requests
 * access, registers the app, connects each device, and then lists lines through a PhoneCallStore
 * line watcher. DialAsync runs the same line listing with a shorter wait and dials on the first
 * Bluetooth line that can dial. A failure on one device becomes an entry carrying its HRESULT and
 * message, so the remaining devices are still processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Calls;
using Windows.Devices.Enumeration;

namespace Continuum.Native;

internal static class PhoneTransportBroker {
  public static object GetCallStatus() {
    // Incoming takes precedence over active: if both are true, state is "incoming".
    var incoming = PhoneCallManager.IsCallIncoming;
    var active = PhoneCallManager.IsCallActive;
    return new {
      state = incoming ? "incoming" : (active ? "active" : "idle"),
      incoming,
      active,
      source = "windows-phone-call-manager",
      capturedAt = DateTimeOffset.UtcNow
    };
  }

  public static async Task<object> DiscoverAsync() {
    var selector = PhoneLineTransportDevice.GetDeviceSelector(PhoneLineTransport.Bluetooth);
    var devices = await DeviceInformation.FindAllAsync(selector);
    var result = new List<object>();
    foreach (var device in devices) {
      try {
        var transport = PhoneLineTransportDevice.FromId(device.Id);
        result.Add(new {
          name = device.Name,
          deviceId = device.Id,
          isRegistered = transport.IsRegistered(),
          transport = transport.Transport.ToString(),
          audioRoutingStatus = transport.AudioRoutingStatus.ToString()
        });
      } catch (Exception error) {
        // HResult is printed as eight hex digits of its two's-complement form, e.g. -2147024891
        // becomes 0x80070005.
        result.Add(new { name = device.Name, deviceId = device.Id, error = $"0x{error.HResult:X8}: {error.Message}" });
      }
    }
    return new { radioOn = true, count = result.Count, devices = result };
  }

  /// <summary>
  /// Runs access, registration and connection in order for each device; every device yields one
  /// entry, tagged with the step that failed if there was a failure.
  /// </summary>
  public static async Task<object> RegisterAndEnumerateAsync() {
    var selector = PhoneLineTransportDevice.GetDeviceSelector(PhoneLineTransport.Bluetooth);
    var devices = await DeviceInformation.FindAllAsync(selector);
    var results = new List<object>();
    foreach (var device in devices) {
      try {
        var transport = PhoneLineTransportDevice.FromId(device.Id);
        string? accessStatus = null;
        try {
          var access = await transport.RequestAccessAsync();
          accessStatus = access.ToString();
        } catch (Exception error) {
          results.Add(new { name = device.Name, deviceId = device.Id, step = "request-access", error = $"0x{error.HResult:X8}: {error.Message}" });
          // A failed access request skips registration and connecting for this device.
          continue;
        }
        try {
          // The status is compared by enum name, and RegisterApp runs only when access is Allowed
          // and the app is not already registered; otherwise the code still goes on to connect.
          if (string.Equals(accessStatus, nameof(DeviceAccessStatus.Allowed), StringComparison.OrdinalIgnoreCase) && !transport.IsRegistered()) {
            transport.RegisterApp();
          }
        } catch (Exception error) {
          results.Add(new { name = device.Name, deviceId = device.Id, accessStatus, step = "register-app", error = $"0x{error.HResult:X8}: {error.Message}" });
          continue;
        }
        try {
          // Read before connecting, so it reflects the outcome of the registration step above.
          var isRegistered = transport.IsRegistered();
          var connected = await transport.ConnectAsync();
          results.Add(new {
            name = device.Name,
            deviceId = device.Id,
            accessStatus,
            isRegistered,
            connectStatus = connected.ToString()
          });
        } catch (Exception error) {
          // If IsRegistered throws here, this entry is never added, and the outer catch records
          // the device as an "open-device" failure instead.
          results.Add(new {
            name = device.Name,
            deviceId = device.Id,
            accessStatus,
            isRegistered = transport.IsRegistered(),
            step = "connect",
            error = $"0x{error.HResult:X8}: {error.Message}"
          });
        }
      } catch (Exception error) {
        results.Add(new { name = device.Name, deviceId = device.Id, step = "open-device", error = $"0x{error.HResult:X8}: {error.Message}" });
      }
    }
    PhoneCallStore? store;
    try {
      store = await PhoneCallManager.RequestStoreAsync();
    } catch (Exception error) {
      // A store failure still returns the per-device results, with an empty line list.
      return new { devices = results, lines = Array.Empty<object>(), storeError = $"0x{error.HResult:X8}: {error.Message}" };
    }
    var watcher = store.RequestLineWatcher();
    var lineIds = new List<Guid>();
    // Asynchronous continuations keep the awaiting code from running inline on the watcher's event
    // thread.
    var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    watcher.LineAdded += (_, args) => lineIds.Add(args.LineId);
    watcher.EnumerationCompleted += (_, _) => completed.TrySetResult(true);
    // Whichever of completion or stop fires first decides the result; TrySetResult ignores the
    // later one.
    watcher.Stopped += (_, _) => completed.TrySetResult(false);
    watcher.Start();
    // The timeout is swallowed, so after 12 seconds the method proceeds with whatever lines have
    // been reported so far.
    try { await completed.Task.WaitAsync(TimeSpan.FromSeconds(12)); } catch (TimeoutException) { }
    watcher.Stop();
    var lines = new List<object>();
    // Distinct opens each reported line id only once.
    foreach (var id in lineIds.Distinct()) {
      var line = await PhoneLine.FromIdAsync(id);
      if (line is not null) lines.Add(new { id, displayName = line.DisplayName, networkName = line.NetworkName, canDial = line.CanDial, transport = line.Transport.ToString() });
    }
    return new { devices = results, lines };
  }

  public static async Task<object> DialAsync(string number) {
    // Empty or whitespace-only numbers are rejected before the call store is requested.
    if (string.IsNullOrWhiteSpace(number)) throw new MapSendException("invalid_number", "Enter a phone number first.");
    var store = await PhoneCallManager.RequestStoreAsync();
    var watcher = store.RequestLineWatcher();
    var lineIds = new List<Guid>();
    var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    watcher.LineAdded += (_, args) => lineIds.Add(args.LineId);
    watcher.EnumerationCompleted += (_, _) => completed.TrySetResult(true);
    watcher.Stopped += (_, _) => completed.TrySetResult(false);
    watcher.Start();
    // The wait is 8 seconds here, compared with 12 seconds during enumeration.
    try { await completed.Task.WaitAsync(TimeSpan.FromSeconds(8)); } catch (TimeoutException) { }
    watcher.Stop();
    foreach (var id in lineIds.Distinct()) {
      var line = await PhoneLine.FromIdAsync(id);
      // The first qualifying line in reported order is used; the number is passed as both the
      // dialed number and the display name.
      if (line is not null && line.CanDial && line.Transport == PhoneLineTransport.Bluetooth) {
        var result = await line.DialWithResultAsync(number, number);
        return new { dialStatus = result.DialCallStatus.ToString(), number, source = "windows-phone-line" };
      }
    }
    // Also reached when the wait timed out before any line was reported.
    throw new MapSendException("no_dial_line", "Windows has not granted PHONEXA access to the iPhone call-control line.");
  }
}
