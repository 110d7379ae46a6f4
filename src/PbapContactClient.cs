/*
 * Reads the contact list from a paired phone over Bluetooth RFCOMM and returns it with a UTC
 * timestamp. SyncAsync holds a one-slot semaphore for the whole run. It opens the first reachable
 * RFCOMM service for PbapPse, connects a socket, then sends an OBEX connect built by BuildConnect,
 * a phonebook GET and a disconnect through MapMessageClient helpers. The connection identifier
 * from the connect reply is repeated in the later packets. Failures before the data is read
 * surface as MapSendException with a short code. ParseVCards, Normalize and DecodeValue form a
 * separate vCard reader that builds Contact records with hashed ids.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;

namespace Continuum.Native;

/// <summary>
/// iPhone phonebook via PBAP/OBEX, using the already-paired Windows RFCOMM service.
/// </summary>
internal static class PbapContactClient
{
    internal static readonly Guid PbapPse = Guid.Parse("0000112f-0000-1000-8000-00805f9b34fb");
    private static readonly byte[] PbapTarget = Convert.FromHexString("796135F0F0C511D809660800200C9A66");
    /// <summary>
    /// Allows one SyncAsync at a time, so two syncs never drive the phone connection concurrently;
    /// it is released in the finally block even when a step throws.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<object> SyncAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var devices = await DeviceInformation.FindAllAsync(
                RfcommDeviceService.GetDeviceSelector(RfcommServiceId.FromUuid(PbapPse)));
            if (devices.Count == 0)
                throw new MapSendException("pbap_not_found",
                    "The iPhone contact service is not available. Enable Sync Contacts in the iPhone Bluetooth settings for this PC.");

            RfcommDeviceService? service = null;
            // Takes the first device whose service opens; an exception from one device is
            // swallowed so the next is still tried.
            foreach (var d in devices)
            {
                try
                {
                    service = await RfcommDeviceService.FromIdAsync(d.Id);
                    if (service != null) break;
                }
                catch { }
            }
            if (service == null)
                throw new MapSendException("pbap_access_denied", "Windows did not grant access to iPhone contacts.");

            using var _ = service;
            using var socket = new StreamSocket();
            try
            {
                // The connect is bounded at 10 seconds; a timeout or any other failure is rethrown
                // as pbap_connect_failed carrying the original message.
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName)
                    .AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                throw new MapSendException("pbap_connect_failed",
                    "Could not connect to iPhone contacts: " + ex.Message);
            }

            var response = await MapMessageClient.ExchangeAsync(socket, BuildConnect(), "PBAP connection");
            ObexResponsePolicy.RequireSuccess(response.Code, "opening iPhone contacts", "pbap");
            // Later packets carry this identifier, so a reply without one ends the sync.
            var connectionId = MapMessageClient.ReadConnectionId(response.Payload)
                ?? throw new MapSendException("pbap_protocol_error", "The iPhone did not return a PBAP connection identifier.");

            // GET packet: the connection identifier (0xCB plus four bytes), a type header holding
            // a null-terminated ASCII string, the object name, and an application-parameters
            // header passed as given.
            var firstPacket = new List<byte> { 0xCB };
            firstPacket.AddRange(MapMessageClient.UInt32Bytes(connectionId));
            firstPacket.AddRange(MapMessageClient.ByteSequenceHeader(0x42,
                Encoding.ASCII.GetBytes("x-bt/phonebook").Append((byte)0).ToArray()));
            firstPacket.AddRange(MapMessageClient.UnicodeHeader(0x01, "telecom/pb.vcf"));
            firstPacket.AddRange(MapMessageClient.ByteSequenceHeader(0x4C, [0x04, 0x02, 0x03, 0xE8, 0x07, 0x01, 0x01]));
            var body = await MapMessageClient.GetBodyAsync(socket, connectionId, firstPacket, "reading the iPhone phonebook");
            var contacts = PhonebookParser.Parse(Encoding.UTF8.GetString(body));

            try
            {
                // Length 0x0008 is 3 bytes of opcode and length, 1 header byte and 4 identifier
                // bytes. Errors are ignored here because the contacts are already read.
                var disconnect = new List<byte> { 0x81, 0x00, 0x08, 0xCB };
                disconnect.AddRange(MapMessageClient.UInt32Bytes(connectionId));
                await MapMessageClient.ExchangeAsync(socket, disconnect.ToArray(), "PBAP disconnect");
            }
            catch { }

            return new { SyncedAt = DateTimeOffset.UtcNow, Contacts = contacts };
        }
        finally
        {
            Gate.Release();
        }
    }

    private static byte[] BuildConnect()
    {
        // Length 0x001A = 26 is the 10 bytes listed plus the 16-byte PbapTarget; the inner length
        // 0x0013 = 19 is 3 header bytes plus those 16.
        var packet = new List<byte> { 0x80, 0x00, 0x1A, 0x10, 0x00, 0xFF, 0xFF, 0x46, 0x00, 0x13 };
        packet.AddRange(PbapTarget);
        return packet.ToArray();
    }

    private static Contact[] ParseVCards(string text)
    {
        // After line endings become \n, a newline followed by a space or tab is removed, joining a
        // folded line to the one before it.
        text = Regex.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), "\n[ \\t]", "");
        var result = new List<Contact>();
        // Each piece after a BEGIN:VCARD marker is one card; text before the first marker also
        // forms a block and yields a contact only if it has a TEL line.
        foreach (var block in text.Split("BEGIN:VCARD", StringSplitOptions.RemoveEmptyEntries))
        {
            string? name = null, email = null, company = null, title = null, photo = null;
            var numbers = new List<string>();
            foreach (var raw in block.Split('\n'))
            {
                var line = raw.Trim();
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var field = line[..colon];
                var value = DecodeValue(line[(colon + 1)..]);
                // FN always wins; N is used only while no name is set, reordered so "Doe;Jane;;;"
                // becomes "Jane Doe".
                if (field.StartsWith("FN", StringComparison.OrdinalIgnoreCase)) name = value;
                else if (name == null && field.StartsWith("N", StringComparison.OrdinalIgnoreCase))
                    name = string.Join(' ', value.Split(';').Reverse().Where(x => x.Length > 0));
                else if (field.StartsWith("TEL", StringComparison.OrdinalIgnoreCase))
                {
                    var n = Normalize(value);
                    // Numbers shorter than three characters after normalizing are dropped, and
                    // exact duplicates are kept once.
                    if (n.Length >= 3 && !numbers.Contains(n)) numbers.Add(n);
                }
                else if (field.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase) && email == null) email = value;
                else if (field.StartsWith("ORG", StringComparison.OrdinalIgnoreCase) && company == null) company = value.Replace(';', ' ').Trim();
                else if (field.StartsWith("TITLE", StringComparison.OrdinalIgnoreCase) && title == null) title = value;
                else if (field.StartsWith("PHOTO", StringComparison.OrdinalIgnoreCase) && photo == null)
                {
                    // The photo is kept only when the value is valid Base64 of at most 2,000,000
                    // bytes. The MIME type is PNG if the field mentions PNG, otherwise JPEG.
                    try
                    {
                        var bytes = Convert.FromBase64String(value);
                        if (bytes.Length <= 2_000_000)
                            photo = $"data:{(field.Contains("PNG", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg")};base64,{value}";
                    }
                    catch { }
                }
            }
            // Cards without a usable number are skipped; a blank name falls back to the first
            // number.
            if (numbers.Count == 0) continue;
            name = string.IsNullOrWhiteSpace(name) ? numbers[0] : name.Trim();
            var key = numbers.Count > 0 ? string.Join('|', numbers.Select(number => new string(number.Where(char.IsDigit).ToArray())).Where(number => number.Length > 0).OrderBy(number => number)) : name.Trim().ToLowerInvariant();
            // The key joins the digit-only numbers in sorted order, so numbers "+15550100" and
            // "5550199" give key "15550100|5550199" whatever their order in the card. The id is
            // the first 16 hex characters of its SHA-256.
            var id = "contact-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..16];
            result.Add(new Contact(id, name, numbers.ToArray(), photo, email, company, title));
        }
        // Cards with the same number list in the same order collapse to the first one.
        return result.GroupBy(c => string.Join('|', c.Numbers)).Select(g => g.First()).ToArray();
    }

    private static string Normalize(string value)
    {
        // Keeps a leading + (after whitespace) and all digits, so "+1 (555) 010-2030" becomes
        // "+15550102030".
        bool plus = value.TrimStart().StartsWith('+');
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return plus ? "+" + digits : digits;
    }

    private static string DecodeValue(string value)
    {
        // Commas, semicolons and \n are unescaped first. A value still containing = is treated as
        // hex after removing soft breaks and every =, then decoded as UTF-8, so "=C3=A9" gives
        // "é". If that fails the unescaped value is returned.
        value = value.Replace("\\,", ",").Replace("\\;", ";").Replace("\\n", "\n", StringComparison.OrdinalIgnoreCase);
        if (!value.Contains('=')) return value;
        try
        {
            return Encoding.UTF8.GetString(Convert.FromHexString(value.Replace("=\n", "").Replace("=", "")));
        }
        catch { return value; }
    }

    /// <summary>
    /// Numbers keep first-seen order, which the grouping in ParseVCards relies on.
    /// </summary>
    private sealed record Contact(string Id, string Name, string[] Numbers, string? Photo, string? Email, string? Company, string? Title);
}
