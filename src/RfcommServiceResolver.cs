/*
 * Finds an RFCOMM service for a MAP or PBAP UUID on a paired iPhone by trying sources in order: an
 * explicitly selected address, paired classic devices named like an iPhone, the Windows Bluetooth
 * registry cache, and finally (unless forceFresh) any service node matching the UUID. Every WinRT
 * call goes through WithTimeoutAsync against one shared RecoveryDeadline, so later stages get
 * whatever time earlier ones left. A failure on one candidate is recorded and skipped.
 * MapSendException and the wrapped HRESULT from DiscoverAsync propagate. A returned
 * ResolvedRfcommService owns the device and service handles; all other handles are disposed here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Microsoft.Win32;

namespace Continuum.Native;

internal static class RfcommServiceResolver
{
    /// <summary>
    /// Awaits a WinRT operation for at most the given seconds, or the deadline's Slice of that span
    /// when a deadline is passed. On timeout the operation is cancelled and the TimeoutException is
    /// rethrown.
    /// </summary>
    internal static async Task<T> WithTimeoutAsync<T>(
        Windows.Foundation.IAsyncOperation<T> operation,
        int seconds,
        RecoveryDeadline? deadline = null)
    {
        var task = operation.AsTask();
        try
        {
            return await task.WaitAsync(deadline?.Slice(TimeSpan.FromSeconds(seconds))
                ?? TimeSpan.FromSeconds(seconds));
        }
        catch (TimeoutException)
        {
            // Cancel may throw if the operation already finished; that is ignored so the timeout
            // still surfaces.
            try { operation.Cancel(); } catch { }
            // A result that arrives after the timeout has no receiver, so this continuation
            // disposes it. That covers an IDisposable result and each service inside an
            // RfcommDeviceServicesResult.
            _ = task.ContinueWith(completed =>
            {
                if (completed.Status == TaskStatus.RanToCompletion && completed.Result is IDisposable disposable)
                    disposable.Dispose();
                if (completed.Status == TaskStatus.RanToCompletion &&
                    completed.Result is RfcommDeviceServicesResult slow)
                    foreach (var service in slow.Services) service.Dispose();
                // Reading Exception marks a faulted late task as observed, so it is not reported
                // as an unobserved exception.
                _ = completed.Exception;
            }, TaskScheduler.Default);
            throw;
        }
    }

    /// <summary>
    /// Queries one device for the service ID in the given cache mode and wraps the first service
    /// found. It returns null for soft failures, so the caller can try another mode or device.
    /// </summary>
    private static async Task<ResolvedRfcommService?> DiscoverAsync(
        BluetoothDevice device,
        RfcommServiceId serviceId,
        BluetoothCacheMode cacheMode,
        int timeoutSeconds,
        RecoveryDeadline deadline,
        string profile)
    {
        try
        {
            var fetch = await DiscoveryDiagnostics.ObserveAsync(
                profile,
                cacheMode == BluetoothCacheMode.Cached ? "sdp-cache" : "sdp-fresh",
                () => WithTimeoutAsync(device.GetRfcommServicesForIdAsync(serviceId,
                    cacheMode), timeoutSeconds, deadline),
                result => result.Error.ToString(),
                deadline: deadline,
                count: result => result.Services.Count);
            if (fetch.Error != BluetoothError.Success)
            {
                // Services returned alongside an error are disposed before the error is acted on.
                foreach (var candidate in fetch.Services) candidate.Dispose();
                // These errors are settings or policy conditions that retrying will not change.
                // They become a MapSendException with a code such as
                // "map_discovery_disabledbyuser".
                if (fetch.Error is BluetoothError.DisabledByPolicy or
                    BluetoothError.NotSupported or
                    BluetoothError.DisabledByUser or
                    BluetoothError.ConsentRequired or
                    BluetoothError.TransportNotSupported)
                    throw new MapSendException($"{profile}_discovery_{fetch.Error.ToString().ToLowerInvariant()}",
                        $"Windows Bluetooth service discovery returned {fetch.Error}. " +
                        "This is separate from the iPhone's notification permission.");
                return null;
            }
            // With three services, the first is wrapped and the other two are disposed.
            var service = fetch.Services.FirstOrDefault();
            foreach (var candidate in fetch.Services.Skip(1)) candidate.Dispose();
            return service == null ? null : new ResolvedRfcommService(device, service);
        }
        catch (MapSendException)
        {
            // Rethrown before the general catch, so a policy error is neither recorded as a
            // Windows error nor turned into null.
            throw;
        }
        catch (Exception error)
        {
            TransportDiagnostics.Record(profile, "sdp-failure",
                error is TimeoutException ? "timeout" : "windows-error",
                TransportRecoveryPolicy.NativeHresult(error));
            // This one HRESULT is wrapped by TransportRecoveryPolicy and always propagates.
            if (error.HResult == unchecked((int)0x80070005))
                throw TransportRecoveryPolicy.Wrap(profile, error);
            // Once the shared deadline is spent, the exception propagates instead of returning
            // null and letting callers spend more time.
            if (deadline.Remaining <= TimeSpan.Zero) throw;
            return null;
        }
    }

    /// <summary>
    /// Reads the Windows Bluetooth device registry for at most one address. That address must
    /// belong to an iPhone whose name is among the paired BLE names and which has the service in
    /// its cached service list. A missing registry root or any exception yields an empty sequence
    /// and a recorded diagnostic.
    /// </summary>
    private static IEnumerable<ulong> CachedIPhoneAddresses(Guid serviceUuid,
        HashSet<string> pairedNames,
        string profile)
    {
        // The suffix is characters 4–7 of the 32-digit form; for 0000abcd-0000-… it is "abcd". It
        // is matched against the endings of the cached value names.
        var serviceSuffix = serviceUuid.ToString("N", CultureInfo.InvariantCulture)[4..8];
        var candidates = new List<CachedClassicDevice>();
        try
        {
            using var deviceRoot = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\BTHPORT\Parameters\Devices");
            if (deviceRoot == null)
            {
                TransportDiagnostics.Record(profile, "identity-cache", "unavailable");
                return Array.Empty<ulong>();
            }
            foreach (var childName in deviceRoot.GetSubKeyNames())
            {
                // Only subkeys named by exactly 12 hex digits are parsed as device addresses;
                // others are skipped.
                if (childName.Length != 12 || !ulong.TryParse(
                    childName, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out var address)) continue;
                using var child = deviceRoot.OpenSubKey(childName);
                if (child?.GetValue("COD") == null) continue;
                // Name is stored as bytes; trailing NULs are trimmed so the comparison with paired
                // names can match.
                var name = child.GetValue("Name") is byte[] bytes
                    ? System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0') : string.Empty;
                // pairedNames is built case-insensitive by ResolveAsync, so Contains here ignores
                // case.
                if (!name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                    !pairedNames.Contains(name)) continue;
                using var cachedServices = child.OpenSubKey("DynamicCachedServices");
                if (cachedServices == null || !cachedServices.GetValueNames()
                        .Any(value => value.EndsWith(serviceSuffix,
                            StringComparison.OrdinalIgnoreCase))) continue;
                // A missing or non-long LastConnected counts as 0 and sorts last.
                var lastConnected = child.GetValue("LastConnected") is long value ? value : 0L;
                candidates.Add(new CachedClassicDevice(address, lastConnected));
            }
        }
        catch (Exception error)
        {
            TransportDiagnostics.Record(profile, "identity-cache", "windows-error",
                TransportRecoveryPolicy.NativeHresult(error));
            return Array.Empty<ulong>();
        }
        // Sorts by most recent connection and keeps only the single newest address.
        return candidates.OrderByDescending(candidate => candidate.LastConnected)
            .Select(candidate => candidate.Address).Distinct().Take(1);
    }

    /// <summary>
    /// Returns a resolved service or null. It throws MapSendException for policy errors, or
    /// rethrows once the deadline runs out inside DiscoverAsync. forceFresh skips every cached SDP
    /// query and the final service-node stage.
    /// </summary>
    internal static async Task<ResolvedRfcommService?> ResolveAsync(
        Guid serviceUuid,
        bool forceFresh = false,
        RecoveryDeadline? deadline = null,
        ulong? selectedAddress = null)
    {
        // One 10-second budget by default, shared by every stage below.
        deadline ??= new RecoveryDeadline(TimeSpan.FromSeconds(10));
        var profile = serviceUuid == PbapContactClient.PbapPse
            ? "pbap" : "map";
        var serviceId = RfcommServiceId.FromUuid(serviceUuid);
        if (selectedAddress != null)
        {
            // With a selected address, only that device is tried, with one 6-second uncached query
            // and no fallback to the other stages.
            var selected = await DiscoveryDiagnostics.ObserveAsync(
                profile,
                "selected-handle",
                () => WithTimeoutAsync(BluetoothDevice.FromBluetoothAddressAsync(
                    selectedAddress.Value), 2, deadline),
                device => device == null ? "null-handle" : "opened",
                deadline: deadline);
            if (selected == null) return null;
            try
            {
                var selectedService = await DiscoverAsync(selected, serviceId,
                    BluetoothCacheMode.Uncached, 6, deadline, profile);
                // On success the device handle passes to the returned ResolvedRfcommService, so it
                // is not disposed.
                if (selectedService != null) return selectedService;
            }
            catch
            {
                selected.Dispose();
                throw;
            }
            selected.Dispose();
            return null;
        }
        // Paired classic devices are kept only if their name contains "iPhone", ignoring case.
        var classicCandidates = (await DiscoveryDiagnostics.ObserveAsync(
            profile,
            "classic-enumeration",
            () => WithTimeoutAsync(DeviceInformation.FindAllAsync(
                BluetoothDevice.GetDeviceSelectorFromPairingState(true)), 2, deadline),
            _ => "completed",
            deadline: deadline,
            count: items => items.Count))
            .Where(item => item.Name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)).ToArray();
        TransportDiagnostics.Record(profile, "classic-filter", "matched",
            candidateCount: classicCandidates.Length);
        // For each candidate, an uncached 4-second query runs first, then a 1-second cached query
        // unless forceFresh. The first service found wins.
        foreach (var candidate in classicCandidates)
        {
            BluetoothDevice? selected = null;
            try
            {
                selected = await DiscoveryDiagnostics.ObserveAsync(
                    profile,
                    "classic-handle",
                    () => WithTimeoutAsync(BluetoothDevice.FromIdAsync(candidate.Id),
                        2, deadline),
                    handle => handle == null ? "null-handle" : "opened",
                    deadline: deadline);
                if (selected == null) continue;
                var service = await DiscoverAsync(selected, serviceId,
                    BluetoothCacheMode.Uncached, 4, deadline, profile);
                if (service != null) return service;
                if (!forceFresh)
                {
                    service = await DiscoverAsync(selected, serviceId,
                        BluetoothCacheMode.Cached, 1, deadline, profile);
                    if (service != null) return service;
                }
            }
            catch (MapSendException)
            {
                // The handle is disposed before a policy error escapes, since no
                // ResolvedRfcommService will own it.
                selected?.Dispose();
                throw;
            }
            catch (Exception caughtError)
            {
                // Any other failure, including a deadline rethrow from DiscoverAsync, is recorded
                // and the loop moves to the next candidate.
                TransportDiagnostics.Record(profile, "classic-discovery", "windows-error",
                    caughtError.HResult);
            }
            selected?.Dispose();
        }
        // Paired BLE names serve only as a case-insensitive filter for the registry names.
        var pairedNames = (await DiscoveryDiagnostics.ObserveAsync(
            profile,
            "ble-enumeration",
            () => WithTimeoutAsync(DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)),
                2, deadline),
            _ => "completed",
            deadline: deadline,
            count: items => items.Count)).Select(device => device.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cachedAddresses = CachedIPhoneAddresses(serviceUuid, pairedNames, profile).ToArray();
        TransportDiagnostics.Record(profile, "identity-cache", "matched",
            candidateCount: cachedAddresses.Length);
        // Same two-step query as the classic loop, but the device is opened by its registry
        // address.
        foreach (var address in cachedAddresses)
        {
            BluetoothDevice? selected = null;
            try
            {
                selected = await DiscoveryDiagnostics.ObserveAsync(
                    profile,
                    "identity-handle",
                    () => WithTimeoutAsync(BluetoothDevice.FromBluetoothAddressAsync(address),
                        2, deadline),
                    handle => handle == null ? "null-handle" : "opened",
                    deadline: deadline);
                if (selected == null) continue;
                var service = await DiscoverAsync(selected, serviceId,
                    BluetoothCacheMode.Uncached, 4, deadline, profile);
                if (service != null) return service;
                if (!forceFresh)
                {
                    service = await DiscoverAsync(selected, serviceId,
                        BluetoothCacheMode.Cached, 1, deadline, profile);
                    if (service != null) return service;
                }
            }
            catch (MapSendException)
            {
                selected?.Dispose();
                throw;
            }
            catch (Exception caughtError)
            {
                TransportDiagnostics.Record(profile, "identity-discovery", "windows-error",
                    caughtError.HResult);
            }
            selected?.Dispose();
        }
        // Fresh resolution never falls back to service-node enumeration; it records the skip and
        // returns null.
        if (forceFresh)
        {
            TransportDiagnostics.Record(profile, "profile-enumeration", "skipped-fresh");
            return null;
        }
        // As a last resort, the first service node matching the ID that opens is returned, with no
        // device handle.
        var allMatches = await DiscoveryDiagnostics.ObserveAsync(
            profile,
            "profile-enumeration",
            () => WithTimeoutAsync(DeviceInformation.FindAllAsync(
                RfcommDeviceService.GetDeviceSelector(serviceId)), 2, deadline),
            _ => "completed",
            deadline: deadline,
            count: items => items.Count);
        foreach (var candidate in allMatches)
        {
            try
            {
                var serviceCandidate = await DiscoveryDiagnostics.ObserveAsync(
                    profile,
                    "profile-handle",
                    () => WithTimeoutAsync(RfcommDeviceService.FromIdAsync(candidate.Id),
                        2, deadline),
                    handle => handle == null ? "null-handle" : "opened",
                    deadline: deadline);
                if (serviceCandidate != null) return new ResolvedRfcommService(null,
                    serviceCandidate);
            }
            catch (Exception caughtError)
            {
                // Failures per node are recorded and the next node is tried. Null is returned when
                // none opens.
                TransportDiagnostics.Record(profile, "profile-node-discovery", "windows-error",
                    caughtError.HResult);
            }
        }
        return null;
    }

    /// <summary>
    /// Pairs a cached address with its LastConnected value for ordering.
    /// </summary>
    private sealed record CachedClassicDevice(ulong Address, long LastConnected);
}
