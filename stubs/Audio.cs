// Stand-in for NAudio's WASAPI side (Windows Core Audio): the capture devices of the stand-in's
// description. A device plays its WAV file in real time, then silence until it is stopped; the
// resampler hands on to NAudio.Core's own resampling.
using System.Diagnostics;
using Continuum.Native.StandIn;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// dwStateMask is ignored and Render gives an empty list here, unlike NAudio, which filters
        /// the endpoints by state and lists output devices as well.
        /// </summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            dataFlow == DataFlow.Render ? [] : Machine.Described.Microphones.Select(microphone => new MMDevice(microphone)).ToList();

        /// <summary>
        /// The role is ignored and a Render request always throws here, unlike Windows, which
        /// returns the default output device when one exists.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            dataFlow != DataFlow.Render && Machine.Described.Microphones.FirstOrDefault(microphone => microphone.Default) is { } found
                ? new MMDevice(found) : throw new InvalidOperationException("No default audio endpoint was found.");

        public void Dispose() { }
    }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(DescribedMicrophone microphone) => Described = microphone;

        internal DescribedMicrophone Described { get; }
        public string ID => Described.Id;
        public string FriendlyName => Described.Name;

        public void Dispose() { }
    }

    public sealed class WasapiCapture(MMDevice captureDevice) : IDisposable
    {
        private readonly string? wav = Machine.PathOf(captureDevice.Described.Wav);
        private CancellationTokenSource? recording;
        private Task? loop;

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        /// <summary>
        /// This defaults to the WAV's own format rather than the device mix format that NAudio
        /// uses. Setting it changes only how fast bytes are sent, never the bytes themselves.
        /// </summary>
        public WaveFormat WaveFormat { get; set; } = FormatOf(Machine.PathOf(captureDevice.Described.Wav));

        private static WaveFormat FormatOf(string? wav)
        {
            if (!File.Exists(wav)) return new WaveFormat(16000, 16, 1);
            using var reader = new WaveFileReader(wav);
            return reader.WaveFormat;
        }

        public void StartRecording()
        {
            recording = new CancellationTokenSource();
            var stop = recording.Token;
            loop = Task.Run(async () =>
            {
                using var source = File.Exists(wav) ? new WaveFileReader(wav) : null;
                var clock = Stopwatch.StartNew();
                long sent = 0;
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(100, CancellationToken.None);
                    var due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond) / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
                    var buffer = new byte[due - sent];
                    source?.Read(buffer, 0, buffer.Length);
                    sent = due;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                }
            });
        }

        public void StopRecording()
        {
            recording?.Cancel();
            loop?.Wait();
        }

        public void Dispose() => StopRecording();
    }
}

namespace NAudio.Wave
{
    public sealed class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider output;

        public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
        {
            var samples = sourceProvider.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1) samples = new StereoToMonoSampleProvider(samples);
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
            output = outputFormat.Encoding == WaveFormatEncoding.IeeeFloat ? samples.ToWaveProvider() : samples.ToWaveProvider16();
        }

        /// <summary>
        /// Stored but never read here.
        /// </summary>
        public int ResamplerQuality { get; set; }
        public WaveFormat WaveFormat => output.WaveFormat;

        public int Read(byte[] buffer, int offset, int count) => output.Read(buffer, offset, count);

        public void Dispose() { }
    }
}
