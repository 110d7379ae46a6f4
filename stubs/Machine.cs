// Stand-in, not Windows: the machine that the stand-in Windows host and iPhone describe. It reads one
// JSON description (CONTINUUM_STANDIN, else standin.json beside the binary) and keeps what jobs change
// in memory for the life of the process.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Continuum.Native.StandIn;

internal sealed class Description
{
    public List<DescribedDevice> Devices { get; set; } = [];
    public List<Dictionary<string, string?>> Pnp { get; set; } = [];
    public List<DescribedMicrophone> Microphones { get; set; } = [];
}

internal sealed class DescribedDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "0";
    public bool Le { get; set; }
    public bool Connected { get; set; }
    public int? BatteryLife { get; set; }
    public bool? BatteryPlusCharging { get; set; }
    public int? GattBattery { get; set; }
    public List<string> Services { get; set; } = [];
    public DescribedTransport? Transport { get; set; }
    public DescribedPhone Phone { get; set; } = new();
    [JsonIgnore] public Dictionary<string, int> Ports { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal ulong BluetoothAddress => Convert.ToUInt64(Address, 16);
}

internal sealed class DescribedTransport
{
    public string Access { get; set; } = "Allowed";
    public bool Registered { get; set; }
    public string NetworkName { get; set; } = "";
}

internal sealed class DescribedPhone
{
    public int? Battery { get; set; }
    public bool ShowNotifications { get; set; } = true;
    public bool SyncContacts { get; set; } = true;
    public DescribedCall? Call { get; set; }
    public List<DescribedMessage> Messages { get; set; } = [];
    public string Contacts { get; set; } = "";

    // Starts an outgoing call, as the phone's dialer does for Windows' phone line and for ATD.
    internal bool Dial(string number)
    {
        lock (this)
        {
            if (Call is not null || number.Length == 0) return false;
            Call = new DescribedCall { State = "dialing", Direction = "outgoing", Number = number };
            return true;
        }
    }
}

internal sealed class DescribedCall
{
    public string State { get; set; } = "incoming";
    public string Direction { get; set; } = "incoming";
    public string Number { get; set; } = "";
}

internal sealed class DescribedMessage
{
    public string Handle { get; set; } = "";
    public string Folder { get; set; } = "inbox";
    public string Subject { get; set; } = "";
    public string Datetime { get; set; } = "";
    public string? SenderName { get; set; }
    public string? SenderAddressing { get; set; }
    public string? RecipientName { get; set; }
    public string? RecipientAddressing { get; set; }
    public bool Read { get; set; }
    public string Body { get; set; } = "";
}

internal sealed class DescribedMicrophone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Wav { get; set; }
    public bool Default { get; set; }
}

internal static class Machine
{
    private static readonly Lazy<Description> Loaded = new(Load);
    private static string folder = "";

    internal static Description Described => Loaded.Value;

    internal static string? PathOf(string? file) => file is null ? null : Path.Combine(folder, file);

    internal static DescribedDevice? Device(string id) => Described.Devices.FirstOrDefault(device => device.Id == id);

    private static Description Load()
    {
        var file = Environment.GetEnvironmentVariable("CONTINUUM_STANDIN") is { Length: > 0 } named
            ? Path.GetFullPath(named)
            : Path.Combine(AppContext.BaseDirectory, "standin.json");
        folder = Path.GetDirectoryName(file)!;
        var description = JsonSerializer.Deserialize<Description>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        foreach (var device in description.Devices)
            foreach (var service in device.Services)
                device.Ports[service] = Phone.Listen(device.Phone, service.ToUpperInvariant());
        return description;
    }
}
