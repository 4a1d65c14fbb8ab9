using System.Net;

using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Streaming.RtspOutput;

public sealed record RtspOutputSettings
{
    public const string PasswordSecretKey = "PelvaLia.RTSPOutput/password";

    public bool Enabled { get; init; }
    public int Port { get; init; } = 8554;
    public string Path { get; init; } = "program";
    public bool RequireAuth { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public int TargetHeight { get; init; } = 1080;
    public int BitrateKbps { get; init; } = 6000;
    public int MaxClients { get; init; } = 4;
    public double FrameRate { get; init; } = 30.0;

    public string NormalizedPath => Normalize(Path);

    public static string Normalize(string path)
    {
        // For example, " /live cam/ " becomes "live-cam". A path that trims to nothing falls back
        // to "program".
        string t = path.Trim('/', ' ').Replace(" ", "-");
        return t == "" ? "program" : t;
    }

    public static RtspOutputSettings From(AppSettings s, string password, double frameRate)
        => new()
        {
            Enabled = s.RtspOutputEnabled,
            Port = s.RtspOutputPort,
            Path = s.RtspOutputPath,
            RequireAuth = s.RtspOutputRequireAuth,
            Username = s.RtspOutputUsername,
            Password = password,
            TargetHeight = s.RtspOutputResolution == NDIOutputResolution.Hd720 ? 720 : 1080,
            BitrateKbps = s.RtspOutputBitrateKbps,
            MaxClients = s.RtspOutputMaxClients,
            FrameRate = frameRate,
        };
}

public static class RtspOutputAddresses
{
    public static string Url(string host, int port, string path) => $"rtsp://{host}:{port}/{path}";

    public static IReadOnlyList<string> LanIPv4()
    {
        var addresses = new List<string>();
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var kind = nic.NetworkInterfaceType;
                // Only wired and Wi-Fi adapters count, so tunnels, loopback and virtual interfaces
                // are skipped.
                bool physical = kind == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                                || kind == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211
                                || kind == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet;
                if (!physical) continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(a.Address)
                        && !addresses.Contains(a.Address.ToString()))
                    {
                        addresses.Add(a.Address.ToString());
                    }
                }
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { /* no usable interfaces */ }
        return addresses;
    }

    public static (int Width, int Height) OutputSize(int sourceWidth, int sourceHeight, int targetHeight)
    {
        // A source without a positive size yields (0, 0).
        if (sourceWidth <= 0 || sourceHeight <= 0) return (0, 0);
        int h = Math.Min(targetHeight, sourceHeight);
        // Forces both sides even by clearing the low bit and never scales up. For example,
        // 1366x768 at target 720 gives 1366*720/768 = 1280.6, rounded to 1281, then 1280, so the
        // result is 1280x720.
        int w = (int)Math.Round(sourceWidth * (double)h / sourceHeight, MidpointRounding.AwayFromZero) & ~1;
        return (w, h & ~1);
    }
}

/// <summary>
/// Lives the whole life of the feature: bind, encode (only while someone is connected), fan out
/// (RTP goes to every viewer), and shut down cleanly. TargetHeight and WantsFrames are read by
/// the composite loop every frame, so they are guarded by the same lock that guards the encoder.
/// </summary>
public sealed class RtspOutputService : IEncodedPacketSink, IDisposable
{
    private readonly IStreamEncoderFactory _encoders;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _haveSets = new(false);

    // All of this is touched by three different threads (the viewer accept loops, the timeout timer
    // and the compositor), so it lives under _gate. Nothing here is sent while holding it.
    private RtspOutputSettings _settings = new();
    private RtspOutputConfig _config = new();
    private RtspServer? _server;
    private IStreamEncoderSession? _encoder;
    private (int Width, int Height) _encoderSize;
    private bool _wantsFrames;
    private byte[]? _sps;
    private byte[]? _pps;
    /// <summary>
    /// RTP sequence numbers and timestamps start at random values. They wrap freely as 16- and
    /// 32-bit counters.
    /// </summary>
    private ushort _videoSequence = (ushort)Random.Shared.Next(0x10000);
    private ushort _audioSequence = (ushort)Random.Shared.Next(0x10000);
    private readonly uint _videoTimestampBase = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private uint _audioTimestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);
    private double? _firstPts;

    public RtspOutputService(IStreamEncoderFactory encoders) => _encoders = encoders;

    public abstract record Status
    {
        public sealed record Off : Status;
        public sealed record Listening : Status;
        public sealed record Failed(string Message) : Status;
    }

    public Status CurrentStatus { get; private set; } = new Status.Off();
    public int PlayingClients { get; private set; }
    public int ConnectedClients { get; private set; }
    public event Action? Changed;

    public bool HasPlayingClients => CurrentStatus is Status.Listening && PlayingClients > 0;

    public bool WantsFrames { get { lock (_gate) return _wantsFrames; } }

    public int TargetHeight { get { lock (_gate) return _settings.TargetHeight; } }

    /// <summary>The interface the server listens on. <see cref="IPAddress.Any"/> opens it to the whole network.</summary>
    public IPAddress? BindAddress { get; init; }

    /// <summary>The port actually bound — useful when Port was 0.</summary>
    public int BoundPort { get { lock (_gate) return _server?.BoundPort ?? 0; } }

    public void Apply(RtspOutputSettings next)
    {
        RtspServer? oldServer;
        lock (_gate)
        {
            // Stop() joins the accept and timeout threads, which themselves lock this object, so
            // the server has to be swapped out and stopped without the lock held.
            if (next == _settings && _server != null == next.Enabled) return;
            _settings = next;
            oldServer = _server;
            _server = null;
        }
        oldServer?.Stop();
        TeardownEncoder();
        // The new server starts with no viewers, so nothing is encoded until someone connects.
        lock (_gate) _wantsFrames = false;

        if (!next.Enabled)
        {
            PlayingClients = ConnectedClients = 0;
            CurrentStatus = new Status.Off();
            Changed?.Invoke();
            return;
        }

        // Floors the bitrate at 500 kbps and the client limit at 1. For example, 6000 kbps becomes
        // 6,000,000 bit/s.
        var config = new RtspOutputConfig
        {
            VideoBitrate = Math.Max(500, next.BitrateKbps) * 1000,
            MaxClients = Math.Max(1, next.MaxClients),
            VideoFrameRate = next.FrameRate,
        };
        // Port 0 lets the system choose, and BoundPort reports the result. Credentials are passed
        // only when RequireAuth is set.
        var server = new RtspServer(new RtspServer.Options(
            Math.Clamp(next.Port, 0, 65535),
            next.NormalizedPath,
            next.RequireAuth ? next.Username : null,
            next.RequireAuth ? next.Password : null,
            config,
            BindAddress))
        {
            SdpProvider = MakeSdp,
            OnStateChange = state => { CurrentStatus = state switch { RtspServer.State.Listening => new Status.Listening(), RtspServer.State.Failed failed => new Status.Failed(failed.Message), _ => new Status.Off() }; Changed?.Invoke(); },
            OnClientsChange = (playing, connected) =>
            {
                // Frames are wanted as soon as anyone is connected, not only playing. MakeSdp
                // cannot answer until the encoder has produced SPS and PPS.
                lock (_gate) _wantsFrames = connected > 0;
                // When nobody is playing the timestamp anchor is reset; the encoder is kept until the
                // last connection is gone.
                if (playing == 0) lock (_gate) _firstPts = null;
                // The encoder runs only while at least one connection exists.
                if (connected == 0) TeardownEncoder();
                PlayingClients = playing;
                ConnectedClients = connected;
                Changed?.Invoke();
            },
        };
        lock (_gate)
        {
            _config = config;
            _server = server;
        }
        server.Start();
    }

    private void TeardownEncoder()
    {
        IStreamEncoderSession? encoder;
        lock (_gate)
        {
            encoder = _encoder;
            _encoder = null;
            _sps = _pps = null;
            _firstPts = null;
            _haveSets.Reset();
        }
        // Dispose blocks until the encoder's own reader thread finishes, and that thread calls
        // OnVideo, which locks _gate. So this must not run while we hold the lock.
        encoder?.Dispose();
    }

    /// <summary>Called from the compositor's private thread — never from the recording encoders.</summary>
    public void SubmitVideo(IVideoFrameHandle frame, double hostTime)
    {
        IStreamEncoderSession? encoder;
        IStreamEncoderSession? stale = null;
        lock (_gate)
        {
            if (!_wantsFrames || _server == null) return;
            // The encoder is created for a fixed size, so a new frame size needs a new encoder.
            // The old one is disposed after the lock is released, since its reader thread calls OnVideo.
            if (_encoder != null && _encoderSize != (frame.Width, frame.Height))
            { stale = _encoder; _encoder = null; }
            if (_encoder == null)
            {
                try
                {
                    _encoder = _encoders.Create(new StreamEncoderConfig(
                        frame.Width, frame.Height, (int)Math.Round(_config.VideoFrameRate),
                        _config.VideoBitrate, _config.AudioBitrate, _config.AudioSampleRate,
                        _config.AudioChannels, _config.KeyframeIntervalSeconds), this);
                    _encoderSize = (frame.Width, frame.Height);
                    // Cleared on success so a later failure is reported again.
                    EncoderError = null;
                }
                catch (Exception ex)
                {
                    // Remember why once — the frame loop calls this every frame and must not raise
                    // Changed each time the encoder fails.
                    if (EncoderError == null) { EncoderError = ex.Message; Changed?.Invoke(); }
                }
            }
            encoder = _encoder;
        }
        stale?.Dispose();
        // Pushed outside the lock because the encoder calls back into OnVideo, which takes _gate.
        encoder?.PushVideo(frame, hostTime);
    }

    /// <summary>Why the encoder would not start — real viewers must not silently see a black stream.</summary>
    public string? EncoderError { get; private set; }

    public void SubmitAudio(AudioBuffer buffer)
    {
        IStreamEncoderSession? encoder;
        lock (_gate) encoder = _wantsFrames ? _encoder : null;
        encoder?.PushAudio(buffer);
    }

    public void OnVideo(EncodedVideo v)
    {
        var nals = RtpPacketizer.SplitAnnexB(v.AnnexB);
        List<byte[]> packets;
        uint ts;
        RtspServer? server;
        lock (_gate)
        {
            foreach (byte[] nal in nals)
            {
                // The low five bits of the NAL header are the H.264 unit type. 7 is SPS and 8 is
                // PPS, and the latest of each is kept for the SDP.
                int type = nal[0] & 0x1f;
                if (type == 7) _sps = nal;
                else if (type == 8) _pps = nal;
            }
            // Lets MakeSdp stop waiting once both parameter sets have been seen. TeardownEncoder
            // resets it.
            if (_sps != null && _pps != null) _haveSets.Set();

            // Anchor the media timestamp at the first frame so it starts near zero and counts up at
            // the video clock rate — what the SDP promises.
            _firstPts ??= v.PtsSeconds;
            // Uses the 90 kHz video clock. A frame 0.5 s after the anchor gets base + 45000. The
            // uint cast wraps modulo 2^32, so a random base near the top simply rolls over.
            ts = _videoTimestampBase + (uint)(long)((v.PtsSeconds - _firstPts.Value) * 90000.0);
            // Access unit delimiters (type 9) are left out of the RTP packets. The sequence number
            // carries over from one frame to the next.
            server = _server;
            (packets, _videoSequence) = RtpPacketizer.PacketizeH264(
                nals.Where(n => (n[0] & 0x1f) != 9), ts, _config.VideoPayloadType,
                server?.VideoSsrc ?? 0, _videoSequence, _config.Mtu);
        }
        server?.SendVideo(packets, v.Keyframe, ts);
    }

    public void OnAudio(EncodedAudio a)
    {
        RtspServer? server;
        byte[] packet;
        uint ts;
        lock (_gate)
        {
            server = _server;
            ts = _audioTimestamp;
            packet = RtpPacketizer.PacketizeAac(a.RawAac, ts, _config.AudioPayloadType,
                                                server?.AudioSsrc ?? 0, _audioSequence);
            _audioSequence++;
            _audioTimestamp += 1024; // 1024 = the AAC frame duration, so sample-counted.
        }
        server?.SendAudio(packet, ts);
    }

    private string? MakeSdp(string host)
    {
        // A viewer can connect in the window between the first encoded frame and the SPS/PPS arriving.
        if (!_haveSets.Wait(TimeSpan.FromSeconds(3))) return null;
        lock (_gate)
        {
            // Checked again under the lock because TeardownEncoder can clear the sets after Wait
            // has returned.
            if (_sps == null || _pps == null) return null;
            byte[] aac = RtpPacketizer.AudioSpecificConfig(_config.AudioSampleRate, _config.AudioChannels);
            return RtpPacketizer.Sdp(host, "PelvaLia Program", _sps, _pps, aac, _config,
                                     "track1", "track2");
        }
    }

    /// <summary>
    /// Default settings have Enabled false. This stops the server, releases the encoder and reports
    /// Off.
    /// </summary>
    public void Dispose() => Apply(new RtspOutputSettings());
}
