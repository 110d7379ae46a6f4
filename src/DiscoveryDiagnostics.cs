/*
 * Wraps an async discovery step so that its outcome is recorded with the elapsed time and the
 * deadline's remaining milliseconds, clamped at zero. On success, the caller's outcome and
 * optional count functions describe the value, which is returned unchanged. On failure, a
 * TimeoutException is recorded as deadline-exhausted once the deadline has run out and as
 * operation-timeout before that, any other exception as windows-error with its native HRESULT, and
 * the exception is rethrown.
 */
using System.Diagnostics;

namespace Continuum.Native;

internal static class DiscoveryDiagnostics
{
    internal static async Task<T> ObserveAsync<T>(
        string profile,
        string stage,
        Func<Task<T>> operation,
        Func<T, string> outcome,
        RecoveryDeadline deadline,
        Func<T, int>? count = null)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var value = await operation();
            TransportDiagnostics.Record(
                profile,
                stage,
                outcome(value),
                candidateCount: count?.Invoke(value),
                elapsedMilliseconds: clock.ElapsedMilliseconds,
                remainingMilliseconds: Math.Max(0, (long)deadline.Remaining.TotalMilliseconds));
            return value;
        }
        catch (Exception exception)
        {
            var failure = exception is TimeoutException
                ? (deadline.Remaining <= TimeSpan.Zero ? "deadline-exhausted" : "operation-timeout")
                : "windows-error";
            TransportDiagnostics.Record(
                profile,
                stage,
                failure,
                TransportRecoveryPolicy.NativeHresult(exception),
                elapsedMilliseconds: clock.ElapsedMilliseconds,
                remainingMilliseconds: Math.Max(0, (long)deadline.Remaining.TotalMilliseconds));
            throw;
        }
    }
}
