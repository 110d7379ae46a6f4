using System.Security.Cryptography;

namespace Continuum.Native.Tests;

public class BluetoothJobTests
{
    /// <summary>
    /// Builds a description of one classic iPhone, connected unless told otherwise, offering the
    /// given short service ids and carrying optional phone state such as messages, contacts or a
    /// call.
    /// </summary>
    private static object Phone(string id, string[] services, object? phone = null, bool connected = true) =>
        new { devices = new[] { new { id, name = "iPhone", address = "A4C3F0851E2B", connected, services, phone } } };

    [Fact]
    public async Task SnapshotTakesEachIPhonesOwnBatteryFromTheAepPropertyThenGattThenHandsFree()
    {
        // Three iPhones: a classic one with an AEP battery of 80 and a hands-free phone at 20, and
        // two LE ones read through the GATT Battery Service at 55 and 35.
        var (exit, snapshot) = await Native.RunAsync(new
        {
            devices = new object[]
            {
                new { id = "classic", name = "iPhone A", address = "A1", connected = true, batteryLife = 80, services = new[] { "111F" }, phone = new { battery = 20 } },
                new { id = "le", name = "iPhone B", address = "B2", le = true, connected = true, gattBattery = 55 },
                new { id = "le2", name = "iPhone C", address = "C3", le = true, connected = true, gattBattery = 35 },
            },
            pnp = new[] { new { Name = "Apple Mobile Device USB", Status = "OK", PNPDeviceID = @"USB\VID_05AC&PID_12A8\01", Service = "usbaapl64" } },
        }, "--snapshot");
        Assert.Equal(0, exit);
        var rows = snapshot.GetProperty("peripherals");
        // Rows are expected in description order, and the classic device reports 80 rather than
        // the 20 its hands-free phone holds.
        Assert.Equal([80, 55, 35], rows.EnumerateArray().Select(row => row.GetProperty("battery").GetInt32()));
        Assert.Equal("A1".PadLeft(12, '0'), rows[0].GetProperty("deviceAddress").GetString());
        Assert.Equal("bluetooth-le", rows[1].GetProperty("source").GetString());
        // The description's only PnP entity is an Apple mobile device on USB, and the first row is
        // expected to give usb as its transport.
        Assert.Equal("usb", rows[0].GetProperty("transport").GetString());

        // Two hands-free iPhones, and an Apple keyboard on USB that is no iPhone.
        await using var native = await Native.ServeAsync(new
        {
            devices = new[] { "A1", "B2" }.Select((address, index) => new { id = address, name = "iPhone " + address, address, connected = true, services = new[] { "111F" }, phone = new { battery = 47 + 40 * index } }),
            pnp = new[] { new { Name = "Apple Magic Keyboard", Status = "OK", PNPDeviceID = @"USB\VID_05AC&PID_024F\02", Service = "HidUsb" } },
        });
        rows = (await native.SendAsync("device.presentation")).Result().GetProperty("peripherals");
        // The phones hold 47 and 87, yet the hands-free path is expected to give 40 and 80.
        Assert.Equal([40, 80], rows.EnumerateArray().Select(row => row.GetProperty("battery").GetInt32()));
        Assert.False(rows[0].GetProperty("hfpReported").GetBoolean());
        Assert.False(rows[0].GetProperty("batteryPlusCharging").GetBoolean());
    }

    [Fact]
    public async Task ProbeReportsEachProfileAcceptedOrRefusedWithItsObexCode()
    {
        // Offers 1132 and 112F, the services the map and pbap tests use alone; with syncContacts
        // off, only the phonebook side is expected to refuse its OBEX connection.
        await using var native = await Native.ServeAsync(Phone("probe", ["1132", "112F"], new { syncContacts = false }));
        var probe = (await native.SendAsync("profile.probe")).Result();
        Assert.True(probe.GetProperty("map").GetProperty("obex").GetProperty("accepted").GetBoolean());
        var pbap = probe.GetProperty("pbap").GetProperty("obex");
        Assert.False(pbap.GetProperty("accepted").GetBoolean());
        // The refusal is reported as the raw OBEX response code in hex.
        Assert.Equal("0xC3", pbap.GetProperty("responseCode").GetString());
    }

    [Fact]
    public async Task SentMessageComesBackInSentWithItsBodyBesideTheInbox()
    {
        var inbox = new { handle = "01", folder = "inbox", subject = "Hi", datetime = "20261209T081500", senderAddressing = "+15550100", body = "See you at nine." };
        // 250 listed messages of 255-character subjects: the listing comes in more than one packet.
        var subject = string.Concat(Enumerable.Repeat("See you at nine. ", 15));
        // Handles run 0000 to 00F9 in hex; the busy server is disposed after its one assert, so
        // the next ServeAsync reaches a fresh process on the same pipe name.
        await using (var busy = await Native.ServeAsync(Phone("busy", ["1132"], new { messages = Enumerable.Range(0, 250).Select(index => inbox with { handle = $"{index:X4}", subject = subject }) })))
            Assert.Equal(250, (await busy.SendAsync("messages.sync")).Result().GetProperty("messages").GetArrayLength());
        await using var native = await Native.ServeAsync(Phone("map", ["1132"], new { messages = new[] { inbox } }));

        // The recipient carries spaces and parentheses, and the body holds an END:MSG line that
        // the test expects back unchanged.
        var sent = (await native.SendAsync("message.send", new { recipient = "+1 (555) 0100", body = "Agenda:\nEND:MSG\nthen lunch" })).Result();
        var handle = sent.GetProperty("handle").GetString();
        Assert.False(string.IsNullOrEmpty(handle));

        var messages = (await native.SendAsync("messages.sync")).Result().GetProperty("messages").EnumerateArray().ToArray();
        Assert.Equal(["incoming", "outgoing"], messages.Select(message => message.GetProperty("direction").GetString()));
        Assert.Equal("See you at nine.", messages[0].GetProperty("body").GetString());
        Assert.Equal(handle, messages[1].GetProperty("handle").GetString());
        Assert.Equal("Agenda:\nEND:MSG\nthen lunch", messages[1].GetProperty("body").GetString());
        Assert.Equal("+15550100", messages[1].GetProperty("recipientAddressing").GetString());
    }

    [Fact]
    public async Task ContactsSyncReadsGroupedPropertiesAndAPhonebookOfSeveralPackets()
    {
        // 60,000 random bytes give 80,000 base64 characters, folded into 74-character lines joined
        // by CRLF and a space, so the phonebook spans more than one packet.
        var photo = Convert.ToBase64String(RandomNumberGenerator.GetBytes(60_000));
        var folded = string.Join("\r\n ", photo.Chunk(74).Select(line => new string(line)));
        // The first card covers a grouped item1.TEL with its X-ABLabel, structured N and ORG, and
        // the folded photo; the second a quoted-printable UTF-8 FN and a number starting with 00.
        var vcards = "BEGIN:VCARD\r\nVERSION:3.0\r\nNOTE:Met at the fair\r\nN:Rivera;Sam;;;\r\nNICKNAME:Sammy\r\n"
            + "item1.TEL;type=pref:+1 555 0100\r\nitem1.X-ABLabel:mobile\r\nEMAIL;type=INTERNET:sam@example.com\r\n"
            + $"ORG:Acme;Sales\r\nTITLE:Engineer\r\nPHOTO;ENCODING=b;TYPE=PNG:{folded}\r\nEND:VCARD\r\n"
            + "BEGIN:VCARD\r\nVERSION:3.0\r\nFN;CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:Ana Mu=C3=B1oz\r\nTEL;TYPE=HOME:0044 20 7946 0000\r\nEND:VCARD\r\n";
        await using var native = await Native.ServeAsync(Phone("pbap", ["112F"], new { contacts = vcards }));

        var contacts = (await native.SendAsync("contacts.sync")).Result().GetProperty("contacts");
        Assert.Equal(2, contacts.GetArrayLength());
        var sam = contacts[0];
        Assert.Equal("Sam Rivera", sam.GetProperty("name").GetString());
        Assert.Equal("+15550100", sam.GetProperty("numbers")[0].GetString());
        Assert.Equal("sam@example.com", sam.GetProperty("email").GetString());
        Assert.Equal("Acme Sales", sam.GetProperty("company").GetString());
        Assert.Equal("Engineer", sam.GetProperty("title").GetString());
        Assert.Equal("data:image/png;base64," + photo, sam.GetProperty("photo").GetString());
        // Spaces are dropped but the leading 00 is kept.
        Assert.Equal("00442079460000", contacts[1].GetProperty("numbers")[0].GetString());
        Assert.Equal("Ana Muñoz", contacts[1].GetProperty("name").GetString());
    }

    [Fact]
    public async Task CallControlAnswersEndsAndRejectsThroughHandsFree()
    {
        // One incoming call from +15550100 on a phone offering only 111F, the service the
        // hands-free tests use.
        await using var native = await Native.ServeAsync(Phone("hfp", ["111F"], new { call = new { state = "incoming", direction = "incoming", number = "+15550100" } }));
        Assert.Equal("incoming", (await native.SendAsync("call.status")).Result().GetProperty("state").GetString());
        Assert.Equal("active", (await native.SendAsync("call.answer")).Result().GetProperty("state").GetString());
        Assert.Equal("active", (await native.SendAsync("call.status")).Result().GetProperty("state").GetString());
        Assert.Equal("ended", (await native.SendAsync("call.end")).Result().GetProperty("state").GetString());
        // After call.end reports ended, status falls back to idle, and rejecting with no call left
        // is expected to fail with hfp_rejected.
        Assert.Equal("idle", (await native.SendAsync("call.status")).Result().GetProperty("state").GetString());
        Assert.Equal("hfp_rejected", (await native.SendAsync("call.reject")).Error());
    }

    [Fact]
    public async Task RefusedServicesAndBadInputGetTheirErrorCodes()
    {
        // Both MAP and PBAP have ports here, but the phone refuses notifications and contact sync.
        await using (var native = await Native.ServeAsync(Phone("off", ["1132", "112F"], new { showNotifications = false, syncContacts = false })))
        {
            Assert.Equal("invalid_message", (await native.SendAsync("message.send", new { recipient = 5, body = "hi" })).Error());
            Assert.Equal("invalid_recipient", (await native.SendAsync("message.send", new { recipient = "12", body = "hi" })).Error());
            Assert.Equal("map_notifications_disabled", (await native.SendAsync("messages.sync")).Error());
            Assert.Equal("pbap_contacts_disabled", (await native.SendAsync("contacts.sync")).Error());
        }
        // Offers only 111F, so contacts.sync finds no phonebook service.
        await using var bare = await Native.ServeAsync(Phone("bare", ["111F"]));
        Assert.Equal("pbap_not_found", (await bare.SendAsync("contacts.sync")).Error());
    }
}
