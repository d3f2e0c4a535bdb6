// Stand-in for Mono.Android's Android.Bluetooth, Android.Media and Android.Locations: paired devices whose
// RFCOMM socket is a TCP link, audio tracks that keep their state (no sound), and a location manager fed
// by Android.StandIn.Device.Gps.
using System.Net.Sockets;
using Android.StandIn;

namespace Android.Bluetooth
{
    public enum Bond { None = 10, Bonding = 11, Bonded = 12 }

    public enum MajorDeviceClass
    {
        Misc = 0, Computer = 256, Phone = 512, Networking = 768, AudioVideo = 1024, Peripheral = 1280,
        Imaging = 1536, Wearable = 1792, Toy = 2048, Health = 2304, Uncategorized = 7936,
    }

    public sealed class BluetoothClass : Java.Lang.Object
    {
        internal BluetoothClass(MajorDeviceClass majorDeviceClass) { MajorDeviceClass = majorDeviceClass; }
        public MajorDeviceClass MajorDeviceClass { get; }
    }

    /// <summary>An adapter that is on and finds no new devices; its bonded devices are Device.Paired.</summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionConnectionStateChanged = "android.bluetooth.adapter.action.CONNECTION_STATE_CHANGED";
        /// <summary>
        /// Each read makes a new adapter here; on Android the default adapter is one shared object.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter => new BluetoothAdapter();

        public bool IsEnabled => true;
        public bool Enable() => true;
        public bool IsDiscovering => false;
        /// <summary>
        /// Discovery never starts, so no ActionFound or ActionDiscoveryFinished broadcast is ever
        /// sent.
        /// </summary>
        public bool StartDiscovery() => false;
        public bool CancelDiscovery() => true;

        public ICollection<BluetoothDevice> BondedDevices => Device.Paired.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split(',')).Select(f => new BluetoothDevice(f[0], f[1], f[2],
                f.Length > 3 ? Enum.Parse<MajorDeviceClass>(f[3]) : MajorDeviceClass.Uncategorized)).ToList();
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        readonly string endpoint;

        internal BluetoothDevice(string name, string address, string endpoint, MajorDeviceClass majorDeviceClass)
        {
            Name = name;
            Address = address;
            this.endpoint = endpoint;
            BluetoothClass = new BluetoothClass(majorDeviceClass);
        }

        public string Name { get; }
        public string Address { get; }
        public BluetoothClass BluetoothClass { get; }
        public Bond BondState => Bond.Bonded;

        /// <summary>
        /// The uuid is ignored: every call links to the same host:port.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(endpoint);
    }

    /// <summary>A TCP link to host:port. Closing a stream it hands out closes the socket, as on a device;
    /// when the far end closes it, a read fails with an IOException and IsConnected turns false.</summary>
    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly string host;
        readonly int port;
        TcpClient tcp;
        Stream stream;
        bool ended;

        internal BluetoothSocket(string endpoint)
        {
            host = endpoint.Substring(0, endpoint.LastIndexOf(':'));
            port = int.Parse(endpoint.Substring(endpoint.LastIndexOf(':') + 1));
        }

        public bool IsConnected => stream != null && !ended;
        public Stream InputStream => stream;
        public Stream OutputStream => stream;

        public async Task ConnectAsync()
        {
            tcp = new TcpClient();
            await tcp.ConnectAsync(host, port);
            stream = new LinkStream(this, tcp.GetStream());
        }

        public void Close()
        {
            ended = true;
            tcp?.Close();
        }

        protected override void Dispose(bool disposing) => Close();

        sealed class LinkStream : Stream
        {
            readonly BluetoothSocket socket;
            readonly NetworkStream link;
            public LinkStream(BluetoothSocket socket, NetworkStream link) { this.socket = socket; this.link = link; }

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                int read;
                try { read = await link.ReadAsync(buffer, offset, count, cancellationToken); }
                catch (IOException) { socket.ended = true; throw; }
                if (read > 0) return read;
                socket.ended = true;
                throw new IOException("bt socket closed, read return: -1");
            }

            public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
            public override void Write(byte[] buffer, int offset, int count) => link.Write(buffer, offset, count);
            public override void Flush() => link.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            protected override void Dispose(bool disposing) => socket.Close();
        }
    }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }
    public enum ChannelOut { Mono = 4, Stereo = 12 }
    public enum Encoding { Pcm16bit = 2, Pcm8bit = 3 }
    public enum AudioTrackMode { Static = 0 }
    public enum AudioTrackState { Uninitialized = 0, Initialized = 1 }
    public enum PlayState { Stopped = 1, Playing = 3 }
    public enum TrackStatus { Success = 0, ErrorBadValue = -2, ErrorInvalidOperation = -3 }

    public class AudioManager : Java.Lang.Object
    {
        public const string ActionAudioBecomingNoisy = "android.media.AUDIO_BECOMING_NOISY";
    }

    /// <summary>Keeps what a track is told (playing, playback rate, volume, loop end) and plays nothing.</summary>
    public class AudioTrack : Java.Lang.Object
    {
        /// <summary>
        /// Stream type, channel layout, format, buffer size and mode are not checked or kept;
        /// Android throws on bad values, and its static-mode track waits in a no-static-data state
        /// until data is written.
        /// </summary>
        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
            PlaybackRate = sampleRateInHz;
            lock (Device.Tracks) Device.Tracks.Add(this);
        }

        public AudioTrackState State { get; private set; } = AudioTrackState.Initialized;
        public PlayState PlayState { get; private set; } = PlayState.Stopped;
        public int PlaybackRate { get; private set; }
        public float Volume { get; private set; } = 1;
        public int LoopEnd { get; private set; }

        /// <summary>A buffer of 40 ms.</summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat) =>
            sampleRateInHz / 25 * (channelConfig == ChannelOut.Stereo ? 2 : 1) * (audioFormat == Encoding.Pcm8bit ? 1 : 2);

        /// <summary>
        /// Fixed here; a device reports the rate of its own output hardware.
        /// </summary>
        public static int GetNativeOutputSampleRate(Stream streamType) => 48000;

        /// <summary>
        /// The samples are dropped and the whole size counts as written.
        /// </summary>
        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes) =>
            State == AudioTrackState.Initialized ? sizeInBytes : (int)TrackStatus.ErrorInvalidOperation;

        public TrackStatus SetPlaybackRate(int sampleRateInHz)
        {
            if (State != AudioTrackState.Initialized) return TrackStatus.ErrorInvalidOperation;
            if (sampleRateInHz <= 0) return TrackStatus.ErrorBadValue;
            PlaybackRate = sampleRateInHz;
            return TrackStatus.Success;
        }

        public TrackStatus SetStereoVolume(float leftGain, float rightGain)
        {
            if (State != AudioTrackState.Initialized) return TrackStatus.ErrorInvalidOperation;
            // Only the louder gain is kept, as one volume; Android keeps left and right apart.
            Volume = Math.Clamp(Math.Max(leftGain, rightGain), 0f, 1f);
            return TrackStatus.Success;
        }

        public TrackStatus SetLoopPoints(int startInFrames, int endInFrames, int loopCount)
        {
            if (State != AudioTrackState.Initialized) return TrackStatus.ErrorInvalidOperation;
            // Start and loop count are dropped and nothing is range-checked, unlike Android.
            LoopEnd = endInFrames;
            return TrackStatus.Success;
        }

        /// <summary>
        /// An uninitialized track throws InvalidOperationException here, where Mono.Android throws
        /// Java.Lang.IllegalStateException.
        /// </summary>
        public void Play() => PlayState = Initialized() ? PlayState.Playing : PlayState;
        public void Stop() => PlayState = Initialized() ? PlayState.Stopped : PlayState;

        public void Release()
        {
            State = AudioTrackState.Uninitialized;
            PlayState = PlayState.Stopped;
            lock (Device.Tracks) Device.Tracks.Remove(this);
        }

        bool Initialized() => State == AudioTrackState.Initialized ? true : throw new InvalidOperationException("AudioTrack is not initialized.");
    }
}

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        float speed;
        public Location(string provider) { Provider = provider; }

        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public bool HasSpeed { get; private set; }

        public float Speed
        {
            get => speed;
            set { speed = value; HasSpeed = true; }
        }
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(Location location) { Location = location; }
        public Location Location { get; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        /// <summary>
        /// Provider, minimum time and minimum distance are ignored: each fix from Device.Gps
        /// reaches every listener.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            lock (Device.LocationListeners)
                if (!Device.LocationListeners.Contains(listener)) Device.LocationListeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (Device.LocationListeners) Device.LocationListeners.Remove(listener);
        }
    }
}
