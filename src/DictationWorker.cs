/*
 * Runs one dictation capture over JSON lines. The first stdin line names the device, later lines
 * carry stop or cancel actions, and each partial result, final result or error is written to
 * stdout as one JSON line. A background reader turns control lines into two cancellation tokens
 * that are passed to SpeechDictation.CaptureAsync, while a semaphore serializes writes so that
 * partial and final lines never interleave. The exit code is 1 only when the request or capture
 * fails with an exception other than a cancellation.
 */
using System.Text.Json;

namespace Continuum.Native;

/// <summary>
/// Hosts one explicit Windows dictation capture across a clean process boundary.
/// </summary>
internal static class DictationWorker
{
    public static async Task<int> RunAsync()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8);
        using var output = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
        {
            AutoFlush = true,
        };
        // Stop ends capture, and cancel also marks the result as user-cancelled; every path that
        // cancels cancel also cancels stop.
        using var stop = new CancellationTokenSource();
        using var cancel = new CancellationTokenSource();
        // Cancelled once capture ends, which releases the reader from its pending ReadLineAsync.
        using var readerDone = new CancellationTokenSource();
        using var writes = new SemaphoreSlim(1, 1);

        async Task WriteAsync(object value)
        {
            await writes.WaitAsync();
            try
            {
                await output.WriteLineAsync(JsonSerializer.Serialize(value));
            }
            finally
            {
                writes.Release();
            }
        }

        // A null line means the parent closed stdin and is treated as cancel. Unknown actions are
        // ignored, while invalid JSON or a missing action property throws and falls into the
        // broken-channel catch.
        async Task ControlAsync()
        {
            try
            {
                while (!readerDone.IsCancellationRequested)
                {
                    var line = await input.ReadLineAsync(readerDone.Token);
                    if (line is null)
                    {
                        cancel.Cancel();
                        stop.Cancel();
                        return;
                    }
                    using var document = JsonDocument.Parse(line);
                    var action = document.RootElement.GetProperty("action").GetString();
                    if (action == "cancel")
                    {
                        cancel.Cancel();
                    }
                    if (action is "stop" or "cancel")
                    {
                        stop.Cancel();
                    }
                }
            }
            catch (OperationCanceledException) when (readerDone.IsCancellationRequested)
            {
                // Normal completion.
            }
            catch
            {
                // Treat a broken parent-control channel as user cancellation.
                cancel.Cancel();
                stop.Cancel();
            }
        }

        try
        {
            var request = await input.ReadLineAsync();
            if (request is null)
            {
                return 0;
            }
            using var document = JsonDocument.Parse(request);
            var deviceId = document.RootElement.GetProperty("deviceId").GetString();
            // The reader is started only after the request line is consumed, so it never competes
            // for that line; its task is not awaited.
            _ = Task.Run(ControlAsync);

            try
            {
                object value = await SpeechDictation.CaptureAsync(
                    deviceId,
                    partial => WriteAsync(new { ok = true, partial }),
                    stop.Token,
                    cancel.Token);
                await WriteAsync(new { ok = true, result = value });
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                await WriteAsync(new { ok = true, result = new { cancelled = true } });
            }
            catch (OperationCanceledException)
            {
                await WriteAsync(new
                {
                    ok = false,
                    error = "Dictation took too long. Your draft is still available.",
                });
            }
            finally
            {
                readerDone.Cancel();
            }
            return 0;
        }
        catch (Exception exception)
        {
            await WriteAsync(new { ok = false, error = exception.Message });
            return 1;
        }
    }
}
