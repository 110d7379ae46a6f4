/*
 * Runs either as a one-shot command-line tool or as a long-lived named-pipe server. When a
 * recognized flag is present, Main calls one probe, broker or audio helper, prints its result as
 * JSON to standard output and exits with 0 or a flag-specific error code. Otherwise it requires a
 * token of at least 32 characters from the environment and serves pipe clients one after another
 * through ServeAsync. ServeAsync reads newline-delimited JSON requests, requires a "hello"
 * carrying the token before anything else, then dispatches each request by its type and writes one
 * JSON response line for it, plus progress lines during dictation.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Continuum.Native;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading
    /// requests, and null properties are left out of the output; the same options serve the
    /// command-line output, request parsing and response writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Clients open the pipe by this exact name, so changing it breaks any client that connects by
    /// name.
    /// </summary>
    private const string PipeName = "Continuum.Native.v1";

    /// <summary>
    /// Flags are matched case-insensitively anywhere in args and checked in the order below, so if
    /// several are given only the first in this order runs. The exit codes are 0 for success, 21,
    /// 22 and 23 for failed transport discovery, registration and audio test, and 10 for a missing
    /// or short token.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Contains("--snapshot", StringComparer.OrdinalIgnoreCase))
        {
            var snapshot = await BluetoothConnectionProbe.CaptureAsync();
            Console.WriteLine(JsonSerializer.Serialize(snapshot, Json));
            return 0;
        }
        if (args.Contains("--phone-transport-discover", StringComparer.OrdinalIgnoreCase))
            try
            {
                Console.WriteLine(JsonSerializer.Serialize(await PhoneTransportBroker.DiscoverAsync(), Json));
                return 0;
            }
            catch (Exception e)
            {
                // The HResult prints as eight hex digits in two's complement, for example
                // -2147024891 prints as 0x80070005.
                Console.Error.WriteLine($"0x{e.HResult:X8}: {e.Message}");
                return 21;
            }
        if (args.Contains("--phone-transport-register", StringComparer.OrdinalIgnoreCase))
            try
            {
                Console.WriteLine(JsonSerializer.Serialize(await PhoneTransportBroker.RegisterAndEnumerateAsync(), Json));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"0x{e.HResult:X8}: {e.Message}");
                return 22;
            }
        if (args.Contains("--audio-devices", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine(JsonSerializer.Serialize(SpeechDictation.ListDevices(), Json));
            return 0;
        }
        var testIndex = Array.FindIndex(args, value => value.Equals("--audio-test", StringComparison.OrdinalIgnoreCase));
        if (testIndex >= 0)
        {
            // The device id is the argument right after the flag, so ["--audio-test", "mic1"]
            // gives "mic1"; if the flag is the last argument, null is passed.
            var deviceId = testIndex + 1 < args.Length ? args[testIndex + 1] : null;
            try
            {
                Console.WriteLine(JsonSerializer.Serialize(await SpeechDictation.TestAsync(deviceId), Json));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 23;
            }
        }

        var token = Environment.GetEnvironmentVariable("CONTINUUM_IPC_TOKEN");
        // Exits with 10 before any pipe is created when the token is missing, blank or shorter
        // than 32 characters; a 31-character token is rejected.
        if (string.IsNullOrWhiteSpace(token) || token.Length < 32) return 10;

        // Each pass creates a fresh server instance and waits for one client. With a single
        // allowed instance and CurrentUserOnly, one client from the same user account is served at
        // a time.
        while (true)
        {
            await using var pipe = new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

            await pipe.WaitForConnectionAsync();
            // A failing session is swallowed so the loop goes on to accept the next client; `await
            // using` disposes the pipe at the end of each pass.
            try { await ServeAsync(pipe, token); } catch { /* Connection-local failure only. */ }
        }
    }

    /// <summary>
    /// The only session state is the authenticated flag, and it lives per connection, so every new
    /// client must send hello again.
    /// </summary>
    private static async Task ServeAsync(Stream stream, string expectedToken)
    {
        // leaveOpen keeps disposal of the reader and writer from closing the pipe, which Main's
        // loop owns. The writer's UTF8Encoding(false) emits no byte-order mark ahead of the first
        // response.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
        // AutoFlush sends each response as soon as it is written instead of holding it in the
        // 4096-byte buffer.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), bufferSize: 4096, leaveOpen: true) { AutoFlush = true };
        var authenticated = false;

        while (stream.CanRead && stream.CanWrite)
        {
            var line = await reader.ReadLineAsync();
            // A null line means the client closed its end, which ends the session.
            if (line is null) break;

            IpcRequest? request;
            try { request = JsonSerializer.Deserialize<IpcRequest>(line, Json); }
            catch
            {
                // Malformed JSON gets a failure with a null id and the loop continues, even before
                // authentication, so it does not end the session.
                await WriteAsync(writer, IpcResponse.Failure(null, "invalid_json", "The request was not valid JSON."));
                continue;
            }
            // A line holding the JSON literal null deserializes to null and is skipped without any
            // reply.
            if (request is null) continue;

            if (!authenticated)
            {
                // The first parsed request must be a hello whose token matches by exact string
                // equality; anything else gets an unauthorized reply and the session ends.
                if (request.Type != "hello" || request.Token != expectedToken)
                {
                    await WriteAsync(writer, IpcResponse.Failure(request.Id, "unauthorized", "IPC authentication failed."));
                    break;
                }
                authenticated = true;
                await WriteAsync(writer, IpcResponse.Success(request.Id, new { protocolVersion = 1, service = "Continuum.Native", processId = Environment.ProcessId }));
                continue;
            }

            // After authentication each request gets one final response. Cases without their own
            // try (health.snapshot, device.presentation, profile.capabilities and profile.probe)
            // let exceptions leave ServeAsync, which ends the connection through Main's catch.
            switch (request.Type)
            {
                case "health.snapshot":
                    await WriteAsync(writer, IpcResponse.Success(request.Id, ProfileDiscovery.Capture()));
                    break;
                case "device.presentation":
                    await WriteAsync(writer, IpcResponse.Success(request.Id, await BluetoothConnectionProbe.CaptureAsync()));
                    break;
                case "phone.transport.discover":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await PhoneTransportBroker.DiscoverAsync())); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "phone_transport_discover_failed", e.Message)); }
                    break;
                case "phone.transport.register":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await PhoneTransportBroker.RegisterAndEnumerateAsync())); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "phone_transport_register_failed", e.Message)); }
                    break;
                case "profile.capabilities":
                    // The capability table is fixed here rather than queried from the device.
                    await WriteAsync(writer, IpcResponse.Success(request.Id, new
                    {
                        hfp = new { canDetect = true, canControlCalls = false, canPlaceCalls = false, transport = "windows-hfp" },
                        map = new { canDetect = true, canSync = false, transport = "obex-map" },
                        pbap = new { canDetect = true, canSync = false, transport = "obex-pbap" }
                    }));
                    break;
                case "profile.probe":
                    await WriteAsync(writer, IpcResponse.Success(request.Id, await RfcommProbe.CaptureAsync()));
                    break;
                case "speech.dictate":
                    try
                    {
                        // The device id is read only when the payload has a deviceId property. A
                        // payload that is not an object, or a deviceId that is not a string, makes
                        // these calls throw, which the catch below reports as dictation_failed.
                        var deviceId = request.Payload?.TryGetProperty("deviceId", out var id) == true ? id.GetString() : null;
                        // Each partial result is written as a Progress response with the same
                        // request id before the final Success line for that id.
                        await WriteAsync(writer, IpcResponse.Success(request.Id,
                            await SpeechDictation.CaptureAsync(deviceId, partial => WriteAsync(writer,
                                IpcResponse.Progress(request.Id, partial)))));
                    }
                    catch (Exception error)
                    {
                        await WriteAsync(writer, IpcResponse.Failure(request.Id, "dictation_failed", error.Message));
                    }
                    break;
                case "audio.devices":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, SpeechDictation.ListDevices())); }
                    catch (Exception error) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "audio_devices_failed", error.Message)); }
                    break;
                case "audio.test":
                    try
                    {
                        var deviceId = request.Payload?.TryGetProperty("deviceId", out var id) == true ? id.GetString() : null;
                        await WriteAsync(writer, IpcResponse.Success(request.Id, await SpeechDictation.TestAsync(deviceId)));
                    }
                    catch (Exception error) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "audio_test_failed", error.Message)); }
                    break;
                case "message.send":
                    OutgoingMessage? outgoing;
                    // A missing payload or one that fails to deserialize both yield null, which
                    // falls through to the invalid_message reply.
                    try { outgoing = request.Payload is null ? null : JsonSerializer.Deserialize<OutgoingMessage>(request.Payload.Value, Json); }
                    catch (JsonException) { outgoing = null; }
                    // A blank or whitespace-only recipient or body is rejected before any send is
                    // attempted.
                    if (outgoing is null || string.IsNullOrWhiteSpace(outgoing.Recipient) || string.IsNullOrWhiteSpace(outgoing.Body))
                        await WriteAsync(writer, IpcResponse.Failure(request.Id, "invalid_message", "Recipient and message body are required."));
                    else
                        try { await WriteAsync(writer, IpcResponse.Success(request.Id, await MapMessageClient.SendAsync(outgoing))); }
                        catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                        catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "message_send_failed", e.Message)); }
                    break;
                case "messages.sync":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await MapMessageClient.SyncAsync())); }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "message_sync_failed", e.Message)); }
                    break;
                case "contacts.sync":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await PbapContactClient.SyncAsync())); }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "contact_sync_failed", e.Message)); }
                    break;
                case "call.start":
                    try
                    {
                        // A missing number property makes GetProperty throw, while a null payload
                        // passes a null number on to DialAsync. Any exception that is not a
                        // MapSendException is reported as windows_call_permission_required.
                        var number = request.Payload?.GetProperty("number").GetString();
                        await WriteAsync(writer, IpcResponse.Success(request.Id, await PhoneTransportBroker.DialAsync(number)));
                    }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "windows_call_permission_required", e.Message)); }
                    break;
                case "call.answer":
                    // Answer, end and reject differ only in the command string passed to
                    // ExecuteAsync and share the call_control_failed code.
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await HfpCallClient.ExecuteAsync("answer", null))); }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "call_control_failed", e.Message)); }
                    break;
                case "call.end":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await HfpCallClient.ExecuteAsync("end", null))); }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "call_control_failed", e.Message)); }
                    break;
                case "call.reject":
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, await HfpCallClient.ExecuteAsync("reject", null))); }
                    catch (MapSendException e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, e.Code, e.Message)); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "call_control_failed", e.Message)); }
                    break;
                case "call.status":
                    // Unlike the other call commands, status is read synchronously.
                    try { await WriteAsync(writer, IpcResponse.Success(request.Id, PhoneTransportBroker.GetCallStatus())); }
                    catch (Exception e) { await WriteAsync(writer, IpcResponse.Failure(request.Id, "call_status_unavailable", e.Message)); }
                    break;
                default:
                    // Unknown types get a failure reply and the session continues.
                    await WriteAsync(writer, IpcResponse.Failure(request.Id, "unknown_command", $"Unsupported command: {request.Type}"));
                    break;
            }
        }
    }

    /// <summary>
    /// System.Text.Json writes unindented output by default, so each response serializes to a
    /// single line and the client can split responses on newlines.
    /// </summary>
    private static Task WriteAsync(StreamWriter writer, IpcResponse response) =>
        writer.WriteLineAsync(JsonSerializer.Serialize(response, Json));
}
