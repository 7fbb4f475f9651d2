// Stand-in for NAudio's Windows-only WASAPI classes (MMDeviceEnumerator, MMDevice, WasapiCapture,
// WasapiLoopbackCapture). Devices are WAV files named by settings: capturing one streams the file in
// 100 ms buffers, paced like a live endpoint, and then keeps delivering silence until stopped.
using System.Collections;
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>WAV files that act as microphones; the host fills this from configuration.</summary>
        public static IReadOnlyList<string> CaptureFiles { get; set; } = [];

        /// <summary>WAV files that act as speakers (their sound is what loopback capture records).</summary>
        public static IReadOnlyList<string> RenderFiles { get; set; } = [];

        /// <summary>One device per existing file of the flow; every device is Active.</summary>
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            new(stateMask.HasFlag(DeviceState.Active) ? Devices(dataFlow).ToList() : []);

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            Devices(dataFlow).FirstOrDefault() ?? throw new InvalidOperationException("No audio endpoint");

        public MMDevice GetDevice(string id) =>
            Devices(DataFlow.All).FirstOrDefault(device => device.ID == id)
            ?? throw new InvalidOperationException("No audio endpoint with id " + id);

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Devices(dataFlow).Any();

        public void Dispose()
        {
        }

        private static IEnumerable<MMDevice> Devices(DataFlow dataFlow) =>
            Devices(DataFlow.Render, dataFlow, RenderFiles).Concat(Devices(DataFlow.Capture, dataFlow, CaptureFiles));

        private static IEnumerable<MMDevice> Devices(DataFlow flow, DataFlow wanted, IReadOnlyList<string> files) =>
            wanted == flow || wanted == DataFlow.All ? files.Where(File.Exists).Select(file => new MMDevice(file, flow)) : [];
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly IReadOnlyList<MMDevice> _devices;

        internal MMDeviceCollection(IReadOnlyList<MMDevice> devices) => _devices = devices;

        public int Count => _devices.Count;

        public MMDevice this[int index] => _devices[index];

        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        internal MMDevice(string filePath, DataFlow dataFlow)
        {
            FilePath = Path.GetFullPath(filePath);
            DataFlow = dataFlow;
        }

        public string ID => FilePath;

        public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);

        public DataFlow DataFlow { get; }

        public DeviceState State => DeviceState.Active;

        public string FilePath { get; }

        public void Dispose()
        {
        }
    }

    public class WasapiCapture : IWaveIn
    {
        private readonly string _filePath;
        private readonly object _gate = new();
        private CancellationTokenSource? _stop;
        private Task? _task;

        public WasapiCapture(MMDevice device)
        {
            _filePath = device.FilePath;
            using var reader = new WaveFileReader(_filePath);
            WaveFormat = reader.WaveFormat;
        }

        /// <summary>How much faster than real time captures run; 0 or less delivers buffers without waiting.</summary>
        public static double Speed { get; set; } = 1.0;

        /// <summary>The file's format. Setting it only stores the value: the file's bytes are delivered unchanged.</summary>
        public WaveFormat WaveFormat { get; set; }

        public CaptureState CaptureState { get; private set; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            lock (_gate)
            {
                if (CaptureState != CaptureState.Stopped)
                    throw new InvalidOperationException("Previous recording still in progress");
                CaptureState = CaptureState.Starting;
                _stop = new CancellationTokenSource();
                var token = _stop.Token;
                _task = Task.Run(() => Capture(token));
            }
        }

        /// <summary>Asks the capture to end; RecordingStopped follows on the capture thread.</summary>
        public void StopRecording()
        {
            lock (_gate)
            {
                if (CaptureState is CaptureState.Starting or CaptureState.Capturing)
                {
                    CaptureState = CaptureState.Stopping;
                    _stop?.Cancel();
                }
            }
        }

        /// <summary>Stops and, unless called from an event handler, waits until RecordingStopped has been raised.</summary>
        public void Dispose()
        {
            StopRecording();
            Task? task;
            lock (_gate)
                task = _task;
            if (task is not null && Task.CurrentId != task.Id)
                ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
        }

        private void Capture(CancellationToken token)
        {
            Exception? error = null;
            try
            {
                using var reader = new WaveFileReader(_filePath);
                var format = reader.WaveFormat;
                var bufferSize = Math.Max(1, format.AverageBytesPerSecond / 10 / format.BlockAlign) * format.BlockAlign;
                lock (_gate)
                {
                    if (CaptureState == CaptureState.Starting)
                        CaptureState = CaptureState.Capturing;
                }

                // Each buffer is due once its 100 ms have "been recorded"; due times add up, so slow handlers don't cause drift.
                var clock = Stopwatch.StartNew();
                var due = TimeSpan.Zero;
                while (true)
                {
                    due = Speed > 0 ? due + TimeSpan.FromMilliseconds(100 / Speed) : clock.Elapsed;
                    var wait = due - clock.Elapsed;
                    if (token.IsCancellationRequested || (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait)))
                        break;

                    // Past the end of the file the rest of the buffer stays zero: silence.
                    var buffer = new byte[bufferSize];
                    int filled = 0, read;
                    while (filled < bufferSize && (read = reader.Read(buffer, filled, bufferSize - filled)) > 0)
                        filled += read;
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bufferSize));
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            lock (_gate)
            {
                CaptureState = CaptureState.Stopped;
                _stop?.Dispose();
                _stop = null;
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    /// <summary>Records what a render device plays, i.e. streams that device's file.</summary>
    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice device)
            : base(device)
        {
        }
    }
}
