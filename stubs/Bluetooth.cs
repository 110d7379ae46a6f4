// Stand-in for Windows.Devices.Bluetooth (classic, RFCOMM and the GATT Battery Service): the paired
// devices of the stand-in's description. An RFCOMM service names the loopback endpoint on which the
// stand-in iPhone (Phone.cs) serves it.
using System.Net;
using Continuum.Native.StandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Foundation;
using Windows.Networking;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy,
        NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported,
    }

    public sealed class BluetoothDevice : IDisposable
    {
        internal BluetoothDevice(DescribedDevice device) => Described = device;

        internal DescribedDevice Described { get; }
        public ulong BluetoothAddress => Described.BluetoothAddress;
        public BluetoothConnectionStatus ConnectionStatus =>
            Described.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        /// <summary>
        /// A fixed token here, not the AQS filter string Windows returns.
        /// </summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState) => pairingState ? "standin:classic" : "standin:unpaired";

        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId) =>
            Operation.From(Machine.Device(deviceId) is { Le: false } device ? new BluetoothDevice(device) : null!);

        public static IAsyncOperation<BluetoothDevice> FromBluetoothAddressAsync(ulong address) =>
            Operation.From(Machine.Described.Devices.FirstOrDefault(device => !device.Le && device.BluetoothAddress == address)
                is { } device ? new BluetoothDevice(device) : null!);

        /// <summary>
        /// Ignores cacheMode and always reports Success, listing the service only when the
        /// description gives it a port; Windows can also return errors such as DeviceNotConnected.
        /// </summary>
        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode) =>
            Operation.From(new RfcommDeviceServicesResult(BluetoothError.Success,
                Described.Ports.ContainsKey(serviceId.Short) ? [new RfcommDeviceService(Described, serviceId.Short)] : []));

        public void Dispose() { }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly DescribedDevice described;

        private BluetoothLEDevice(DescribedDevice device) => described = device;

        public ulong BluetoothAddress => described.BluetoothAddress;
        public BluetoothConnectionStatus ConnectionStatus =>
            described.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => pairingState ? "standin:le" : "standin:unpaired";

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            Operation.From(Machine.Device(deviceId) is { Le: true } device ? new BluetoothLEDevice(device) : null!);

        // An unconnected device cannot be reached; a connected one offers the Battery Service when described with a level.
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
            Operation.From(new GattDeviceServicesResult(
                described.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                described.Connected && serviceUuid == GattServiceUuids.Battery && described.GattBattery is { } level
                    ? [new GattDeviceService((byte)level)] : []));

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }
        internal string Short => Uuid.ToString("N")[4..8].ToUpperInvariant();

        public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);
    }

    public sealed class RfcommDeviceServicesResult(BluetoothError error, IReadOnlyList<RfcommDeviceService> services)
    {
        public BluetoothError Error => error;
        public IReadOnlyList<RfcommDeviceService> Services => services;
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        private readonly DescribedDevice described;

        internal RfcommDeviceService(DescribedDevice device, string service)
        {
            described = device;
            ConnectionServiceName = device.Ports[service].ToString();
        }

        /// <summary>
        /// Always the IPv4 loopback, where Windows gives the device's Bluetooth host name; the
        /// service name here is a loopback port number rather than an RFCOMM service name.
        /// </summary>
        public HostName ConnectionHostName { get; } = new(IPAddress.Loopback.ToString());
        public string ConnectionServiceName { get; }
        public BluetoothDevice Device => new(described);

        public static string GetDeviceSelector(RfcommServiceId serviceId) => "standin:rfcomm:" + serviceId.Short;

        // Ids come from DeviceInformation.FindAllAsync: "<device id>#rfcomm:<service>".
        public static IAsyncOperation<RfcommDeviceService> FromIdAsync(string deviceId)
        {
            var parts = deviceId.Split("#rfcomm:");
            return Operation.From(parts.Length == 2 && Machine.Device(parts[0]) is { } device && device.Ports.ContainsKey(parts[1])
                ? new RfcommDeviceService(device, parts[1]) : null!);
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public static class GattServiceUuids
    {
        public static Guid Battery { get; } = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattDeviceService> Services => services;
    }

    public sealed class GattDeviceService(byte level) : IDisposable
    {
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
            Operation.From(new GattCharacteristicsResult(GattCommunicationStatus.Success,
                characteristicUuid == GattCharacteristicUuids.BatteryLevel ? [new GattCharacteristic(level)] : []));

        public void Dispose() { }
    }

    public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status => status;
        public IReadOnlyList<GattCharacteristic> Characteristics => characteristics;
    }

    public sealed class GattCharacteristic(byte level)
    {
        /// <summary>
        /// Ignores cacheMode and always succeeds with the described level as one byte, while
        /// Windows can report Unreachable or other failures.
        /// </summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
            Operation.From(new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer([level])));
    }

    public sealed class GattReadResult(GattCommunicationStatus status, IBuffer value)
    {
        public GattCommunicationStatus Status => status;
        public IBuffer Value => value;
    }
}
