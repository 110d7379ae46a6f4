// Stand-in for a paired iPhone: for each RFCOMM service a described device offers, a loopback
// listener that serves the described phone's MAP (1132), PBAP (112F) or Hands-Free AG (111F), and
// changes the phone as jobs act. Written from what Continuum's own clients send and read.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Continuum.Native.StandIn;

internal static class Phone
{
    private static readonly byte[] MapTarget = Convert.FromHexString("BB582B40420C11DBB0DE0800200C9A66");
    private static readonly byte[] PbapTarget = Convert.FromHexString("796135F0F0C511D809660800200C9A66");
    private static readonly string[] MapFolders = ["telecom", "telecom/msg", "telecom/msg/inbox", "telecom/msg/outbox", "telecom/msg/sent", "telecom/msg/deleted"];
    private static uint connections;

    internal static int Listen(DescribedPhone phone, string service)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                        try
                        {
                            if (service == "111F") await HandsFreeAsync(phone, client.GetStream());
                            else await ObexAsync(phone, service == "1132", client.GetStream());
                        }
                        catch (IOException) { }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task HandsFreeAsync(DescribedPhone phone, NetworkStream stream)
    {
        var line = new StringBuilder();
        var buffer = new byte[512];
        for (int read; (read = await stream.ReadAsync(buffer)) > 0;)
            foreach (var value in buffer[..read])
            {
                if (value is not ((byte)'\r' or (byte)'\n'))
                {
                    line.Append((char)value);
                    continue;
                }
                var command = line.ToString().Trim().ToUpperInvariant();
                line.Clear();
                if (command.Length > 0) await stream.WriteAsync(Encoding.ASCII.GetBytes(Answer(phone, command)));
            }
    }

    // Each answer ends with OK or ERROR; a command with nothing to act on answers ERROR.
    private static string Answer(DescribedPhone phone, string command)
    {
        const string Ok = "\r\nOK\r\n", Error = "\r\nERROR\r\n";
        if (command.StartsWith("ATD") && command.EndsWith(';')) return phone.Dial(command[3..^1]) ? Ok : Error;
        lock (phone)
        {
            var call = phone.Call;
            switch (command)
            {
                // AT+CIND? answers ERROR when the phone has no battery level. Signal is always 5
                // and roaming always 0, and a battery of 57 reports 57 / 20 = 2.
                case "AT+CIND?" when phone.Battery is { } battery:
                    var setup = call?.State switch { "incoming" => 1, "dialing" => 2, "alerting" => 3, _ => 0 };
                    return $"\r\n+CIND: 1,{(call?.State is "active" or "held" ? 1 : 0)},{setup},{(call?.State == "held" ? 1 : 0)},5,0,{Math.Clamp(battery / 20, 0, 5)}\r\n" + Ok;
                case "ATA" when call?.State == "incoming":
                    call.State = "active";
                    return Ok;
                case "AT+CHUP" when call is not null:
                    phone.Call = null;
                    return Ok;
                case "AT+CLCC":
                    var status = Array.IndexOf(["active", "held", "dialing", "alerting", "incoming", "waiting"], call?.State);
                    return (call is null ? "" : $"\r\n+CLCC: 1,{(call.Direction == "incoming" ? 1 : 0)},{status},0,0,\"{call.Number}\",129\r\n") + Ok;
                // Every other command answers ERROR here, including AT+BRSF, AT+CIND=? and
                // AT+CMER, which a real Hands-Free gateway accepts during service-level setup. No
                // unsolicited RING or +CIEV is ever sent.
                default:
                    return Error;
            }
        }
    }

    private static async Task ObexAsync(DescribedPhone phone, bool map, NetworkStream stream)
    {
        var path = "";
        var maximum = 255;
        byte[]? rest = null;
        while (true)
        {
            var packet = await ReadPacketAsync(stream);
            if (packet is null) return;
            // Only final GET (0x83) and final PUT (0x82) are served. A non-final PUT or GET gets
            // Not Implemented (0xD1), so a push spread over several packets fails. Abort (0xFF)
            // also gets 0xD1, unlike OBEX servers, which answer it with Success.
            var opcode = packet[0];
            var headers = Headers(packet, opcode switch { 0x80 => 7, 0x85 => 5, _ => 3 });
            var name = headers.TryGetValue(0x01, out var raw) ? Encoding.BigEndianUnicode.GetString(raw).TrimEnd('\0') : "";
            var type = headers.TryGetValue(0x42, out raw) ? Encoding.ASCII.GetString(raw).TrimEnd('\0') : null;
            byte[] reply;
            if (opcode == 0x80)
            {
                maximum = packet[5] << 8 | packet[6];
                var allowed = map ? phone.ShowNotifications : phone.SyncContacts;
                reply = !headers.TryGetValue(0x46, out raw) || !raw.SequenceEqual(map ? MapTarget : PbapTarget) ? Packet(0xC6)
                    : !allowed ? Packet(0xC3)
                    : Packet(0xA0, [0x10, 0x00, 0xFF, 0xFF, 0xCB, .. BigEndian(Interlocked.Increment(ref connections))], Header(0x4A, map ? MapTarget : PbapTarget));
            }
            else if (opcode == 0x81)
            {
                await stream.WriteAsync(Packet(0xA0));
                return;
            }
            else if (opcode == 0x85)
            {
                // PBAP SetPath always answers Not Found here, so a PBAP client must pull the full
                // name telecom/pb.vcf. For MAP, only the folders in MapFolders can be entered.
                var target = (packet[3] & 1) == 1 ? path[..Math.Max(0, path.LastIndexOf('/'))] : name.Length == 0 ? "" : Join(path, name);
                var found = map && (target.Length == 0 || MapFolders.Contains(target));
                if (found) path = target;
                reply = Packet(found ? (byte)0xA0 : (byte)0xC4);
            }
            else if (opcode == 0x83 && type is null && rest is not null)
                (reply, rest) = Chunk(rest, maximum);
            else if (opcode == 0x83)
            {
                // Application parameters (0x4C), such as list counts or filters, are never read,
                // so the whole folder listing or phonebook is always sent.
                var body = type switch
                {
                    "x-bt/MAP-msg-listing" when map => Listing(phone, Join(path, name)),
                    "x-bt/message" when map => Message(phone, name),
                    "x-bt/phonebook" when !map && name == "telecom/pb.vcf" => phone.Contacts,
                    _ => null,
                };
                (reply, rest) = body is null ? (Packet(0xC4), null) : Chunk(Encoding.UTF8.GetBytes(body), maximum);
            }
            else if (opcode == 0x82 && map && type == "x-bt/message" && Join(path, name) == "telecom/msg/outbox"
                && (headers.GetValueOrDefault((byte)0x49) ?? headers.GetValueOrDefault((byte)0x48)) is { } pushed)
                reply = Packet(0xA0, Header(0x01, Encoding.BigEndianUnicode.GetBytes(Store(phone, Encoding.UTF8.GetString(pushed)) + "\0")));
            else
                reply = Packet(opcode == 0x82 ? (byte)0xC0 : (byte)0xD1);
            await stream.WriteAsync(reply);
        }
    }

    private static string Join(string path, string name) => path.Length == 0 ? name : path + "/" + name;

    // A body larger than the client's packet size goes in several packets: Body (0x90 Continue), then End of Body.
    private static (byte[] Reply, byte[]? Left) Chunk(byte[] body, int maximum)
    {
        var size = Math.Max(1, maximum - 6);
        return body.Length > size
            ? (Packet(0x90, Header(0x48, body[..size])), body[size..])
            : (Packet(0xA0, Header(0x49, body)), null);
    }

    private static string? Listing(DescribedPhone phone, string folder)
    {
        if (!MapFolders.Contains(folder) || folder.Count(c => c == '/') != 2) return null;
        lock (phone)
            return new XElement("MAP-msg-listing", new XAttribute("version", "1.0"),
                phone.Messages.Where(message => "telecom/msg/" + message.Folder == folder).Select(message => new XElement("msg",
                    new XAttribute("handle", message.Handle),
                    new XAttribute("subject", message.Subject),
                    new XAttribute("datetime", message.Datetime),
                    Attribute("sender_name", message.SenderName),
                    Attribute("sender_addressing", message.SenderAddressing),
                    Attribute("recipient_name", message.RecipientName),
                    Attribute("recipient_addressing", message.RecipientAddressing),
                    new XAttribute("type", "SMS_GSM"),
                    new XAttribute("read", message.Read ? "yes" : "no")))).ToString();
    }

    private static XAttribute? Attribute(string name, string? value) => value is null ? null : new XAttribute(name, value);

    // A bMessage whose body escapes any line that would end it early as /END:MSG.
    private static string? Message(DescribedPhone phone, string handle)
    {
        DescribedMessage? message;
        lock (phone) message = phone.Messages.FirstOrDefault(item => item.Handle == handle);
        if (message is null) return null;
        var text = Regex.Replace(message.Body.ReplaceLineEndings("\r\n"), "^END:MSG", "/END:MSG", RegexOptions.Multiline);
        return $"BEGIN:BMSG\r\nVERSION:1.0\r\nSTATUS:{(message.Read ? "READ" : "UNREAD")}\r\nTYPE:SMS_GSM\r\nFOLDER:telecom/msg/{message.Folder}\r\n"
            + $"BEGIN:VCARD\r\nVERSION:2.1\r\nN:{message.SenderName}\r\nTEL:{message.SenderAddressing}\r\nEND:VCARD\r\nBEGIN:BENV\r\n"
            + $"BEGIN:VCARD\r\nVERSION:2.1\r\nN:{message.RecipientName}\r\nTEL:{message.RecipientAddressing}\r\nEND:VCARD\r\nBEGIN:BBODY\r\nCHARSET:UTF-8\r\n"
            + $"LENGTH:{Encoding.UTF8.GetByteCount($"BEGIN:MSG\r\n{text}\r\nEND:MSG\r\n")}\r\nBEGIN:MSG\r\n{text}\r\nEND:MSG\r\nEND:BBODY\r\nEND:BENV\r\nEND:BMSG\r\n";
    }

    // Sends a pushed bMessage: the body ends at the first END:MSG line, and /END:MSG lines are restored.
    private static string Store(DescribedPhone phone, string bmessage)
    {
        var body = Regex.Match(bmessage, "BEGIN:MSG\r\n(.*?)\r\nEND:MSG\r\n", RegexOptions.Singleline).Groups[1].Value;
        body = Regex.Replace(body, "^/END:MSG", "END:MSG", RegexOptions.Multiline);
        var message = new DescribedMessage
        {
            Handle = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..8]),
            Folder = "sent",
            Subject = body.Length > 255 ? body[..255] : body,
            Datetime = DateTime.Now.ToString("yyyyMMdd'T'HHmmss"),
            RecipientAddressing = Regex.Match(bmessage, "^TEL:(.*?)\r$", RegexOptions.Multiline).Groups[1].Value,
            Read = true,
            Body = body,
        };
        lock (phone) phone.Messages.Add(message);
        return message.Handle;
    }

    private static async Task<byte[]?> ReadPacketAsync(Stream stream)
    {
        var packet = new byte[3];
        if (await stream.ReadAtLeastAsync(packet, 3, throwOnEndOfStream: false) < 3) return null;
        Array.Resize(ref packet, Math.Max(3, packet[1] << 8 | packet[2]));
        await stream.ReadExactlyAsync(packet.AsMemory(3));
        return packet;
    }

    private static Dictionary<byte, byte[]> Headers(byte[] packet, int offset)
    {
        var headers = new Dictionary<byte, byte[]>();
        while (offset < packet.Length)
        {
            var id = packet[offset];
            var length = (id & 0xC0) switch { 0x80 => 2, 0xC0 => 5, _ => packet[offset + 1] << 8 | packet[offset + 2] };
            var start = (id & 0xC0) is 0x00 or 0x40 ? 3 : 1;
            headers[id] = packet[(offset + start)..(offset + length)];
            offset += length;
        }
        return headers;
    }

    private static byte[] Header(byte id, byte[] value) => [id, (byte)((value.Length + 3) >> 8), (byte)(value.Length + 3), .. value];

    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static byte[] Packet(byte code, params byte[][] parts)
    {
        var length = 3 + parts.Sum(part => part.Length);
        return [code, (byte)(length >> 8), (byte)length, .. parts.SelectMany(part => part)];
    }
}
