/*
 * Wraps an RFCOMM service with its optional device, taking the address from the device when
 * present, and disposes both together.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
namespace Continuum.Native;
internal sealed class ResolvedRfcommService(BluetoothDevice? device, RfcommDeviceService service): IDisposable
{
    internal RfcommDeviceService Service { get; } = service; internal ulong Address { get; } = device?.BluetoothAddress ?? service.Device.BluetoothAddress;
    public void Dispose()
    {
        Service.Dispose();
        device?.Dispose();
    }
}
