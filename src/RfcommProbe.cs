/*
 * Checks whether Windows grants this application two RFCOMM services and whether the remote side
 * answers an OBEX connect request, and reports each outcome as an anonymous object. CaptureAsync
 * runs ProbeAsync for each service. ProbeAsync enumerates devices, takes the first granted handle
 * and passes it to ObexHandshakeAsync. Each stage turns exceptions into failure codes and messages
 * instead of throwing.
 */
using System.Text.Json.Nodes;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Continuum.Native;

// Connect and then immediately disconnect. The diagnostic never sends OBEX Put, never writes a
// message, and never receives message data.
internal static class RfcommProbe
{
    private static readonly Guid MapMas = Guid.Parse("00001132-0000-1000-8000-00805f9b34fb");
    private static readonly Guid PbapPse = Guid.Parse("0000112f-0000-1000-8000-00805f9b34fb");
    /// <summary>
    /// Each must decode to at least 16 bytes, the count ObexHandshakeAsync copies into its packet.
    /// </summary>
    private static readonly byte[] MapTarget = Convert.FromHexString("BB582B40420C11DBB0DE0800200C9A66");
    private static readonly byte[] PbapTarget = Convert.FromHexString("796135F0F0C511D809660800200C9A66");

    /// <summary>
    /// The probes run one after the other, so the total time is their sum; capturedAt is taken
    /// before either starts.
    /// </summary>
    public static async Task<object> CaptureAsync()
    {
        return new
        {
            capturedAt = DateTimeOffset.UtcNow,
            map = await ProbeAsync("map", MapMas, MapTarget),
            pbap = await ProbeAsync("pbap", PbapPse, PbapTarget)
        };
    }

    private static async Task<object> ProbeAsync(string name, Guid serviceUuid, byte[] obexTarget)
    {
        try
        {
            var devices = await DeviceInformation.FindAllAsync(
                RfcommDeviceService.GetDeviceSelector(RfcommServiceId.FromUuid(serviceUuid)));
            var information = devices.Select(d => new { d.Id, d.Name, d.IsEnabled }).ToArray();
            if (devices.Count == 0) return new { profile = name, serviceVisible = false, serviceHandleGranted = false, deviceCount = 0, devices = information, failureCode = "not_enumerated", failureMessage = "Windows did not enumerate this RFCOMM service for the current application." };

            RfcommDeviceService? service = null;
            string? failure = null;
            // Stops at the first device that yields a handle. A thrown error only records its
            // HRESULT and message, so failure holds the last one, and it is reported only if no
            // device succeeds.
            foreach (var device in devices)
            {
                try
                {
                    service = await RfcommDeviceService.FromIdAsync(device.Id);
                    if (service != null) break;
                }
                catch (Exception error) { failure = $"0x{error.HResult:X8}: {error.Message}"; }
            }
            // Disposed when the method returns; using skips a null service.
            using var _rfcommService = service;
            object? obex = service == null ? null : await ObexHandshakeAsync(service, obexTarget);
            return new { profile = name, serviceVisible = true, serviceHandleGranted = service != null, deviceCount = devices.Count, devices = information, remoteHost = service?.ConnectionHostName?.DisplayName, remoteService = service?.ConnectionServiceName, obex, failureCode = service == null ? "access_denied_or_unavailable" : null, failureMessage = service == null ? failure ?? "Windows enumerated the profile but did not grant a service handle." : null };
        }
        catch (Exception error)
        {
            // Errors from enumeration land here and are reported as not visible, with the HRESULT
            // in failureCode.
            return new { profile = name, serviceVisible = false, serviceHandleGranted = false, deviceCount = 0, devices = Array.Empty<object>(), failureCode = $"hresult_0x{error.HResult:X8}", failureMessage = error.Message };
        }
    }

    private static async Task<object> ObexHandshakeAsync(RfcommDeviceService service, byte[] target)
    {
        try
        {
            using var socket = new StreamSocket();
            // WaitAsync bounds the connect and the reads, and an expiry throws TimeoutException,
            // which is reported as responseCode timeout.
            await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName).AsTask().WaitAsync(TimeSpan.FromSeconds(8));
            // Bytes 1-2 hold the big-endian total of 26. The header at byte 7 declares 19 bytes:
            // its 3 leading bytes plus the 16 target bytes copied at offset 10, ending exactly at
            // 26.
            var packet = new byte[26];
            packet[0] = 0x80;
            packet[1] = 0;
            packet[2] = 26;
            packet[3] = 0x10;
            packet[4] = 0;
            packet[5] = 0xFF;
            packet[6] = 0xFF;
            packet[7] = 0x46;
            packet[8] = 0;
            packet[9] = 19;
            Buffer.BlockCopy(target, 0, packet, 10, 16);
            using var writer = new DataWriter(socket.OutputStream);
            writer.WriteBytes(packet);
            await writer.StoreAsync();
            await writer.FlushAsync();

            // Partial lets LoadAsync finish with fewer bytes than requested, which the length
            // checks below depend on.
            using var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
            var loaded = await reader.LoadAsync(3).AsTask().WaitAsync(TimeSpan.FromSeconds(8));
            if (loaded < 3) return new { connected = true, accepted = false, responseCode = "short_response", error = "The OBEX server returned fewer than three header bytes." };
            var response = reader.ReadByte();
            // The length is read big-endian from the next two bytes, so 0x00 0x0C gives 12 and
            // leaves 9 to read after the 3 already consumed. A declared length below 3 is clamped
            // to 0, so no further read happens.
            var responseLength = (reader.ReadByte() << 8) | reader.ReadByte();
            var remaining = Math.Max(0, responseLength - 3);
            var extra = Array.Empty<byte>();
            if (remaining > 0)
            {
                loaded = await reader.LoadAsync((uint)remaining).AsTask().WaitAsync(TimeSpan.FromSeconds(8));
                // Sized by what actually arrived, which under Partial may be fewer than remaining.
                extra = new byte[(int)loaded];
                reader.ReadBytes(extra);
            }
            return new
            {
                connected = true,
                accepted = response is 0x90 or 0xA0,
                responseCode = $"0x{response:X2}",
                responseLength,
                connectionId = Convert.ToHexString(extra),
                failureCode = response is 0x90 or 0xA0 ? null : "obex_rejected",
                error = response is 0x90 or 0xA0 ? null : $"The OBEX server rejected CONNECT with response 0x{response:X2}."
            };
        }
        catch (TimeoutException) { return new { connected = false, accepted = false, responseCode = "timeout", error = "The RFCOMM/OBEX handshake exceeded eight seconds." }; }
        catch (Exception error) { return new { connected = false, accepted = false, responseCode = $"hresult_0x{error.HResult:X8}", error = error.Message }; }
    }
}

/// <summary>
/// Exception carrying a short code string alongside its message, with an optional inner exception.
/// </summary>
internal sealed class MapSendException : Exception
{
    public MapSendException(string code, string message) : base(message) => Code = code;
    public MapSendException(string code, string message, Exception inner) : base(message, inner) => Code = code;
    public string Code { get; }
}
