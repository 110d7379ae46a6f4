/*
 * Sends AT commands to a paired phone over a Bluetooth RFCOMM socket, either to read its battery
 * level or to dial, answer, end or query calls. Both public methods find RFCOMM services matching
 * one service UUID, open one, connect a StreamSocket, write one command and read back raw ASCII
 * text, which is then parsed with regular expressions. A shared semaphore lets only one of these
 * sessions run at a time. Battery reads turn every failure into null, while call actions throw
 * MapSendException with a code and message.
 */
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Continuum.Native;

internal static class HfpCallClient
{
    /// <summary>
    /// Service UUID passed to the device selector in both methods to pick which RFCOMM services are
    /// listed.
    /// </summary>
    private static readonly Guid HandsFreeAudioGateway = Guid.Parse("0000111f-0000-1000-8000-00805f9b34fb");
    /// <summary>
    /// Single-slot lock held for each whole session, so a battery read and a call action never
    /// share the channel at once; each method releases it in finally.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Returns a percentage in steps of 20, or null when no service matches the address, the
    /// connection or a read times out, or the reply has no usable +CIND line.
    /// </summary>
    public static async Task<int?> ReadBatteryLevelAsync(ulong? address)
    {
        await Gate.WaitAsync();
        try
        {
            var devices = await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.FromUuid(HandsFreeAudioGateway)));
            RfcommDeviceService? service = null;
            // Opens each listed service and keeps only the one whose Bluetooth address equals the
            // argument; a null address never matches. Others are disposed, and open failures are
            // skipped.
            foreach (var device in devices)
            {
                try
                {
                    service = await RfcommDeviceService.FromIdAsync(device.Id);
                    if (service != null && service.Device.BluetoothAddress == address) break;
                    service?.Dispose();
                    service = null;
                }
                catch { }
            }
            if (service == null) return null;

            using var _rfcommService = service;
            using var socket = new StreamSocket();
            await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName).AsTask().WaitAsync(TimeSpan.FromSeconds(4));
            using (var writer = new DataWriter(socket.OutputStream))
            {
                writer.WriteBytes(System.Text.Encoding.ASCII.GetBytes("AT+CIND?\r"));
                await writer.StoreAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(3));
                await writer.FlushAsync();
                // Detaching keeps the writer's disposal from closing the socket's output stream.
                writer.DetachStream();
            }

            using var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
            var response = new System.Text.StringBuilder();
            // Reads at most three chunks of up to 512 bytes, two seconds each, stopping early on a
            // zero-byte read or once "OK" has arrived.
            for (var index = 0; index < 3; index++)
            {
                var loaded = await reader.LoadAsync(512).AsTask().WaitAsync(TimeSpan.FromSeconds(2));
                if (loaded == 0) break;
                var chunk = new byte[loaded];
                reader.ReadBytes(chunk);
                response.Append(System.Text.Encoding.ASCII.GetString(chunk));
                if (response.ToString().Contains("OK", StringComparison.OrdinalIgnoreCase)) break;
            }
            reader.DetachStream();
            var battery = System.Text.RegularExpressions.Regex.Match(response.ToString(), "\\+CIND:\\s*([0-9,\\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!battery.Success) return null;
            // Entries that fail to parse become -1. For "+CIND: 1,0,1,3" the last value is 3, so
            // the result is 60; a last value outside 0 to 5 gives null.
            var values = battery.Groups[1].Value.Split(',').Select(value => int.TryParse(value.Trim(), out var parsed) ? parsed : -1).ToArray();
            var level = values.LastOrDefault(-1);
            return level is < 0 or > 5 ? null : level * 20;
        }
        catch
        {
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Unlike the battery read, this method throws on failure. It returns an anonymous object
    /// describing the action, its state and the raw reply.
    /// </summary>
    public static async Task<object> ExecuteAsync(string action, string? number = null)
    {
        await Gate.WaitAsync();
        try
        {
            var devices = await DeviceInformation.FindAllAsync(RfcommDeviceService.GetDeviceSelector(RfcommServiceId.FromUuid(HandsFreeAudioGateway)));
            if (devices.Count == 0)
                throw new MapSendException("hfp_not_found", "The iPhone calling service is unavailable. Confirm the phone is connected for calls in Windows Bluetooth settings.");

            RfcommDeviceService? service = null;
            // Takes the first service that opens, with no address check.
            foreach (var device in devices)
            {
                try
                {
                    service = await RfcommDeviceService.FromIdAsync(device.Id);
                    if (service != null) break;
                }
                catch { }
            }
            if (service == null)
                throw new MapSendException("hfp_owned_by_windows", "Windows Bluetooth Audio Gateway owns iPhone call control. Continuum cannot safely take that channel without breaking hands-free audio.");

            using var _rfcommService = service;
            using var socket = new StreamSocket();
            try
            {
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName)
                    .AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(8));
            }
            catch (Exception error)
            {
                // Connect failures and the eight-second timeout are rewrapped with the underlying
                // message.
                throw new MapSendException("hfp_connect_failed", "Could not connect to iPhone calling: " + error.Message);
            }

            // Any action other than dial, answer, end or reject sends a call-list query.
            var command = action switch
            {
                "dial" => "ATD" + Normalize(number) + ";\r",
                "answer" => "ATA\r",
                "end" or "reject" => "AT+CHUP\r",
                _ => "AT+CLCC\r",
            };
            using (var writer = new DataWriter(socket.OutputStream))
            {
                writer.WriteBytes(System.Text.Encoding.ASCII.GetBytes(command));
                await writer.StoreAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                await writer.FlushAsync();
                writer.DetachStream();
            }

            using var reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
            // A single read of up to 512 bytes; a zero-byte read yields an empty result string.
            var loaded = await reader.LoadAsync(512).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            var response = new byte[loaded];
            reader.ReadBytes(response);
            reader.DetachStream();

            var result = System.Text.Encoding.ASCII.GetString(response).Trim();
            if (result.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                throw new MapSendException("hfp_rejected", "The iPhone rejected the call command.");

            // Only "status" parses the call list; other actions report the state their command
            // implies.
            var state = action == "status" ? ParseCallState(result) : null;
            return new
            {
                ok = true,
                action,
                number = action == "dial" ? Normalize(number) : state?.Number,
                state = state?.State ?? ActionState(action),
                direction = state?.Direction,
                result,
                observedAt = DateTimeOffset.UtcNow,
            };
        }
        finally
        {
            Gate.Release();
        }
    }

    private static string ActionState(string action) => action switch
    {
        "dial" => "dialing",
        "answer" => "active",
        "end" or "reject" => "ended",
        _ => "idle",
    };

    private static CallState ParseCallState(string response)
    {
        // Group 1 is the direction digit, group 2 the status digit, and group 3 the optional
        // quoted number. For example, +CLCC: 1,1,4,0,0,"123" gives incoming, incoming, 123.
        var match = System.Text.RegularExpressions.Regex.Match(
            response,
            @"\+CLCC:\s*\d+,(\d+),(\d+),\d+,\d+(?:,\""([^\""]*)\"")?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success)
            return new CallState("idle", null, null);

        // Status digits outside 0 to 5 map to "unknown".
        var status = match.Groups[2].Value switch
        {
            "0" => "active",
            "1" => "held",
            "2" => "dialing",
            "3" => "alerting",
            "4" => "incoming",
            "5" => "waiting",
            _ => "unknown",
        };
        return new CallState(
            status,
            match.Groups[1].Value == "1" ? "incoming" : "outgoing",
            string.IsNullOrWhiteSpace(match.Groups[3].Value) ? null : match.Groups[3].Value);
    }

    /// <summary>
    /// Keeps only digits and '+', so "(55) 5-1" becomes "5551"; fewer than three kept characters
    /// throws invalid_number.
    /// </summary>
    private static string Normalize(string? value)
    {
        var digits = new string((value ?? "").Where(c => char.IsDigit(c) || c == '+').ToArray());
        if (digits.Length < 3)
            throw new MapSendException("invalid_number", "Enter a valid phone number.");
        return digits;
    }

    private sealed record CallState(string State, string? Direction, string? Number);
}
