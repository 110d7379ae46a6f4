using System.Text.Json;
using NAudio.Wave;

namespace Continuum.Native.Tests;

public class PhoneLineAudioJobTests
{
    /// <summary>
    /// An allowed, connected transport on Carrier A and a user-denied, disconnected one on Carrier
    /// D.
    /// </summary>
    private static readonly object Transports = new
    {
        devices = new object[]
        {
            new { id = "allowed", name = "iPhone A", address = "A1", connected = true, transport = new { access = "Allowed", networkName = "Carrier A" } },
            new { id = "denied", name = "iPhone D", address = "D4", connected = false, transport = new { access = "DeniedByUser", networkName = "Carrier D" } },
        },
    };

    /// <summary>
    /// JsonElement.ToString gives strings raw and booleans as True or False, which is how the
    /// asserts compare them.
    /// </summary>
    private static IEnumerable<string?> Each(JsonElement array, string property) =>
        array.EnumerateArray().Select(item => item.GetProperty(property).ToString());

    // A quiet second, then a second of tone: the program hears speech by its peak.
    private static string ToneWav()
    {
        var file = Path.Combine(Path.GetTempPath(), $"continuum-tone-{Guid.NewGuid():N}.wav");
        using var writer = new WaveFileWriter(file, new WaveFormat(16000, 16, 1));
        // At 16 kHz mono: 16,000 zero samples, then 16,000 of a sine at amplitude 8000, about 439
        // Hz since each sample advances 1/5.8 radian.
        var samples = Enumerable.Range(0, 32000).Select(index => index < 16000 ? (short)0 : (short)(8000 * Math.Sin(index / 5.8))).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        // The writer is disposed as the method returns, finishing the WAV header before the path
        // reaches the caller.
        return file;
    }

    [Fact]
    public async Task TransportFlagsDiscoverThenRegisterWhereAccessIsAllowed()
    {
        var (exit, discovered) = await Native.RunAsync(Transports, "--phone-transport-discover");
        Assert.Equal(0, exit);
        // Discovery leaves both unregistered; only the allowed, connected iPhone is expected to
        // route audio locally.
        Assert.Equal(["False", "False"], Each(discovered.GetProperty("devices"), "isRegistered"));
        Assert.Equal(["CanRouteAudioToLocalDevice", "CannotRouteAudioToLocalDevice"], Each(discovered.GetProperty("devices"), "audioRoutingStatus"));

        (exit, var registered) = await Native.RunAsync(Transports, "--phone-transport-register");
        Assert.Equal(0, exit);
        Assert.Equal(["Allowed", "DeniedByUser"], Each(registered.GetProperty("devices"), "accessStatus"));
        // Registration takes only the allowed transport, so one line, Carrier A, comes back.
        Assert.Equal(["True", "False"], Each(registered.GetProperty("devices"), "isRegistered"));
        Assert.Equal(["Carrier A"], Each(registered.GetProperty("lines"), "networkName"));
    }

    [Fact]
    public async Task CallStartDialsOnlyThroughARegisteredBluetoothLine()
    {
        await using var native = await Native.ServeAsync(Transports);
        // Before registration no line can dial; afterwards an empty number is refused before
        // dialing and a real one succeeds.
        Assert.Equal("no_dial_line", (await native.SendAsync("call.start", new { number = "+15550100" })).Error());
        Assert.Equal(1, (await native.SendAsync("phone.transport.register")).Result().GetProperty("lines").GetArrayLength());
        Assert.Equal("invalid_number", (await native.SendAsync("call.start", new { number = "" })).Error());
        Assert.Equal("Succeeded", (await native.SendAsync("call.start", new { number = "+15550100" })).Result().GetProperty("dialStatus").GetString());
        Assert.Equal("active", (await native.SendAsync("call.status")).Result().GetProperty("state").GetString());
    }

    [Fact]
    public async Task HealthSnapshotMarksAProfileAvailableOnlyWhenItsEntityIsOk()
    {
        await using var native = await Native.ServeAsync(new
        {
            pnp = new[]
            {
                new { Name = "iPhone Hands-Free AG", Status = "OK", PNPDeviceID = @"BTHHFENUM\1", Service = "BthHFAud" },
                new { Name = "Bluetooth MAP MAS", Status = "OK", PNPDeviceID = @"BTHENUM\2", Service = "" },
                new { Name = "Phonebook Access PSE", Status = "Error", PNPDeviceID = @"BTHENUM\3", Service = "" },
                new { Name = "USB Root Hub", Status = "OK", PNPDeviceID = @"USB\ROOT_HUB30\4", Service = "USBHUB3" },
            },
        });
        var health = (await native.SendAsync("health.snapshot")).Result();
        // Three of the four entities are expected in the device list, and each profile's
        // availability follows its entity's Status.
        Assert.Equal(3, health.GetProperty("devices").GetArrayLength());
        var profiles = health.GetProperty("profiles");
        Assert.Equal(["True", "True", "False"], new[] { "handsFree", "mapMas", "phonebook" }.Select(name => profiles.GetProperty(name).GetProperty("available").ToString()));
    }

    [Fact]
    public async Task AudioFlagsListDevicesAndTestForSignalFallingBackToTheDefault()
    {
        // tone plays the WAV; quiet has no file and is the default.
        var microphones = new { microphones = new object[] { new { id = "tone", name = "Tone", wav = ToneWav() }, new { id = "quiet", name = "Quiet", @default = true } } };
        var (exit, devices) = await Native.RunAsync(microphones, "--audio-devices");
        Assert.Equal(0, exit);
        Assert.Equal(["tone", "quiet"], Each(devices.GetProperty("devices"), "id"));
        Assert.Equal("quiet", devices.GetProperty("default_id").GetString());

        var (_, tone) = await Native.RunAsync(microphones, "--audio-test", "tone");
        Assert.True(tone.GetProperty("hasSignal").GetBoolean());
        // An unknown id falls back to the default microphone, which has no file and so no signal.
        var (_, fallback) = await Native.RunAsync(microphones, "--audio-test", "unknown");
        Assert.Equal("quiet", fallback.GetProperty("deviceId").GetString());
        Assert.False(fallback.GetProperty("hasSignal").GetBoolean());
    }

    [Fact]
    public async Task DictationHearsSpeechThenAsksForTheWhisperModel()
    {
        // ToneWav returns an absolute path, so Path.Combine with the description folder leaves it
        // as it is.
        await using var native = await Native.ServeAsync(new { microphones = new[] { new { id = "tone", name = "Tone", wav = ToneWav(), @default = true } } });
        // Without a device id, dictation takes the default microphone.
        foreach (var payload in new object[] { new { deviceId = "tone" }, new { } })
        {
            // The tone microphone is also the default, so both payloads read the same WAV.
            var dictated = await native.SendAsync("speech.dictate", payload);
            Assert.Equal("dictation_failed", dictated.Error());
            Assert.Contains("model", dictated.GetProperty("error").GetProperty("message").GetString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
