/*
 * Records transport diagnostics and bounds the time spent on WinRT Bluetooth calls.
 * TransportChangeTracker reports a device event as a change only once initial enumeration has been
 * marked complete. TransportDiagnostics keeps the newest attempt records under one lock, alongside
 * a revision counter that callers bump separately. WinRtDeadline starts a WinRT operation, takes a
 * slice of a RecoveryDeadline, and passes the task, the operation's Cancel and a late-result
 * disposer to BoundedOperation.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Continuum.Native;

internal sealed record TransportDiagnostic(
    long Sequence,
    DateTimeOffset At,
    string Profile,
    string Stage,
    string Outcome,
    string? Hresult,
    int? Attempt,
    int? Count,
    long? DurationMs,
    long? RemainingMs);

internal sealed class TransportChangeTracker
{
    private readonly Dictionary<string, string> states = [];
    private bool initialEnumerationComplete;

    internal void Complete() => initialEnumerationComplete = true;
    internal void Reset()
    {
        states.Clear(); initialEnumerationComplete = false;
    }

    /// <summary>
    /// Returns false until Complete runs, yet still stores states so later comparisons work. For
    /// example, after Complete, adding "A" as "on" returns true, updating it to "on" returns false,
    /// and updating it to "off" returns true.
    /// </summary>
    internal bool Observe(string identity, string state, string reason)
    {
        if (reason == "device-removed")
            return states.Remove(identity) && initialEnumerationComplete;
        var previous = states.TryGetValue(identity, out var value);
        // An update for an identity that was never added is dropped and not stored, so it cannot
        // later look like an unchanged entry.
        if (reason == "device-updated" && !previous)
            return false;
        states[identity] = state;
        return initialEnumerationComplete && (!previous || value != state);
    }
}

internal static class TransportDiagnostics
{
    private static readonly object Gate = new();
    private static readonly Queue<TransportDiagnostic> Events = new();
    /// <summary>
    /// sequence is changed only under Gate, while revision uses Interlocked so Revision can be read
    /// without the lock.
    /// </summary>
    private static long sequence, revision;

    internal static long Revision => Interlocked.Read(ref revision);
    internal static long Changed() => Interlocked.Increment(ref revision);

    internal static void Record(
        string profile, string stage, string outcome, int? hresult = null,
        int? attempt = null, int? candidateCount = null, long? elapsedMilliseconds = null,
        long? remainingMilliseconds = null)
    {
        lock (Gate)
        {
            // A negative HRESULT prints in two's complement, so -2147023729 becomes "0x8007048F".
            Events.Enqueue(new TransportDiagnostic(++sequence, DateTimeOffset.UtcNow,
                profile, stage, outcome, hresult.HasValue ? $"0x{hresult.Value:X8}" : null,
                attempt, candidateCount, elapsedMilliseconds, remainingMilliseconds));
            // Only the newest 128 records are kept, and older ones are discarded first.
            while (Events.Count > 128)
                Events.Dequeue();
        }
    }

    internal static object Capture()
    {
        lock (Gate)
        {
            // The array copy is taken inside the lock, so later Record calls do not alter the
            // captured attempts.
            return new
            {
                capturedAt = DateTimeOffset.UtcNow,
                revision = Revision,
                attempts = Events.ToArray()
            };
        }
    }
}

internal static class WinRtDeadline
{
    internal static Task<T> OperationAsync<T>(
        Func<Windows.Foundation.IAsyncOperation<T>> start,
        RecoveryDeadline deadline, int seconds)
    {
        var budget = deadline.Slice(TimeSpan.FromSeconds(seconds));
        var operation = start();
        return BoundedOperation.RunAsync(operation.AsTask(), budget, operation.Cancel,
            ReleaseLateResult);
    }

    internal static async Task ActionAsync(
        Func<Windows.Foundation.IAsyncAction> start,
        RecoveryDeadline deadline, int seconds)
    {
        var budget = deadline.Slice(TimeSpan.FromSeconds(seconds));
        var operation = start();
        // Wraps the action in a Task<bool> so it can use the same generic bounded runner as
        // operations.
        Func<Task<bool>> awaitAsync = async () =>
        {
            await operation.AsTask();
            return true;
        };
        await BoundedOperation.RunAsync(awaitAsync(), budget, operation.Cancel,
            ReleaseLateResult);
    }

    // An operation may finish after RecoveryDeadline abandoned its caller. A
    // WinRT result owns native references even though no caller remains.
    private static void ReleaseLateResult<T>(T result)
    {
        (result as IDisposable)?.Dispose();
        // These results hold service objects that each need their own disposal.
        if (result is RfcommDeviceServicesResult rfcomm)
            foreach (var service in rfcomm.Services)
                service.Dispose();
        if (result is GattDeviceServicesResult gatt)
            foreach (var service in gatt.Services)
                service.Dispose();
    }
}
