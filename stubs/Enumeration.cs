// Stand-in for Windows.Devices.Enumeration: finds and watches the devices of the stand-in's
// description. Selectors are the stand-in's own strings, made by the GetDeviceSelector* methods.
using System.Collections.ObjectModel;
using Continuum.Native.StandIn;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public enum DeviceInformationKind { Unknown, DeviceInterface, DeviceContainer, Device, DeviceInterfaceClass, AssociationEndpoint }

public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped, Aborted }

public enum DeviceAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

public sealed class DeviceInformationCollection(IList<DeviceInformation> items) : ReadOnlyCollection<DeviceInformation>(items);

public sealed class DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
{
    public string Id => id;
    public IReadOnlyDictionary<string, object> Properties => properties;
}

public sealed class DeviceInformation
{
    private readonly Dictionary<string, object> properties = [];

    private DeviceInformation(string id, DescribedDevice device)
    {
        Id = id;
        Name = device.Name;
        properties["System.Devices.Aep.IsConnected"] = device.Connected;
        // Every device is reported as paired here.
        properties["System.Devices.Aep.IsPaired"] = true;
        if (device.BatteryLife is { } battery) properties["System.Devices.BatteryLife"] = (byte)battery;
        if (device.BatteryPlusCharging is { } charging) properties["System.Devices.BatteryPlusCharging"] = charging;
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsEnabled => true;
    public IReadOnlyDictionary<string, object> Properties => properties;

    public void Update(DeviceInformationUpdate update)
    {
        foreach (var (key, value) in update.Properties) properties[key] = value;
    }

    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter) =>
        Operation.From(new DeviceInformationCollection(Find(aqsFilter)));

    /// <summary>
    /// additionalProperties is ignored, and every result carries the same fixed properties, unlike
    /// Windows, which fetches the ones requested.
    /// </summary>
    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties) =>
        FindAllAsync(aqsFilter);

    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties) => new(aqsFilter);

    /// <summary>
    /// The kind is ignored here.
    /// </summary>
    public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new(aqsFilter);

    // "standin:classic", "standin:le", "standin:rfcomm:<service>" or "standin:phoneline:<transport>".
    internal static List<DeviceInformation> Find(string selector)
    {
        var parts = selector.Split(':');
        return Machine.Described.Devices
            .Where(device => parts[1] switch
            {
                "classic" => !device.Le,
                "le" => device.Le,
                "rfcomm" => !device.Le && device.Services.Contains(parts[2], StringComparer.OrdinalIgnoreCase),
                "phoneline" => device.Transport is not null && parts[2] == "Bluetooth",
                _ => false,
            })
            .Select(device => new DeviceInformation(parts.Length > 2 ? $"{device.Id}#{parts[1]}:{parts[2]}" : device.Id, device))
            .ToList();
    }
}

public sealed class DeviceWatcher(string selector)
{
    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
    public event TypedEventHandler<DeviceWatcher, object>? EnumerationCompleted;
    public event TypedEventHandler<DeviceWatcher, object>? Stopped;

    public DeviceWatcherStatus Status { get; private set; }

    // The described devices do not change, so Updated and Removed are never raised.
    public void Start()
    {
        Status = DeviceWatcherStatus.Started;
        // Added and EnumerationCompleted fire synchronously before Start returns, unlike Windows,
        // which raises them asynchronously.
        foreach (var device in DeviceInformation.Find(selector)) Added?.Invoke(this, device);
        Status = DeviceWatcherStatus.EnumerationCompleted;
        EnumerationCompleted?.Invoke(this, this);
    }

    public void Stop()
    {
        // Status skips Stopping, and Stopped fires at once, inside Stop.
        Status = DeviceWatcherStatus.Stopped;
        Stopped?.Invoke(this, this);
    }
}
