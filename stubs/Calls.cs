// Stand-in for Windows.ApplicationModel.Calls: Windows' phone-line service. Each described device
// with a transport is a Bluetooth phone-line transport; a registered one gives a phone line, and
// calls are those that the stand-in iPhones hold.
using System.Security.Cryptography;
using System.Text;
using Continuum.Native.StandIn;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.ApplicationModel.Calls;

public enum PhoneLineTransport { Cellular, VoipApp, Bluetooth }

public enum TransportDeviceAudioRoutingStatus { Unknown, CanRouteAudioToLocalDevice, CannotRouteAudioToLocalDevice }

public enum PhoneCallOperationStatus { Succeeded, OtherFailure, TimedOut, ConnectionLost, InvalidCallState }

public static class PhoneCallManager
{
    private static IEnumerable<DescribedCall> Calls =>
        Machine.Described.Devices.Select(device => device.Phone.Call).OfType<DescribedCall>();

    public static bool IsCallIncoming => Calls.Any(call => call.State == "incoming");
    public static bool IsCallActive => Calls.Any(call => call.State != "incoming");

    public static IAsyncOperation<PhoneCallStore> RequestStoreAsync() => Operation.From(new PhoneCallStore());
}

public sealed class PhoneCallStore
{
    public PhoneLineWatcher RequestLineWatcher() => new();
}

public sealed class PhoneLineWatcherEventArgs(Guid lineId)
{
    public Guid LineId => lineId;
}

public sealed class PhoneLineWatcher
{
    public event TypedEventHandler<PhoneLineWatcher, PhoneLineWatcherEventArgs>? LineAdded;
    public event TypedEventHandler<PhoneLineWatcher, object>? EnumerationCompleted;
    public event TypedEventHandler<PhoneLineWatcher, object>? Stopped;

    public void Start()
    {
        // LineAdded and EnumerationCompleted are raised synchronously before Start returns, unlike
        // Windows, which raises them later from another thread.
        foreach (var device in PhoneLine.Registered) LineAdded?.Invoke(this, new PhoneLineWatcherEventArgs(PhoneLine.IdOf(device)));
        EnumerationCompleted?.Invoke(this, this);
    }

    /// <summary>
    /// Stopped is raised at once, inside Stop.
    /// </summary>
    public void Stop() => Stopped?.Invoke(this, this);
}

public sealed class PhoneLineDialResult(PhoneCallOperationStatus status)
{
    public PhoneCallOperationStatus DialCallStatus => status;
}

public sealed class PhoneLine
{
    private readonly DescribedDevice device;

    private PhoneLine(DescribedDevice device) => this.device = device;

    internal static IEnumerable<DescribedDevice> Registered => Machine.Described.Devices.Where(device => device.Transport?.Registered == true);

    internal static Guid IdOf(DescribedDevice device) => new(MD5.HashData(Encoding.UTF8.GetBytes(device.Id)));

    public string DisplayName => device.Name;
    public string NetworkName => device.Transport!.NetworkName;
    public bool CanDial => device.Connected;
    public PhoneLineTransport Transport => PhoneLineTransport.Bluetooth;

    public static IAsyncOperation<PhoneLine> FromIdAsync(Guid lineId) =>
        Operation.From(Registered.FirstOrDefault(device => IdOf(device) == lineId) is { } device ? new PhoneLine(device) : null!);

    /// <summary>
    /// displayName is ignored here.
    /// </summary>
    public IAsyncOperation<PhoneLineDialResult> DialWithResultAsync(string number, string displayName) =>
        Operation.From(new PhoneLineDialResult(device.Phone.Dial(number)
            ? PhoneCallOperationStatus.Succeeded : PhoneCallOperationStatus.InvalidCallState));
}

public sealed class PhoneLineTransportDevice
{
    private readonly DescribedDevice device;
    private readonly DescribedTransport transport;

    private PhoneLineTransportDevice(DescribedDevice device)
    {
        this.device = device;
        transport = device.Transport!;
    }

    public string DeviceId => device.Id;
    public PhoneLineTransport Transport => PhoneLineTransport.Bluetooth;
    public TransportDeviceAudioRoutingStatus AudioRoutingStatus => device.Connected
        ? TransportDeviceAudioRoutingStatus.CanRouteAudioToLocalDevice
        : TransportDeviceAudioRoutingStatus.CannotRouteAudioToLocalDevice;

    public static string GetDeviceSelector(PhoneLineTransport transport) => "standin:phoneline:" + transport;

    // Ids come from DeviceInformation.FindAllAsync: "<device id>#phoneline:Bluetooth".
    public static PhoneLineTransportDevice FromId(string id) =>
        new(Machine.Device(id.Split("#phoneline:")[0]) ?? throw new ArgumentException("No such phone-line transport device.", nameof(id)));

    public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync() => Operation.From(Enum.Parse<DeviceAccessStatus>(transport.Access));

    public bool IsRegistered() => transport.Registered;

    public void RegisterApp()
    {
        if (transport.Access != nameof(DeviceAccessStatus.Allowed)) throw new UnauthorizedAccessException("Access to the phone-line transport was not allowed.");
        transport.Registered = true;
    }

    public IAsyncOperation<bool> ConnectAsync() => Operation.From(transport.Registered && device.Connected);
}
