/*
 * Builds a point-in-time snapshot of paired Bluetooth devices whose names contain "iPhone", with
 * connection state and a battery percentage for each. A WMI query runs first and sets one USB flag
 * that every row shares. Classic devices are then listed, and each one is opened and given a
 * battery value from the AEP property, then the GATT helper, then the hands-free client when
 * connected. LE devices whose names are not in the classic list follow, using only the first two
 * battery sources. Each device becomes an anonymous row, and the rows are returned with a UTC
 * timestamp.
 */
using System.Management;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace Continuum.Native;

/// <summary>
/// Captures point-in-time connection state AND battery level for paired Bluetooth
/// iPhones on Windows, used to power smart-switching in the main app and to populate
/// the per-peripheral battery displays in the GUI.
///
/// Battery sources are tried in order until one yields a value:
///
/// 1. <c>System.Devices.BatteryLife</c> — the consolidated device-level percentage
///    Windows exposes through the AEP device properties.
///
/// 2. GATT Battery Service (0x180F) → Battery Level (0x2A19) — for peripherals that
///    advertise BLE Battery Service.
///
/// 3. The hands-free battery report, for connected classic devices only.
/// </summary>
internal static class BluetoothConnectionProbe
{
    /// <summary>
    /// These keys are requested with each DeviceInformation so that the Read helpers can find them
    /// in info.Properties; a key missing from that bag gives false from ReadBoolean and null from
    /// the other two helpers.
    /// </summary>
    private static readonly string[] Properties =
    [
        "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired",
        "System.Devices.BatteryLife",
        "System.Devices.BatteryPlusCharging",
    ];

    public static async Task<object> CaptureAsync()
    {
        // Worked out once per capture and applied to every row; it stays false when the WMI query
        // throws, because the catch drops the exception.
        var appleUsbAttached = false;
        try
        {
            // The backslash is doubled for C# and again for the WQL LIKE escape, so the pattern
            // matches any PNPDeviceID that begins with the USB prefix, with % matching the rest.
            using var searcher = new ManagementObjectSearcher(
                "SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID_05AC&PID_12%'"
            );
            appleUsbAttached = searcher.Get().Cast<ManagementObject>().Any();
        }
        catch
        {
        }

        // Classic Bluetooth (BR/EDR) paired devices.
        var devices = await DeviceInformation.FindAllAsync(
            BluetoothDevice.GetDeviceSelectorFromPairingState(true),
            Properties
        );
        // Classic and LE rows differ only in that LE rows add source and always report paired as
        // true.
        var rows = new List<object>();

        // The filter is a case-insensitive substring match, so "MY IPHONE" passes.
        foreach (var info in devices.Where(d => d.Name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)))
        {
            // If FromIdAsync throws, device stays null, error keeps the formatted HResult, and
            // every use of device below goes through null checks.
            BluetoothDevice? device = null;
            string? error = null;
            try
            {
                device = await BluetoothDevice.FromIdAsync(info.Id);
            }
            catch (Exception ex)
            {
                // X8 prints the HResult as eight upper-case hex digits, so -2147024891 becomes
                // 0x80070005.
                error = $"0x{ex.HResult:X8}: {ex.Message}";
            }

            // Windows' consolidated AEP battery property. Always preferred.
            var battery = ReadInteger(info, "System.Devices.BatteryLife");

            // GATT Battery Level fallback when the consolidated property is missing.
            if (!battery.HasValue)
            {
                try
                {
                    // The GATT helper matches LE devices by name rather than id, so a classic
                    // entry reaches its LE counterpart only when the names are equal, ignoring
                    // case; any exception here leaves battery null.
                    battery = await ReadGattBatteryLevelAsync(info.Name);
                }
                catch
                {
                }
            }

            // Hands-free battery report, only for a connected device.
            if (
                !battery.HasValue
                && (device?.ConnectionStatus == BluetoothConnectionStatus.Connected
                    || ReadBoolean(info, "System.Devices.Aep.IsConnected"))
            )
            {
                try
                {
                    // Runs only when both earlier sources gave nothing and either the live status
                    // or the AEP IsConnected flag reports a connection; the address passed is null
                    // when the device could not be opened.
                    battery = await HfpCallClient.ReadBatteryLevelAsync(device?.BluetoothAddress);
                }
                catch
                {
                }
            }

            // batteryPlusCharging is true when the property is true or the USB flag is set;
            // transport is "usb" first, then "wireless-report" only when the property is
            // explicitly true, and otherwise null.
            rows.Add(
                new
                {
                    name = info.Name,
                    id = info.Id,
                    paired = ReadBoolean(info, "System.Devices.Aep.IsPaired"),
                    connected = device?.ConnectionStatus == BluetoothConnectionStatus.Connected
                        || ReadBoolean(info, "System.Devices.Aep.IsConnected"),
                    connectionStatus =
                        device?.ConnectionStatus.ToString() ?? "Unavailable",
                    deviceAddress = device is null
                        ? null
                        : device.BluetoothAddress.ToString("X12"),
                    battery,
                    batteryPlusCharging =
                        (ReadNullableBoolean(info, "System.Devices.BatteryPlusCharging")
                            ?? false) || appleUsbAttached,
                    transport = appleUsbAttached
                        ? "usb"
                        : ReadNullableBoolean(info, "System.Devices.BatteryPlusCharging") == true
                            ? "wireless-report"
                            : null,
                    hfpReported = appleUsbAttached,
                    error,
                }
            );
            // Disposal waits until the row is built, because the row reads ConnectionStatus and
            // BluetoothAddress from the device.
            device?.Dispose();
        }

        // Bluetooth LE paired devices that were not already reported as classic devices.
        var le = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
            Properties
        );
        // Names are compared, not ids, so an LE device named like any classic entry is skipped
        // even if it is a different device.
        foreach (var info in le.Where(d =>
            d.Name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
            && !devices.Any(classic =>
                classic.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))
        ))
        {
            BluetoothLEDevice? device = null;
            string? error = null;
            try
            {
                device = await BluetoothLEDevice.FromIdAsync(info.Id);
            }
            catch (Exception ex)
            {
                error = $"0x{ex.HResult:X8}: {ex.Message}";
            }

            // The LE path has no hands-free fallback, only the AEP property and then GATT.
            var battery = ReadInteger(info, "System.Devices.BatteryLife");
            if (!battery.HasValue)
            {
                try
                {
                    battery = await ReadGattBatteryLevelAsync(info.Name);
                }
                catch
                {
                }
            }

            rows.Add(
                new
                {
                    name = info.Name,
                    id = info.Id,
                    paired = true,
                    connected = device?.ConnectionStatus == BluetoothConnectionStatus.Connected
                        || ReadBoolean(info, "System.Devices.Aep.IsConnected"),
                    connectionStatus =
                        device?.ConnectionStatus.ToString() ?? "Unavailable",
                    deviceAddress = device is null
                        ? null
                        : device.BluetoothAddress.ToString("X12"),
                    battery,
                    batteryPlusCharging =
                        (ReadNullableBoolean(info, "System.Devices.BatteryPlusCharging")
                            ?? false) || appleUsbAttached,
                    transport = appleUsbAttached
                        ? "usb"
                        : ReadNullableBoolean(info, "System.Devices.BatteryPlusCharging") == true
                            ? "wireless-report"
                            : null,
                    hfpReported = appleUsbAttached,
                    source = "bluetooth-le",
                    error,
                }
            );
            device?.Dispose();
        }

        // observedAt is taken after all probing finishes, so it marks the end of the capture.
        return new { observedAt = DateTimeOffset.UtcNow, peripherals = rows };
    }

    private static bool ReadBoolean(DeviceInformation info, string key)
    {
        // Missing, non-bool and false values all give false; ReadNullableBoolean exists to tell a
        // missing value apart from false.
        return info.Properties.TryGetValue(key, out var value) && value is bool boolean && boolean;
    }

    private static bool? ReadNullableBoolean(DeviceInformation info, string key)
    {
        if (info.Properties.TryGetValue(key, out var value) && value is bool boolean)
        {
            return boolean;
        }

        return null;
    }

    private static int? ReadInteger(DeviceInformation info, string key)
    {
        if (!info.Properties.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        try
        {
            // Convert.ToInt32 accepts numeric types and numeric strings, and the result is clamped
            // so 130 gives 100 and -5 gives 0; an unconvertible or overflowing value gives null.
            return Math.Clamp(Convert.ToInt32(value), 0, 100);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the standard BLE Battery Service (0x180F) Battery Level (0x2A19)
    /// from paired LE devices that match the given name, returning the first value
    /// that is read successfully.
    /// </summary>
    private static async Task<int?> ReadGattBatteryLevelAsync(string deviceName)
    {
        // Paired LE devices are listed again on every call, with no extra properties requested.
        var le = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)
        );
        foreach (var item in le.Where(item =>
            item.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase)
        ))
        {
            var ble = await BluetoothLEDevice.FromIdAsync(item.Id);

            if (ble is null) continue;

            try
            {
                // Uncached asks the device itself instead of the cache; after four seconds
                // WaitAsync throws TimeoutException, which the catch below takes as a move to the
                // next device without cancelling the request.
                var svcResult = await ble.GetGattServicesForUuidAsync(
                        GattServiceUuids.Battery,
                        BluetoothCacheMode.Uncached
                    )
                    .AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(4));
                // continue still passes through the finally, so ble is disposed.
                if (svcResult.Status != GattCommunicationStatus.Success) continue;

                foreach (var service in svcResult.Services)
                {
                    try
                    {
                        // A timeout here passes through the service finally to the outer catch,
                        // which drops the remaining services of this device.
                        var charResult = await service
                            .GetCharacteristicsForUuidAsync(
                                GattCharacteristicUuids.BatteryLevel,
                                BluetoothCacheMode.Uncached
                            )
                            .AsTask()
                            .WaitAsync(TimeSpan.FromSeconds(4));
                        if (charResult.Status != GattCommunicationStatus.Success) continue;

                        foreach (var characteristic in charResult.Characteristics)
                        {
                            var readResult =
                                await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached)
                                    .AsTask()
                                    .WaitAsync(TimeSpan.FromSeconds(4));
                            if (
                                readResult.Status != GattCommunicationStatus.Success
                                || readResult.Value.Length == 0
                            )
                            {
                                continue;
                            }

                            using var reader = DataReader.FromBuffer(readResult.Value);
                            // Only the first byte is read, and the clamp turns a byte such as 255
                            // into 100; returning from here still runs both finally blocks.
                            return Math.Clamp((int)reader.ReadByte(), 0, 100);
                        }
                    }
                    finally
                    {
                        // Each service is disposed after its characteristics have been tried,
                        // including when a value is returned.
                        service.Dispose();
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                ble.Dispose();
            }
        }

        // Reached when no name matches or every read fails, returns an empty value or times out;
        // exceptions other than TimeoutException reach the caller instead.
        return null;
    }
}
