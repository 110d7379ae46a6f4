/*
 * Opens a Bluetooth service and connection pair within one shared time budget, allowing at most
 * one retry, and turns failures into profile-prefixed codes and user-facing messages.
 * SafeTransportConnect.OpenAsync creates a RecoveryDeadline, forks per-attempt and discovery
 * deadlines from it, and calls the supplied resolve and then connect delegates. When an attempt
 * fails, TransportRecoveryPolicy classifies the error, and that result decides whether a second
 * attempt with fresh discovery may run. Success returns an OpenedTransport that owns both
 * disposables. The final failure is raised as a MapSendException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Networking.Sockets;

namespace Continuum.Native;

internal sealed record TransportFailure(string Code, string Message, bool Retryable);
internal static class TransportRecoveryPolicy
{
    // Maps Windows socket HRESULTs to user-facing failure categories for the profile.
    internal static TransportFailure Classify(string profile, Exception error)
    {
        // Any profile other than "pbap" gets the "messages" wording.
        var noun = profile == "pbap" ? "contacts" : "messages";
        // Specific HRESULTs are matched first, so a TimeoutException counts only when its HResult
        // is none of them; anything else becomes the non-retryable connect_failed.
        var diagnostic = error.HResult switch
        {
            unchecked((int)0x80070005) or unchecked((int)0x8007271D) =>
                new TransportFailure(
                    "access_denied",
                    $"Windows denied access to the Bluetooth {noun} channel. Check PHONEXA's Bluetooth access; this is not proof that Show Notifications is disabled.",
                    false),
            unchecked((int)0x80072740) =>
                new TransportFailure("channel_busy", $"The Bluetooth {noun} channel is busy. Another application or an unfinished connection may be using it.", true),
            unchecked((int)0x80072742) or unchecked((int)0x80072743) or unchecked((int)0x80072750) or unchecked((int)0x80072751) =>
                new TransportFailure("transport_disconnected", $"Windows cannot currently reach the iPhone {noun} channel. PHONEXA will reconnect when that channel becomes available.", true),
            unchecked((int)0x80072744) or unchecked((int)0x80072745) or unchecked((int)0x80072746) or unchecked((int)0x80072749) =>
                new TransportFailure("connection_lost", $"The Bluetooth {noun} connection was interrupted. PHONEXA will check for the service again.", true),
            unchecked((int)0x8007274D) =>
                new TransportFailure(
                    "connection_refused",
                    $"The iPhone {noun} channel refused the connection. This alone does not establish that an iPhone permission is disabled.",
                    true),
            unchecked((int)0x8007274C) =>
                new TransportFailure("connect_timeout", $"The iPhone {noun} channel did not answer in time. PHONEXA will check again automatically.", true),
            unchecked((int)0x8007277C) =>
                new TransportFailure("service_not_found", $"Windows could not resolve the iPhone {noun} service. PHONEXA will check for it again automatically; your pairing and saved data are unchanged.", true),
            _ when error is TimeoutException =>
                new TransportFailure("connect_timeout", $"The iPhone {noun} channel did not answer in time. PHONEXA will check again automatically.", true),
            _ => new TransportFailure("connect_failed", $"Windows could not open the iPhone {noun} channel.", false),
        };
        // The profile prefix is added here while the message and Retryable stay unchanged; for
        // example, "map" with 0x8007274C yields "map_connect_timeout".
        return diagnostic with { Code = profile + "_" + diagnostic.Code };
    }
    /// <summary>
    /// An existing MapSendException is returned as-is so its code is not reclassified or prefixed
    /// twice; other errors take both code and message from Classify.
    /// </summary>
    internal static MapSendException Wrap(string profile, Exception error) =>
        error is MapSendException send
            ? send
            : new MapSendException(
                Classify(profile, error).Code,
                Classify(profile, error).Message,
                error);
    /// <summary>
    /// This code has no profile prefix and is built only here, never through Classify.
    /// </summary>
    internal static MapSendException SubmissionUnknown(Exception error) =>
        new("map_submission_unknown", "PHONEXA could not confirm whether the iPhone accepted this message. Check the conversation on your iPhone before retrying. PHONEXA will not resend it automatically.", error);

    /// <summary>
    /// Walks the chain of nested MapSendExceptions down to the innermost error, and reports an
    /// HRESULT only when that error is neither a MapSendException nor a TimeoutException.
    /// </summary>
    internal static int? NativeHresult(Exception error)
    {
        while (error is MapSendException send && send.InnerException != null)
            error = send.InnerException;
        return error is MapSendException or TimeoutException ? null : error.HResult;
    }
}

/// <summary>
/// Measures elapsed time from construction against a fixed budget; Remaining goes negative once the
/// budget is spent.
/// </summary>
internal sealed class RecoveryDeadline
{
    private TimeSpan budget;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    public RecoveryDeadline(TimeSpan budget) { this.budget = budget;
    }
    internal TimeSpan Remaining => budget - clock.Elapsed;
    /// <summary>
    /// Returns the smaller of remaining and maximum, and throws once nothing remains; for example,
    /// with a 30 s budget and 25 s elapsed, Slice(8 s) gives 5 s.
    /// </summary>
    internal TimeSpan Slice(TimeSpan maximum)
    {
        var remaining = Remaining;
        if (remaining <= TimeSpan.Zero) throw new TimeoutException("Bluetooth connection deadline reached.");
        return remaining < maximum ? remaining : maximum;
    }
    /// <summary>
    /// The child starts its own clock with a budget no larger than the parent's remaining time at
    /// the moment of forking.
    /// </summary>
    internal RecoveryDeadline Fork(TimeSpan maximum) => new(Slice(maximum));
}

internal sealed class OpenedTransport<TService, TConnection> : IDisposable
    where TService : class, IDisposable
    where TConnection : class, IDisposable
{
    public OpenedTransport(TService service, TConnection connection) { Service = service; Connection = connection; }
    internal TService Service { get; }
    internal TConnection Connection { get; }
    /// <summary>
    /// The connection is disposed first, and the service is still disposed if that throws.
    /// </summary>
    public void Dispose() { try { Connection.Dispose(); } finally { Service.Dispose(); } }
}

internal static class SafeTransportConnect
{
    // One retry with fresh discovery: if the iPhone is gone, failing quickly is
    // preferred, but one stale discovery must not strand messaging for the
    // process lifetime.
    internal static async Task<OpenedTransport<TService, TConnection>> OpenAsync<TService, TConnection>(
        string profile,
        Func<bool, RecoveryDeadline, Task<TService?>> resolve,
        Func<TService, RecoveryDeadline, Task<TConnection>> connect,
        TimeSpan? budget = null, TimeSpan? retryDelay = null)
        where TService : class, IDisposable
        where TConnection : class, IDisposable
    {
        // This single budget covers both attempts and the delay between them.
        var deadline = new RecoveryDeadline(budget ?? TimeSpan.FromSeconds(30));
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            TService? service = null;
            var stage = "discovery";
            try
            {
                // Each attempt is capped at 15 s, and discovery inside it at 10 s; connect gets
                // whatever the attempt has left. Fork throws TimeoutException when the overall
                // budget is already spent.
                RecoveryDeadline attemptDeadline = deadline.Fork(TimeSpan.FromSeconds(15));
                TransportDiagnostics.Record(profile, stage,
                    attempt == 1 ? "started" : "fresh-retry", attempt: attempt);
                // True on the second attempt, asking the resolver for fresh discovery.
                service = await resolve(attempt > 1, attemptDeadline.Fork(TimeSpan.FromSeconds(10)));
                if (service == null)
                {
                    // If the first attempt failed with a real error and the retry finds nothing,
                    // that earlier error is reported instead of not_found.
                    if (lastError != null) throw TransportRecoveryPolicy.Wrap(profile, lastError);
                    throw new MapSendException(profile + "_not_found", "Windows did not expose the iPhone " +
                        (profile == "pbap" ? "contact" : "message") + " service during Bluetooth discovery. PHONEXA will check again automatically.");
                }

                stage = "connect";
                var connection = await connect(service, attemptDeadline);
                TransportDiagnostics.Record(profile, stage, "connected", attempt: attempt);
                return new OpenedTransport<TService, TConnection>(service, connection);
            }
            catch (Exception error)
            {
                // Only the service can exist here, because a connection is returned only on
                // success.
                service?.Dispose();
                lastError = error;
                TransportFailure diagnostic = TransportRecoveryPolicy.Classify(profile, error);
                TransportDiagnostics.Record(profile, stage,
                    error is MapSendException send ? send.Code : diagnostic.Code,
                    TransportRecoveryPolicy.NativeHresult(error), attempt: attempt);
                // Not_found is the one MapSendException treated as a stale handle and so allowed a
                // retry.
                bool staleService = error is MapSendException missing
                    && missing.Code == profile + "_not_found";
                // Generic MAP failures (for example a rejected/ambiguous send)
                // are not proven to be stale Bluetooth handles; retrying them
                // here could double a submission.
                if (attempt == 2 || (!staleService && (error is MapSendException || !diagnostic.Retryable)) || deadline.Remaining <= TimeSpan.Zero) break;
                // The pause comes out of the overall deadline; once that is spent, Slice throws
                // and the loop ends with lastError kept as the reported failure.
                try
                {
                    await Task.Delay(deadline.Slice(retryDelay ?? TimeSpan.FromMilliseconds(600)));
                }
                catch (TimeoutException) { break; }
            }
        }
        // Wrap leaves a MapSendException unchanged, so profile codes such as not_found reach the
        // caller intact.
        throw TransportRecoveryPolicy.Wrap(profile, lastError ?? new TimeoutException());
    }
}
