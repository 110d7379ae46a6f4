/*
 * Reads one OBEX response packet through a pull-style read function: three bytes give the response
 * code and a big-endian total length, then exactly that length minus three payload bytes follow.
 * ReadExactAsync loops over partial chunks, treats an empty chunk as truncation and a chunk larger
 * than requested as an invalid length.
 */
namespace Continuum.Native;

internal static class ObexPacketReader
{
    internal static async Task<(byte Code, byte[] Payload)> ReadAsync(
        Func<int, Task<byte[]>> read, string stage)
    {
        async Task<byte[]> ReadExactAsync(int length)
        {
            var bytes = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                var chunk = await read(length - offset);
                if (chunk.Length == 0)
                {
                    throw new MapSendException(
                        "short_response", $"The iPhone returned a truncated response during {stage}.");
                }
                if (chunk.Length > length - offset)
                {
                    throw new MapSendException(
                        "obex_invalid_length",
                        "The iPhone returned an invalid Bluetooth response length.");
                }
                chunk.CopyTo(bytes, offset);
                offset += chunk.Length;
            }
            return bytes;
        }

        var prefix = await ReadExactAsync(3);
        var packetLength = (prefix[1] << 8) | prefix[2];
        // The length includes the 3-byte prefix, so 3 means an empty payload; a prefix of A0 00 08
        // reads 5 more bytes.
        if (packetLength < 3)
        {
            throw new MapSendException(
                "obex_invalid_length", "The iPhone returned an invalid Bluetooth response length.");
        }
        var responseCode = prefix[0];
        var payload = await ReadExactAsync(packetLength - 3);
        return (responseCode, payload);
    }
}
