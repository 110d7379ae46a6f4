namespace Continuum.Native;

internal static class BoundedOperation
{
    internal static async Task<T> RunAsync<T>(
        Task<T> task,
        TimeSpan timeout,
        Action cancel,
        Action<T>? releaseLateResult = null)
    {
        try
        {
            return await task.WaitAsync(timeout);
        }
        catch (TimeoutException)
        {
            try
            {
                cancel();
            }
            catch
            {
                // The caller observes its original deadline failure. Any resource
                // that did materialize afterwards must still be owned and released.
            }
            // The abandoned task may still finish; a successful late result goes to
            // releaseLateResult so whatever it holds is released rather than leaked.
            _ = task.ContinueWith(
                completed =>
                {
                    if (completed.Status == TaskStatus.RanToCompletion)
                    {
                        try { releaseLateResult?.Invoke(completed.Result); }
                        catch { /* The original deadline remains authoritative */ }
                    }
                    // Reading Exception marks a faulted task's exception as observed, so it is not
                    // reported as unobserved.
                    _ = completed.Exception;
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }
}
