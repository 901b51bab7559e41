// Stand-in for NAudio's WASAPI device classes, which need Windows audio devices (COM); compiled only off
// Windows. It keeps NAudio's namespaces, type and member names for exactly the members WasapiRecorder calls;
// the real NAudio package serves everything else. There is one microphone (capture) and two outputs (render),
// the first of each flow its default. A capture delivers a steady tone of its device's own pitch as 48 kHz stereo
// 32-bit float packets about every 10 ms, on a thread of its own, from StartRecording until StopRecording.
// Nothing plays on the idle output: like a real loopback capture while nothing plays, it sends no packets.
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Console }

    [Flags]
    public enum DeviceState { Active = 1 }

    public enum AudioClientShareMode { Shared, Exclusive }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string id, string friendlyName, DataFlow flow, double pitch)
        {
            ID = id;
            FriendlyName = friendlyName;
            Flow = flow;
            Pitch = pitch;
        }

        public string ID { get; }
        public string FriendlyName { get; }
        internal DataFlow Flow { get; }
        internal double Pitch { get; }

        public void Dispose()
        {
        }
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        private static MMDevice[] Devices() =>
        [
            new("{stand-in-microphone}", "Stand-in microphone", DataFlow.Capture, 440),
            new("{stand-in-output}", "Stand-in output", DataFlow.Render, 660),
            new("{stand-in-idle-output}", "Stand-in idle output", DataFlow.Render, 0),
        ];

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            Devices().Where(d => d.Flow == dataFlow);

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            Devices().First(d => d.Flow == dataFlow);

        public MMDevice GetDevice(string id) =>
            Devices().FirstOrDefault(d => d.ID == id) ?? throw new ArgumentException("No audio device with id " + id);

        public void Dispose()
        {
        }
    }

    public class WasapiCapture : IDisposable
    {
        private const int Rate = 48000;
        private readonly double _pitch;
        private volatile bool _stop;

        public WasapiCapture(MMDevice captureDevice) => _pitch = captureDevice.Pitch;

        public AudioClientShareMode ShareMode { get; set; }
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _stop = false;
            new Thread(Capture) { IsBackground = true, Name = "WASAPI stand-in" }.Start();
        }

        public void StopRecording() => _stop = true;

        public void Dispose() => StopRecording();

        /// <summary>Delivers the frames that the time passed since the start calls for.</summary>
        private void Capture()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long sent = 0;
            while (!_stop)
            {
                Thread.Sleep(10);
                if (_pitch == 0) continue;
                var due = clock.ElapsedTicks * Rate / System.Diagnostics.Stopwatch.Frequency;
                var buffer = new byte[(due - sent) * 8];
                for (var i = 0; sent < due; i++, sent++)
                {
                    var sample = (float)(0.5 * Math.Sin(2 * Math.PI * _pitch * sent / Rate));
                    BitConverter.GetBytes(sample).CopyTo(buffer, i * 8);
                    BitConverter.GetBytes(sample).CopyTo(buffer, i * 8 + 4);
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(null));
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public class WasapiLoopbackCapture(MMDevice captureDevice) : WasapiCapture(captureDevice);
}
