/*
 * Walks a payload as a sequence of OBEX headers, sizing each one with Length, and extracts either
 * the concatenated body data or the text of header 0x01. Each length is checked against the end of
 * the array before it is used, so the slices below stay inside the payload.
 */
namespace Continuum.Native;

/// <summary>
/// Bounds OBEX header parsing independently of Bluetooth transport. Malformed
/// packets fail before type-specific header decoding can read out of bounds.
/// </summary>
internal static class ObexHeaders
{
    internal static int Length(byte[] bytes, int offset)
    {
        if (offset < 0 || offset >= bytes.Length)
        {
            throw Invalid();
        }

        // The top two bits of the id choose the size: 0x80 gives a 2-byte header and 0xC0 a 5-byte
        // one, while 0x00 and 0x40 carry a big-endian 16-bit length that counts the 3 prefix
        // bytes. For example, id 0x48 followed by 0x00 0x0A is a 10-byte header with 7 data bytes.
        var encoding = bytes[offset] & 0xC0;
        var length = encoding == 0x80 ? 2 : 5;
        if (encoding is 0x00 or 0x40)
        {
            if (bytes.Length - offset < 3)
            {
                throw Invalid();
            }
            length = (bytes[offset + 1] << 8) | bytes[offset + 2];
            if (length < 3)
            {
                throw Invalid();
            }
        }
        if (length > bytes.Length - offset)
        {
            throw Invalid();
        }
        return length;
    }

    /// <summary>
    /// Validation runs lazily as enumeration proceeds, so a malformed header throws only when it is
    /// reached, after earlier headers have been yielded.
    /// </summary>
    internal static IEnumerable<(byte Id, int Offset, int Length)> Parse(byte[] bytes, int offset = 0)
    {
        if (offset < 0 || offset > bytes.Length)
        {
            throw Invalid();
        }
        while (offset < bytes.Length)
        {
            var length = Length(bytes, offset);
            yield return (bytes[offset], offset, length);
            offset += length;
        }
    }

    internal static byte[] Body(byte[] payload)
    {
        using var body = new MemoryStream();
        foreach (var (id, offset, length) in Parse(payload))
        {
            if (id is 0x48 or 0x49)
            {
                // Both ids fall in the length-prefixed range, so length is at least 3 and skipping
                // the 3-byte prefix stays in bounds.
                body.Write(payload, offset + 3, length - 3);
            }
        }
        return body.ToArray();
    }

    /// <summary>
    /// Any code other than 0xA0 leaves the upload's outcome unknown and is thrown as such. A
    /// malformed payload or an odd-length value returns null, a repeated 0x01 header keeps the last
    /// value, and a trailing two-byte zero terminator is dropped before big-endian UTF-16 decoding.
    /// </summary>
    internal static string? AcceptedMessageHandle(byte responseCode, byte[] payload)
    {
        if (responseCode != 0xA0)
        {
            throw TransportRecoveryPolicy.SubmissionUnknown(new MapSendException(
                "map_push_incomplete",
                "The phone did not finish acknowledging the message upload."));
        }
        try
        {
            string? handle = null;
            foreach (var (id, offset, length) in Parse(payload))
            {
                if (id == 0x01)
                {
                    var value = payload.AsSpan(offset + 3, length - 3);
                    if (value.Length % 2 != 0)
                    {
                        return null;
                    }
                    if (value.Length >= 2 && value[^1] == 0 && value[^2] == 0)
                    {
                        value = value[..^2];
                    }
                    handle = System.Text.Encoding.BigEndianUnicode.GetString(value);
                }
            }
            return handle;
        }
        catch (MapSendException)
        {
            return null;
        }
    }

    private static MapSendException Invalid()
    {
        return new MapSendException(
            "obex_invalid_header",
            "The iPhone returned an invalid Bluetooth response header.");
    }
}
