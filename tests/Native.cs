/*
 * Starts the built Continuum.Native under dotnet, handing it a temporary JSON description through
 * CONTINUUM_STANDIN and a token through CONTINUUM_IPC_TOKEN. One-shot runs are read from stdout or
 * the exit code; ServeAsync connects to the named pipe and says hello, after which each request is
 * one JSON line answered by the first line without partial. Tests run one at a time because every
 * server uses the same pipe name.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Continuum.Native.Tests;

// The built Continuum.Native as a child process, on a stand-in description that the test writes.
internal sealed class Native : IAsyncDisposable
{
    /// <summary>
    /// Passed both in the child's environment and in the hello request, so the two match.
    /// </summary>
    internal const string Token = "test-token-0123456789abcdef012345";
    private readonly Process process;
    private NamedPipeClientStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;

    private Native(Process process) => this.process = process;

    internal static string Describe(object description)
    {
        var file = Path.Combine(Path.GetTempPath(), $"continuum-standin-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(description));
        return file;
    }

    private static Process Start(object description, string? token, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Continuum.Native.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["CONTINUUM_STANDIN"] = Describe(description);
        start.Environment["CONTINUUM_IPC_TOKEN"] = token;
        return Process.Start(start)!;
    }

    internal static async Task<(int ExitCode, JsonElement Output)> RunAsync(object description, params string[] args)
    {
        using var process = Start(description, null, args);
        // Reads stdout to its end before waiting for exit; WaitAsync throws TimeoutException after
        // 60 seconds.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // An empty stdout gives a default JsonElement, whose ValueKind is Undefined.
        return (process.ExitCode, output.Length > 0 ? JsonDocument.Parse(output).RootElement : default);
    }

    internal static async Task<int> ExitCodeAsync(string? token)
    {
        // An empty description and no arguments, so only the token's effect on the exit code is
        // observed.
        using var process = Start(new { }, token);
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        return process.ExitCode;
    }

    // Starts the pipe server and, unless told otherwise, says hello with the right token.
    internal static async Task<Native> ServeAsync(object description, bool hello = true)
    {
        var native = new Native(Start(description, Token));
        await native.ConnectAsync();
        if (hello) Assert.True((await native.SendAsync(new { id = 0, type = "hello", token = Token })).GetProperty("ok").GetBoolean());
        return native;
    }

    private async Task ConnectAsync()
    {
        // ConnectAsync keeps waiting up to 30 seconds while the child starts its pipe server.
        pipe = new NamedPipeClientStream(".", "Continuum.Native.v1", PipeDirection.InOut);
        await pipe.ConnectAsync(30_000);
        reader = new StreamReader(pipe);
        writer = new StreamWriter(pipe) { AutoFlush = true };
    }

    /// <summary>
    /// The request type doubles as its id.
    /// </summary>
    internal Task<JsonElement> SendAsync(string type, object? payload = null) => SendAsync(new { id = type, type, payload });

    /// <summary>
    /// Value throws InvalidOperationException when the server closed the pipe before answering.
    /// </summary>
    internal async Task<JsonElement> SendAsync(object request) => (await SendLineAsync(JsonSerializer.Serialize(request)))!.Value;

    // Returns the final response, past any progress lines; null when the server closed the connection.
    internal async Task<JsonElement?> SendLineAsync(string line)
    {
        await writer!.WriteLineAsync(line);
        while (await ReadLineAsync() is { } answer)
        {
            var response = JsonDocument.Parse(answer).RootElement;
            // Progress lines carry a partial property and are skipped; the first line without one
            // is the answer.
            if (!response.TryGetProperty("partial", out _)) return response;
        }
        return null;
    }

    internal Task<string?> ReadLineAsync() => reader!.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));

    public async ValueTask DisposeAsync()
    {
        pipe?.Dispose();
        process.Kill();
        await process.WaitForExitAsync();
        process.Dispose();
    }
}

internal static class Responses
{
    /// <summary>
    /// On a failed response the test fails with the whole response text, so the server's error code
    /// and message are shown.
    /// </summary>
    internal static JsonElement Result(this JsonElement response) =>
        response.GetProperty("ok").GetBoolean() ? response.GetProperty("result") : throw new Xunit.Sdk.XunitException(response.ToString());

    internal static string? Error(this JsonElement response) => response.GetProperty("error").GetProperty("code").GetString();
}
