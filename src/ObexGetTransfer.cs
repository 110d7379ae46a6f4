/*
 * Assembles an OBEX GET body by calling exchange once per packet, passing true only on the first
 * call, and appending each packet's body headers. A 0x90 response continues the loop and 0xA0
 * returns the body. Any other code goes to requireSuccess, and if that returns, a generic
 * unexpected-response error is thrown.
 */
namespace Continuum.Native;

/// <summary>
/// Operation-neutral OBEX GET body assembler. It enforces the same byte and packet
/// ceilings for messages and contacts while retaining protocol-specific semantic validation.
/// </summary>
internal static class ObexGetTransfer
{
    internal static async Task<byte[]> ReadAsync(
        Func<bool, Task<(byte ResponseCode, byte[] Payload)>> exchange,
        Action<byte> requireSuccess,
        string stage,
        int maximumTransferBytes = 33_554_432,
        int maximumPackets = 8192)
    {
        using var body = new MemoryStream();
        for (var packet = 0; packet < maximumPackets; packet++)
        {
            var (code, payload) = await exchange(packet == 0);
            if (code is not (0x90 or 0xA0))
            {
                requireSuccess(code);
                throw new MapSendException(
                    "obex_unexpected_response",
                    $"The iPhone returned an unexpected response while {stage}.");
            }
            var fragment = ObexHeaders.Body(payload);
            // The check subtracts from the limit, so it cannot overflow. With the 32 MiB default
            // and 10 bytes of room left, an 11-byte fragment fails.
            if (fragment.Length > maximumTransferBytes - body.Length)
            {
                throw new MapSendException(
                    "obex_transfer_too_large",
                    $"The iPhone returned more than the transfer limit while {stage}.");
            }
            body.Write(fragment);
            if (code == 0xA0)
            {
                return body.ToArray();
            }
        }
        throw new MapSendException(
            "obex_too_many_packets",
            $"The iPhone did not finish {stage} within the transfer safety limit.");
    }
}
