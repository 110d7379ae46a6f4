/*
 * Records microphone audio through WASAPI, detects speech from sample peaks, and transcribes it
 * locally with Whisper models. Device listing, the short level test and full capture share the
 * device selection and peak helpers. Capture buffers raw audio in memory until silence follows
 * speech or a minute passes, and can send preview transcripts from a smaller model along the way.
 * It then converts the whole buffer to 16 kHz mono 16-bit WAV for the base model. Each model
 * factory is created lazily, on first use.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Continuum.Native;

internal static class SpeechDictation
{
    /// <summary>
    /// Built on first access to Value; when the model file is absent, the InvalidOperationException
    /// comes from that access, inside a transcription call.
    /// </summary>
    static readonly Lazy<Whisper.net.WhisperFactory> Whisper = new(() =>
    {
        var modelPath = Path.Combine(AppContext.BaseDirectory, "ggml-base.en.bin");
        if (!File.Exists(modelPath))
        {
            throw new InvalidOperationException("TORBEVIA's local dictation model is missing. Reinstall the latest version.");
        }

        return global::Whisper.net.WhisperFactory.FromPath(modelPath);
    });

    /// <summary>
    /// Falls back to the base model file when the tiny one is absent, with no existence check of
    /// its own, so a missing base file fails inside FromPath.
    /// </summary>
    static readonly Lazy<Whisper.net.WhisperFactory> PreviewWhisper = new(() =>
    {
        var modelPath = Path.Combine(AppContext.BaseDirectory, "ggml-tiny.en.bin");
        return global::Whisper.net.WhisperFactory.FromPath(File.Exists(modelPath)
            ? modelPath
            : Path.Combine(AppContext.BaseDirectory, "ggml-base.en.bin"));
    });

    public static object ListDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var defaultId = "";
        // A failed default lookup leaves defaultId empty instead of failing the whole listing.
        try { defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia).ID; } catch { }
        return new
        {
            devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(device => new { id = device.ID, name = device.FriendlyName, default_ = device.ID == defaultId })
                .ToArray(),
            default_id = defaultId,
        };
    }

    static MMDevice SelectDevice(MMDeviceEnumerator enumerator, string? deviceId)
    {
        // An id that matches no active capture device falls back silently to the default endpoint,
        // as do null and blank ids.
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var selected = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .FirstOrDefault(device => device.ID == deviceId);
            if (selected is not null) return selected;
        }

        return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
    }

    /// <summary>
    /// Returns the largest absolute sample in the first bytes of the buffer; for 16-bit, -16384
    /// gives 0.5. Formats other than 32-bit float and 16-bit return 0, and a trailing partial
    /// sample is skipped by the offset checks.
    /// </summary>
    static float Peak(byte[] buffer, int bytes, WaveFormat format)
    {
        var peak = 0f;
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            for (var offset = 0; offset + 3 < bytes; offset += 4)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, offset)));
        }
        else if (format.BitsPerSample == 16)
        {
            for (var offset = 0; offset + 1 < bytes; offset += 2)
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, offset) / 32768f));
        }
        return peak;
    }

    public static async Task<object> TestAsync(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = SelectDevice(enumerator, deviceId);
        using var capture = new WasapiCapture(device);
        var peak = 0f;
        // Runs on the capture callback for each recorded block, keeping the loudest peak seen
        // during the 1.8 s window.
        capture.DataAvailable += (_, e) => peak = Math.Max(peak, Peak(e.Buffer, e.BytesRecorded, capture.WaveFormat));
        capture.StartRecording();
        await Task.Delay(1800);
        capture.StopRecording();
        // Reports a signal when the rounded-off peak reached at least 0.0015.
        return new { deviceId = device.ID, device = device.FriendlyName, peak = Math.Round(peak, 4), hasSignal = peak >= 0.0015f };
    }

    static MemoryStream ToWhisperWav(byte[] bytes, WaveFormat captureFormat)
    {
        using var source = new RawSourceWaveStream(new MemoryStream(bytes, false), captureFormat);
        // Resamples the raw capture bytes, interpreted in the capture format, to 16 kHz mono
        // 16-bit.
        using var converter = new MediaFoundationResampler(source, new WaveFormat(16000, 16, 1)) { ResamplerQuality = 60 };
        var wavStream = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(wavStream, converter);
        // Rewinds so the caller reads from the WAV header.
        wavStream.Position = 0;
        return wavStream;
    }

    static async Task<string> TranscribeAsync(byte[] bytes, WaveFormat captureFormat, bool preview = false)
    {
        using var audio = ToWhisperWav(bytes, captureFormat);
        // Builds a new English processor on every call; previews use the smaller model when it is
        // present.
        using var processor = (preview ? PreviewWhisper.Value : Whisper.Value).CreateBuilder()
            .WithLanguage("en")
            .Build();
        var transcript = new System.Text.StringBuilder();
        await foreach (var item in processor.ProcessAsync(audio))
            transcript.Append(item.Text);
        return transcript.ToString().Trim();
    }

    public static async Task<object> CaptureAsync(string? deviceId, Func<object, Task>? onPartial = null)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = SelectDevice(enumerator, deviceId);
        using var rawAudio = new MemoryStream();
        var capturedPeak = 0f;
        WaveFormat captureFormat;
        // Disposing the capture at the end of this block releases the device before the final
        // transcription runs.
        using (var capture = new WasapiCapture(device))
        {
            captureFormat = capture.WaveFormat;

            var heardSpeech = false;
            var peak = 0f;
            var lastVoice = DateTime.UtcNow;
            var noisePeak = 0f;
            var started = DateTime.UtcNow;
            object audioLock = new();
            capture.DataAvailable += (_, e) =>
            {
                // The lock is needed because the polling loop snapshots this stream while the
                // callback keeps writing.
                lock (audioLock) rawAudio.Write(e.Buffer, 0, e.BytesRecorded);
                var currentPeak = Peak(e.Buffer, e.BytesRecorded, capture.WaveFormat);
                peak = Math.Max(peak, currentPeak);
                // The first 650 ms only measure background noise; blocks in that window never
                // count as speech.
                if (DateTime.UtcNow - started < TimeSpan.FromMilliseconds(650))
                {
                    noisePeak = Math.Max(noisePeak, currentPeak);
                    return;
                }
                // With noisePeak 0.01 the threshold is 0.0118; with noisePeak 0.0005 the 0.0008
                // floor applies.
                var adaptiveThreshold = Math.Max(0.0008f, noisePeak * 1.18f);
                if (currentPeak >= adaptiveThreshold) { heardSpeech = true; lastVoice = DateTime.UtcNow; }
            };
            capture.StartRecording();
            // The first preview comes 1.35 s after start, the next ones 1.15 s after the previous
            // preview finishes; each preview is awaited, so it delays the silence check.
            var nextPreview = DateTime.UtcNow + TimeSpan.FromSeconds(1.35);
            while (DateTime.UtcNow - started < TimeSpan.FromSeconds(60))
            {
                await Task.Delay(100);
                if (onPartial is not null && heardSpeech && DateTime.UtcNow >= nextPreview)
                {
                    byte[] snapshot;
                    lock (audioLock) snapshot = rawAudio.ToArray();
                    var partial = await TranscribeAsync(snapshot, captureFormat, preview: true);
                    if (!string.IsNullOrWhiteSpace(partial)) await onPartial(new { text = partial, partial = true });
                    nextPreview = DateTime.UtcNow + TimeSpan.FromSeconds(1.15);
                }
                // Stops 4.5 s after the last loud block once speech was heard; otherwise recording
                // runs the full 60 s.
                if (heardSpeech && DateTime.UtcNow - lastVoice > TimeSpan.FromSeconds(4.5)) break;
            }
            capture.StopRecording();
            capturedPeak = peak;
            // Thrown after recording stops when no block after calibration crossed the threshold.
            if (!heardSpeech)
                throw new InvalidOperationException($"TORBEVIA received only a very quiet signal from {device.FriendlyName} (peak {peak:0.0000}). Choose another microphone in Settings or raise its Windows input volume.");
        }

        // InvalidOperationException, from the model loader or an empty transcript, passes through
        // unchanged; any other failure is wrapped with its message.
        try
        {
            var text = (await TranscribeAsync(rawAudio.ToArray(), captureFormat)).Trim();
            if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Audio was detected from " + device.FriendlyName + ", but no clear speech was recognized.");
            return new { text, engine = "Whisper base.en", peak = Math.Round(capturedPeak, 4), deviceId = device.ID, device = device.FriendlyName };
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("Local dictation could not start: " + exception.Message, exception);
        }
    }
}
