/*
 * Sends text messages to and downloads message listings from a paired phone over Bluetooth,
 * speaking OBEX-framed MAP requests on an RFCOMM socket. SendAsync and SyncAsync share one
 * semaphore and a cooldown timestamp, so only one connection is open at a time and each new
 * connection waits at least 900 ms after the previous one ended. Each session finds the RFCOMM
 * service, connects, sends an OBEX Connect and reads its connection id, then walks SetPath into
 * telecom/msg. Sending then issues one Put of a bMessage into outbox. Syncing issues multi-packet
 * Gets for the inbox and sent listings and for each message body. All protocol failures surface as
 * MapSendException with a short code and a user-facing text.
 */
using System.Buffers;
using System.Text;
using System.Xml.Linq;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Continuum.Native;

internal static class MapMessageClient
{
    /// <summary>
    /// Service UUID used to build the RFCOMM device selector in both SendCoreAsync and
    /// SyncCoreAsync.
    /// </summary>
    internal static readonly Guid MapMas = Guid.Parse(
        "00001132-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// Sixteen-byte value carried in the Target header of the OBEX Connect built by BuildConnect.
    /// </summary>
    private static readonly byte[] MapTarget =
        Convert.FromHexString("BB582B40420C11DBB0DE0800200C9A66");

    /// <summary>
    /// Gate shared by SendAsync and SyncAsync, so a send and a sync never hold the Bluetooth
    /// channel at the same time.
    /// </summary>
    private static readonly SemaphoreSlim ChannelGate = new(1, 1);
    /// <summary>
    /// Earliest time the next session may open; read only inside ChannelGate, so reads and writes
    /// never race.
    /// </summary>
    private static DateTimeOffset NextChannelOpen = DateTimeOffset.MinValue;

    public static async Task<object> SendAsync(OutgoingMessage message)
    {
        // Waiting on the gate comes before the cooldown, so a caller queued behind another session
        // still sees that session's cooldown stamp.
        await ChannelGate.WaitAsync();
        try
        {
            // Delays until NextChannelOpen has passed; MinValue on the first call means no wait.
            await RespectChannelCooldownAsync();
            return await SendCoreAsync(message);
        }
        finally
        {
            // Keep one message channel slot strictly serialized and
            // cooled down between connections.
            NextChannelOpen = DateTimeOffset.UtcNow.AddMilliseconds(900);
            // The cooldown stamp is set in finally, so failed sessions also push back the next
            // connection by 900 ms.
            ChannelGate.Release();
        }
    }

    /// <summary>
    /// Same gate and cooldown pattern as SendAsync, wrapping the read-only sync session.
    /// </summary>
    public static async Task<object> SyncAsync()
    {
        await ChannelGate.WaitAsync();
        try
        {
            await RespectChannelCooldownAsync();
            return await SyncCoreAsync();
        }
        finally
        {
            NextChannelOpen = DateTimeOffset.UtcNow.AddMilliseconds(900);
            ChannelGate.Release();
        }
    }

    /// <summary>
    /// Opens a MAP session, lists up to 50 inbox and 50 sent items, fetches each body, then
    /// disconnects and returns the messages with a UTC timestamp.
    /// </summary>
    private static async Task<object> SyncCoreAsync()
    {
        var services = await DeviceInformation.FindAllAsync(
            RfcommDeviceService.GetDeviceSelector(
                RfcommServiceId.FromUuid(MapMas)));

        // An empty device list means no paired device advertises the service; the search is not
        // retried.
        if (services.Count == 0)
            throw new MapSendException(
                "map_not_found",
                "The iPhone message service is not available.");

        // The first service whose FromIdAsync returns non-null wins; exceptions and null results
        // move on to the next candidate.
        RfcommDeviceService? rfcomm = null;
        foreach (var service in services)
        {
            try
            {
                rfcomm = await RfcommDeviceService.FromIdAsync(service.Id);
                if (rfcomm is not null) break;
            }
            catch
            {
                // Another paired device can expose MAP and fail.
            }
        }

        if (rfcomm is null)
            throw new MapSendException(
                "map_access_denied",
                "Windows did not grant access to iPhone messages.");

        // Disposing both the service and the socket at the end closes the RFCOMM channel before
        // the semaphore is released in SyncAsync.
        using (rfcomm)
        using (var socket = new StreamSocket())
        {
            try
            {
                // WaitAsync bounds the connect at 10 seconds; its TimeoutException, like any other
                // connect error, goes through DescribeConnectFailure.
                await socket.ConnectAsync(
                    rfcomm.ConnectionHostName,
                    rfcomm.ConnectionServiceName)
                    .AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                throw DescribeConnectFailure(ex);
            }

            // The OBEX Connect must come first; every later request carries the connection id it
            // returns.
            var connected = await ExchangeAsync(
                socket, BuildConnect(), "MAP sync connection");
            RequireSuccess(connected, "MAP sync connection");

            // The id is read from the Connect response headers; without it no further request
            // could be addressed, so the session ends here.
            var connectionId = ReadConnectionId(connected.Payload);
            if (connectionId is null)
                throw new MapSendException(
                    "map_protocol_error",
                    "The iPhone did not return a MAP connection identifier.");

            // Null selects the root, then two SetPath steps descend to telecom/msg, where both
            // inbox and sent are resolved by name.
            await SetFolderAsync(socket, connectionId.Value, null);
            await SetFolderAsync(socket, connectionId.Value, "telecom");
            await SetFolderAsync(socket, connectionId.Value, "msg");

            // Inbox items are tagged incoming and sent items outgoing, in that order in the list.
            var messages = new List<MapListingMessage>();
            messages.AddRange(await GetListingAsync(
                socket, connectionId.Value, "inbox", "incoming"));
            messages.AddRange(await GetListingAsync(
                socket, connectionId.Value, "sent", "outgoing"));

            // Bodies are fetched one per request on the same connection; the loop replaces each
            // record with a copy carrying the body.
            for (int i = 0; i < messages.Count; i++)
            {
                try
                {
                    messages[i] = messages[i] with
                    {
                        Body = await GetMessageBodyAsync(
                            socket,
                            connectionId.Value,
                            messages[i].Handle)
                    };
                }
                catch
                {
                    // The lightweight listing remains useful if Apple
                    // rejects body retrieval for one item.
                    messages[i] = messages[i] with { Body = messages[i].Subject };
                }
            }

            try
            {
                // Disconnect packet: opcode 0x81, length 8 (3-byte prefix plus a 5-byte connection
                // id header); any failure is ignored since the data is already collected.
                await ExchangeAsync(
                    socket,
                    [0x81, 0x00, 0x08, 0xCB, .. UInt32Bytes(connectionId.Value)],
                    "sync disconnect");
            }
            catch
            {
            }

            // Anonymous result object returned to the caller as object.
            return new
            {
                UpdatedAt = DateTimeOffset.UtcNow,
                Messages = messages
            };
        }
    }

    /// <summary>
    /// One listing entry; Body starts null and is filled in afterwards, falling back to Subject
    /// when retrieval fails.
    /// </summary>
    private sealed record MapListingMessage(
        string Handle,
        string Direction,
        string Subject,
        string DateTime,
        string? SenderName,
        string? SenderAddressing,
        string? RecipientName,
        string? RecipientAddressing,
        bool Read,
        string? Body = null);

    /// <summary>
    /// Computes the time left until NextChannelOpen; a zero or negative gap returns without delay.
    /// </summary>
    private static async Task RespectChannelCooldownAsync()
    {
        var wait = NextChannelOpen - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
    }

    /// <summary>
    /// Validates the recipient and body, opens a MAP session, uploads one bMessage to outbox, and
    /// reports the handle returned by the phone.
    /// </summary>
    private static async Task<object> SendCoreAsync(
        OutgoingMessage message)
    {
        // Keeps only digits and '+', so "+1 (555) 010-0000" becomes "+15550100000".
        var recipient = new string(
            message.Recipient.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // Fewer than three remaining characters, including an empty input, is rejected before any
        // Bluetooth work starts.
        if (recipient.Length < 3)
            throw new MapSendException("invalid_recipient", "Enter a valid phone number.");
        // The limit counts UTF-8 bytes, not characters, so 3000 characters of 3-byte text (9000
        // bytes) are rejected.
        if (Encoding.UTF8.GetByteCount(message.Body) > 8192)
            throw new MapSendException(
                "message_too_large",
                "The message is too large for this Bluetooth send operation.");

        var services = await DeviceInformation.FindAllAsync(
            RfcommDeviceService.GetDeviceSelector(
                RfcommServiceId.FromUuid(MapMas)));

        if (services.Count == 0)
            throw new MapSendException(
                "map_not_found",
                "The iPhone message service is not available.");

        /*
         * A Windows device can expose several paired Bluetooth services.
         * Opening one of them may still fail. Try every candidate.
         */
        RfcommDeviceService? rfcomm = null;
        foreach (var service in services)
        {
            try
            {
                rfcomm = await RfcommDeviceService.FromIdAsync(service.Id);
                if (rfcomm is not null) break;
            }
            catch
            {
                // Inspect the next MAP-capable device instead of exposing
                // an unusable candidate as the user's only option.
            }
        }

        if (rfcomm is null)
            throw new MapSendException(
                "map_access_denied",
                "Windows did not grant access to the iPhone message service.");

        // Disposal at the end of the block closes the channel before SendAsync stamps the cooldown
        // and releases the gate.
        using (rfcomm)
        using (var socket = new StreamSocket())
        {
            try
            {
                await socket.ConnectAsync(
                    rfcomm.ConnectionHostName,
                    rfcomm.ConnectionServiceName)
                    .AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                throw DescribeConnectFailure(ex);
            }

            // Connect, connection id and folder walk match SyncCoreAsync step for step.
            var connected = await ExchangeAsync(socket, BuildConnect(), "MAP connection");
            RequireSuccess(connected, "MAP connection");

            var connectionId = ReadConnectionId(connected.Payload);
            if (connectionId is null)
                throw new MapSendException(
                    "map_protocol_error",
                    "The iPhone did not return a MAP connection identifier.");

            await SetFolderAsync(socket, connectionId.Value, null);
            await SetFolderAsync(socket, connectionId.Value, "telecom");
            await SetFolderAsync(socket, connectionId.Value, "msg");

            // The body is escaped and wrapped in a bMessage envelope, then sent as a single Put
            // rather than split over packets.
            var body = BuildBMessage(recipient, message.Body);
            var push = BuildPush(connectionId.Value, "outbox", body);
            var pushed = await ExchangeAsync(socket, push, "message upload");
            RequireSuccess(pushed, "sending the message");

            // Header 0x01 (Name) in the Put response holds the phone-assigned message handle; null
            // when absent.
            var receipt = ReadUnicodeHeader(pushed.Payload, 0x01);

            try
            {
                // Same 8-byte disconnect packet as in the sync path.
                var disconnect = new List<byte>
                {
                    0x81, 0x00, 0x08, 0xCB
                };
                disconnect.AddRange(UInt32Bytes(connectionId.Value));
                await ExchangeAsync(socket, disconnect.ToArray(), "disconnect");
            }
            catch
            {
                // The message has already been pushed; a failed disconnect
                // is not reported.
            }

            // Queued is always true here because every failure before this point throws;
            // ResponseCode shows the final Put code, e.g. "0xA0".
            return new
            {
                Queued = true,
                Recipient = recipient,
                Handle = receipt,
                ResponseCode = $"0x{pushed.Code:X2}",
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }
    }

    /// <summary>
    /// Maps a connect failure to a MapSendException by matching the Windows error text; any other
    /// message is passed through verbatim.
    /// </summary>
    private static MapSendException DescribeConnectFailure(Exception error)
    {
        var message = error.Message ?? string.Empty;
        // This text accompanies the address-already-in-use socket error, read here as another
        // program holding the same RFCOMM channel.
        if (message.Contains(
                "Only one usage of each socket address",
                StringComparison.OrdinalIgnoreCase))
            return new MapSendException(
                "map_channel_busy",
                "Phone Link is using your iPhone message connection. "
                + "Close Phone Link, wait a moment, and send again.");

        return new MapSendException(
            "map_connect_failed",
            $"Could not connect to iPhone messages: {message}");
    }

    /// <summary>
    /// Runs a multi-packet Get for a folder's message listing and turns each msg element into a
    /// record with the given direction.
    /// </summary>
    private static async Task<MapListingMessage[]>
        GetListingAsync(
            StreamSocket socket,
            uint connectionId,
            string folder,
            string direction)
    {
        // Header order is connection id, Type, Name, then application parameters; GetBodyAsync
        // sends this only in the first packet.
        var headers = new List<byte>
        {
            0xCB
        };
        headers.AddRange(UInt32Bytes(connectionId));

        // The Type value is the ASCII text plus one trailing zero byte from the zero-initialised
        // array: 20 characters give 21 bytes and a 24-byte header.
        var type = Encoding.ASCII.GetBytes("x-bt/MAP-msg-listing");
        var typeValue = new byte[type.Length + 1];
        type.CopyTo(typeValue, 0);
        headers.AddRange(ByteSequenceHeader(0x42, typeValue));
        headers.AddRange(UnicodeHeader(0x01, folder));

        // MaxListCount=50, ListStartOffset=0, SubjectLength=255.
        headers.AddRange(
            ByteSequenceHeader(0x4C, [0x01, 0x02, 0x00, 0x32, 0x02, 0x02, 0x00, 0x00, 0x13,
                0x01, 0xFF]));

        // An empty body means the phone returned no listing data; that yields an empty array, not
        // an error.
        var xmlBytes = await GetBodyAsync(
            socket, connectionId, headers, $"reading {folder} listing");
        if (xmlBytes.Length == 0) return [];

        try
        {
            // Every msg element anywhere in the document is taken; entries with no handle
            // attribute become empty and are dropped by the Where filter.
            return XDocument.Parse(Encoding.UTF8.GetString(xmlBytes))
                .Descendants("msg")
                .Select(node => new MapListingMessage(
                    Handle: (string?)node.Attribute("handle") ?? string.Empty,
                    Direction: direction,
                    Subject: (string?)node.Attribute("subject") ?? string.Empty,
                    DateTime: (string?)node.Attribute("datetime") ?? string.Empty,
                    SenderName: (string?)node.Attribute("sender_name"),
                    SenderAddressing: (string?)node.Attribute("sender_addressing"),
                    RecipientName: (string?)node.Attribute("recipient_name"),
                    RecipientAddressing: (string?)node.Attribute("recipient_addressing"),
                    Read: string.Equals(
                        (string?)node.Attribute("read"),
                        "yes",
                        StringComparison.OrdinalIgnoreCase)))
                .Where(item => item.Handle.Length > 0)
                .ToArray();
        }
        catch (Exception ex)
        {
            throw new MapSendException(
                "map_listing_invalid",
                $"The iPhone returned an unreadable {folder} listing: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetches one message by handle with a multi-packet Get and returns only the text between its
    /// BEGIN:MSG and END:MSG lines.
    /// </summary>
    private static async Task<string> GetMessageBodyAsync(
        StreamSocket socket,
        uint connectionId,
        string handle)
    {
        var headers = new List<byte>
        {
            0xCB
        };
        headers.AddRange(UInt32Bytes(connectionId));

        var type = Encoding.ASCII.GetBytes("x-bt/message");
        var typeValue = new byte[type.Length + 1];
        type.CopyTo(typeValue, 0);
        headers.AddRange(ByteSequenceHeader(0x42, typeValue));

        // GetMessage.Name is the stable msg_listing handle. Attachment=0
        // and Charset=UTF-8 keep this to readable message body text only.
        headers.AddRange(UnicodeHeader(0x01, handle));
        // Tag-length-value triples: tag 0x0A with one byte 0x00, then tag 0x14 with one byte 0x01.
        headers.AddRange(ByteSequenceHeader(0x4C, [0x0A, 0x01, 0x00, 0x14, 0x01, 0x01]));

        var bytes = await GetBodyAsync(socket, connectionId, headers, $"reading message {handle}");
        // Line endings are reduced to LF first, so the markers below only need LF forms.
        var text = Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n");
        // First BEGIN:MSG and last END:MSG are used, so escaped or nested markers in between stay
        // in the text; if either is missing the whole response is kept.
        var begin = text.IndexOf("BEGIN:MSG\n", StringComparison.OrdinalIgnoreCase);
        var end = text.LastIndexOf("\nEND:MSG", StringComparison.OrdinalIgnoreCase);
        if (begin >= 0 && end > begin)
            text = text[(begin + "BEGIN:MSG\n".Length)..end];

        // bMessage uses /END:MSG inside the message body as an escape for
        // END:MSG. Restore only that escape.
        return text.Replace("/END:MSG", "END:MSG", StringComparison.OrdinalIgnoreCase).Trim();
    }

    /// <summary>
    /// Sends OBEX Get packets (opcode 0x83) until the phone answers 0xA0, appending every Body and
    /// End-of-Body header to one buffer.
    /// </summary>
    internal static async Task<byte[]> GetBodyAsync(
        StreamSocket socket,
        uint connectionId,
        List<byte> headers,
        string stage)
    {
        using var body = new MemoryStream();
        bool first = true;
        // At most 8192 round trips; reaching the cap throws rather than returning a partial body.
        for (int packet = 0; packet < 8192; packet++)
        {
            List<byte> request;
            // Only the first packet carries the full request headers; follow-ups send just the
            // connection id to ask for the next chunk.
            if (first) request = headers;
            else
            {
                request = [0xCB];
                request.AddRange(UInt32Bytes(connectionId));
            }

            // OBEX lengths include the 3-byte opcode and length prefix: a 5-byte follow-up request
            // gives length 8.
            int length = 3 + request.Count;
            var response = await ExchangeAsync(
                socket,
                [0x83, (byte)(length >> 8), (byte)length, .. request],
                stage);

            var chunk = ReadBodyHeaders(response.Payload);
            if (chunk.Length > 0) body.Write(chunk);
            // Checked after every write, so a transfer stops as soon as the buffer exceeds 32 MB.
            if (body.Length > 32L * 1024 * 1024)
                throw new MapSendException(
                    "obex_transfer_too_large",
                    $"The iPhone returned more than 32 MB while {stage}.");

            // 0xA0 is final success; 0x90 (Continue) means more packets follow.
            if (response.Code == 0xA0)
                return body.ToArray();
            // Any other code reaches RequireSuccess, which throws for everything except 0x90 and
            // 0xA0.
            if (response.Code != 0x90)
                RequireSuccess(response, stage);

            first = false;
        }
        throw new MapSendException(
            "obex_too_many_packets",
            $"The iPhone did not finish {stage} within the transfer safety limit.");
    }

    /// <summary>
    /// Walks the headers of a response payload and concatenates the values of every 0x48 (Body) and
    /// 0x49 (End-of-Body) header.
    /// </summary>
    internal static byte[] ReadBodyHeaders(byte[] payload)
    {
        using var body = new MemoryStream();
        int offset = 0;

        // Needs at least three bytes left (id plus a two-byte length) before reading a header.
        while (offset + 2 < payload.Length)
        {
            byte id = payload[offset];
            int length = HeaderLength(payload, offset);
            // A length under 3 cannot hold data, so such headers are skipped without writing.
            if ((id is 0x48 or 0x49) && length >= 3)
                body.Write(payload, offset + 3, length - 3);
            // Stepping at least one byte keeps the loop moving when a header claims length zero.
            offset += Math.Max(1, length);
        }

        return body.ToArray();
    }

    /// <summary>
    /// Builds the OBEX Connect request: opcode 0x80, total length 26, version 0x10, flags 0,
    /// maximum packet size 0xFFFF, then a 19-byte Target header.
    /// </summary>
    internal static byte[] BuildConnect()
    {
        // 26 = 7 fixed bytes + 3 header prefix bytes + 16 target bytes; 19 = 3 prefix bytes + 16
        // target bytes.
        var bytes = new List<byte>
        {
            0x80, 0x00, 26, 0x10, 0x00, 0xFF, 0xFF, 0x46, 0x00, 19
        };
        bytes.AddRange(MapTarget);
        return bytes.ToArray();
    }

    /// <summary>
    /// Sends one SetPath (opcode 0x85) to enter a child folder by name, or the root when folder is
    /// null; a non-success reply throws.
    /// </summary>
    private static async Task SetFolderAsync(
        StreamSocket socket,
        uint connectionId,
        string? folder)
    {
        var headers = new List<byte>();
        headers.Add(0xCB);
        headers.AddRange(UInt32Bytes(connectionId));
        // Null becomes an empty name, so the root request still carries a 5-byte Name header
        // holding only the terminator.
        headers.AddRange(UnicodeHeader(0x01, folder ?? ""));

        // Five fixed bytes: opcode, two length bytes, flags 0x02 and constants 0x00. For
        // "telecom": 5 + 5 (connection id) + 19 (name) = 29.
        int length = 5 + headers.Count;
        var request = new List<byte>
        {
            0x85, (byte)(length >> 8), (byte)length, 0x02, 0x00
        };
        request.AddRange(headers);

        // The stage text, used in timeout messages, and the operation text, used in rejection
        // messages, differ slightly for the root case.
        RequireSuccess(
            await ExchangeAsync(socket, request.ToArray(),
                               folder is null ? "message root selection" : $"opening {folder}"),
            folder is null ? "selecting the message root" : $"opening {folder}");
    }

    /// <summary>
    /// Builds one final Put (opcode 0x82) that carries the whole bMessage in an End-of-Body header,
    /// addressed to the named folder.
    /// </summary>
    private static byte[] BuildPush(uint connectionId, string folder, byte[] body)
    {
        var headers = new List<byte> { 0xCB };
        headers.AddRange(UInt32Bytes(connectionId));

        const byte TypeHeader = 0x42;
        var type = Encoding.ASCII.GetBytes("x-bt/message");
        var typeValue = new byte[type.Length + 1];
        type.CopyTo(typeValue, 0);
        headers.AddRange(ByteSequenceHeader(TypeHeader, typeValue));
        headers.AddRange(UnicodeHeader(0x01, folder));

        // Transparent=0, Retry=1, Charset=UTF-8.
        headers.AddRange(ByteSequenceHeader(0x4C, [0x0B, 0x01, 0x00, 0x0C, 0x01, 0x01,
                     0x14, 0x01, 0x01]));
        // The entire body goes in a single 0x49 header, so the upload is always one packet.
        headers.AddRange(ByteSequenceHeader(0x49, body));

        // The OBEX length field has two bytes, so a packet above 65535 bytes cannot be framed and
        // is refused.
        int length = 3 + headers.Count;
        if (length > 0xFFFF)
            throw new MapSendException(
                "message_too_large",
                "The encoded message exceeds the negotiated OBEX packet size.");

        // Big-endian length after the opcode, e.g. length 300 encodes as 0x01, 0x2C.
        return [0x82, (byte)(length >> 8), (byte)length, .. headers];
    }

    /// <summary>
    /// Wraps the user's text in a bMessage envelope addressed to one phone number and returns it as
    /// UTF-8 bytes.
    /// </summary>
    private static byte[] BuildBMessage(string recipient, string text)
    {
        // Prevent user-pasted control markers from ending the message
        // container early, then convert line breaks to CRLF.
        text = text.Replace("\r\nEND:MSG", "\r\n/END:MSG", StringComparison.OrdinalIgnoreCase)
            .Replace("\nEND:MSG", "\r\n/END:MSG", StringComparison.OrdinalIgnoreCase)
            .Replace("\r", "")
            .Replace("\n", "\r\n");

        // Example: text "hi" gives "BEGIN:MSG\r\nhi\r\nEND:MSG\r\n", 11 + 2 + 11 = 24 bytes.
        var body = "BEGIN:MSG\r\n" + text + "\r\nEND:MSG\r\n";
        // LENGTH counts UTF-8 bytes of the whole MSG block including its markers, so the "hi"
        // example above declares LENGTH:24.
        var bodyBytes = Encoding.UTF8.GetByteCount(body);

        // SMS_GSM refers to the message envelope. The UTF-8 body remains
        // end-to-end text; carrier segmentation and transport encoding are
        // owned by the cellular stack.
        var message =
            "BEGIN:BMSG\r\nVERSION:1.0\r\nSTATUS:UNREAD\r\n"
            + "TYPE:SMS_GSM\r\nFOLDER:telecom/msg/outbox\r\n"
            + "BEGIN:BENV\r\nBEGIN:VCARD\r\nVERSION:2.1\r\nN:\r\n"
            + $"TEL:{recipient}\r\nEND:VCARD\r\n"
            + "BEGIN:BBODY\r\nCHARSET:UTF-8\r\n"
            + $"LENGTH:{bodyBytes}\r\n"
            + body
            + "END:BBODY\r\nEND:BENV\r\nEND:BMSG\r\n";

        // The envelope and body are encoded together; no byte-order mark is added.
        return Encoding.UTF8.GetBytes(message);
    }

    /// <summary>
    /// Code is the response opcode byte; Payload is everything after the 3-byte opcode and length
    /// prefix.
    /// </summary>
    internal sealed record ObexResponse(byte Code, byte[] Payload);

    /// <summary>
    /// Writes one packet and reads one complete response, bounding each write, flush and read at 8
    /// seconds.
    /// </summary>
    internal static async Task<ObexResponse> ExchangeAsync(
        StreamSocket socket,
        byte[] packet,
        string stage)
    {
        try
        {
            // A new writer per call, detached at the end so that disposing it does not close the
            // socket's output stream.
            using var writer = new DataWriter(socket.OutputStream);
            writer.WriteBytes(packet);
            await writer.StoreAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(8));
            await writer.FlushAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(8));
            writer.DetachStream();

            /*
             * Build a fresh reader per logical packet. WinRT cached and
             * partial-read states are not safe to reuse across an
             * OBEX connect/message/disconnect control exchange.
             */
            using var reader = new DataReader(socket.InputStream)
            {
                InputStreamOptions = InputStreamOptions.Partial
            };
            // Partial mode lets LoadAsync return fewer bytes than asked; under three bytes means
            // the response prefix itself is incomplete.
            if (await reader.LoadAsync(3).AsTask()
                .WaitAsync(TimeSpan.FromSeconds(8)) < 3L)
                throw new MapSendException(
                    "short_response",
                    $"The iPhone returned an incomplete response during {stage}.");

            // Response prefix: code byte, then a big-endian 16-bit length that includes these
            // three bytes.
            var code = reader.ReadByte();
            // Example: bytes 0x00 0x08 give length 8, leaving 5 payload bytes to read.
            int length = (reader.ReadByte() << 8) | reader.ReadByte();
            int remaining = Math.Max(0, length - 3);
            var payload = new byte[remaining];

            int offset = 0;
            // Reads until the declared length is filled; a zero-byte load means the stream ended
            // and stops the loop.
            while (offset < remaining)
            {
                uint count = await reader.LoadAsync((uint)(remaining - offset))
                    .AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(8));
                if (count == 0L) break;
                var chunk = new byte[(int)count];
                reader.ReadBytes(chunk);
                Buffer.BlockCopy(chunk, 0, payload, offset, (int)count);
                offset += (int)count;
            }
            // A short payload throws instead of returning partial data that later header parsing
            // could misread.
            if (offset != remaining)
                throw new MapSendException(
                    "short_response",
                    $"The iPhone returned a truncated response during {stage}.");

            // Detaching keeps the input stream open for the next exchange when the reader is
            // disposed.
            reader.DetachStream();
            return new ObexResponse(code, payload);
        }
        catch (TimeoutException)
        {
            // Only timeouts are converted here; other exceptions reach the caller unchanged.
            throw new MapSendException(
                "map_timeout",
                $"The iPhone did not answer during {stage}.");
        }
    }

    /// <summary>
    /// Returns on 0x90 or 0xA0 and throws a MapSendException for every other response code.
    /// </summary>
    internal static void RequireSuccess(
        ObexResponse response,
        string operation)
    {
        if (response.Code == 0x90 || response.Code == 0xA0)
            return;

        // 0xC3 gets its own error code and instructions for the phone's Bluetooth settings instead
        // of the generic rejection.
        if (response.Code == 0xC3)
            throw new MapSendException(
                "map_notifications_disabled",
                "On your iPhone, open Settings → Bluetooth → tap ⓘ beside this PC → "
                + "turn on Show Notifications, then try again.");

        // Known codes get a short reason; unlisted codes fall back to "rejected", and the hex code
        // is always included.
        var reason = response.Code switch
        {
            0xC0 => "bad request",
            0xC1 => "unauthorized",
            0xC4 => "not found",
            0xC6 => "not acceptable",
            0xD1 => "not implemented",
            0xD3 => "service unavailable",
            _ => "rejected"
        };

        throw new MapSendException(
            "map_rejected",
            $"The iPhone {reason} {operation} (OBEX 0x{response.Code:X2}).");
    }

    /// <summary>
    /// Finds the 0xCB (Connection Id) header in a Connect response and returns its 4-byte
    /// big-endian value, or null if none appears.
    /// </summary>
    internal static uint? ReadConnectionId(byte[] payload)
    {
        // Connect has four mandatory OBEX setup bytes, then headers.
        for (int offset = 4; offset + 4 < payload.Length;
             offset += HeaderLength(payload, offset))
        {
            // HeaderLength steps over any other header; a 4-byte header like 0xCB advances by 5.
            if (payload[offset] != 0xCB) continue;
            // Example: bytes 0x00 0x00 0x00 0x01 after 0xCB give id 1.
            return
                ((uint)payload[offset + 1] << 24) |
                ((uint)payload[offset + 2] << 16) |
                ((uint)payload[offset + 3] << 8) |
                payload[offset + 4];
        }
        return null;
    }

    /// <summary>
    /// Returns the first header with the wanted id decoded as UTF-16 big-endian text, or null when
    /// it is missing.
    /// </summary>
    private static string? ReadUnicodeHeader(byte[] payload, byte wanted)
    {
        for (int offset = 0; offset + 2 < payload.Length;)
        {
            byte id = payload[offset];
            int length = HeaderLength(payload, offset);
            // Length 5 is the minimum: 3 prefix bytes plus one 2-byte character or terminator.
            if (id == wanted && length >= 5)
            {
                var raw = payload.AsSpan(offset + 3, length - 3).ToArray();
                // Strips one trailing two-byte null terminator so it does not appear in the
                // returned string.
                if (raw.Length >= 2 && raw[^1] == 0 && raw[^2] == 0)
                    Array.Resize(ref raw, raw.Length - 2);
                return Encoding.BigEndianUnicode.GetString(raw);
            }
            offset += Math.Max(1, length);
        }
        return null;
    }

    /// <summary>
    /// Header size from the top two id bits: 00 and 01 read a 2-byte length, clipped to the bytes
    /// left when that field is cut off; 10 is 2 bytes; 11 is 5 bytes.
    /// </summary>
    private static int HeaderLength(byte[] bytes, int offset) =>
        (bytes[offset] & 0xC0) is 0x00 or 0x40
            ? offset + 2 >= bytes.Length
                ? bytes.Length - offset
                : (bytes[offset + 1] << 8) | bytes[offset + 2]
            : (bytes[offset] & 0xC0) == 0x80 ? 2 : 5;

    /// <summary>
    /// Encodes text as UTF-16 big-endian with a terminating null: "inbox" becomes 12 bytes and a
    /// 15-byte header.
    /// </summary>
    internal static byte[] UnicodeHeader(byte id, string value)
    {
        var raw = Encoding.BigEndianUnicode.GetBytes(value + "\0");
        return ByteSequenceHeader(id, raw);
    }

    /// <summary>
    /// Prefixes a value with its id and a 16-bit big-endian length that counts the 3 prefix bytes.
    /// </summary>
    internal static byte[] ByteSequenceHeader(byte id, byte[] value)
    {
        int length = value.Length + 3;
        var bytes = new List<byte> { id, (byte)(length >> 8), (byte)length };
        bytes.AddRange(value);
        return bytes.ToArray();
    }

    /// <summary>
    /// Big-endian order, as OBEX expects: 0x01020304 becomes 01 02 03 04.
    /// </summary>
    internal static byte[] UInt32Bytes(uint value) =>
        [
            (byte)(value >> 24),
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)value
        ];
}
