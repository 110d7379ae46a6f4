/*
 * Pipe message records: a request has an id, type, token and payload; a response echoes the id and
 * is either a final result, a failure with code and message, or an ok progress update in Partial.
 */
using System.Text.Json;

namespace Continuum.Native;

internal sealed record IpcRequest(JsonElement? Id, string? Type, string? Token, JsonElement? Payload);

internal sealed record OutgoingMessage(string Recipient, string Body);

internal sealed record IpcResponse(JsonElement? Id, bool Ok, object? Result = null, object? Partial = null, object? Error = null)
{
    internal static IpcResponse Success(JsonElement? id, object result) => new(id, true, Result: result);

    internal static IpcResponse Failure(JsonElement? id, string code, string message) => new(id, false, Error: new { code, message });

    internal static IpcResponse Progress(JsonElement? id, object partial) => new(id, true, Partial: partial);
}
