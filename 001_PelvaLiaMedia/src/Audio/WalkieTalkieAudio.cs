/*
 * Carries push-to-talk audio both ways for a camera. StartTransmit opens the default
 * communications microphone, and each capture callback reduces the buffer to mono and hands an
 * encoded packet, sample rate included, to the caller's send action. OnReceive decodes incoming
 * packets, lets the shared walkie state decide whether to admit them and whether playback must be
 * rebuilt, and queues the samples on a mono float buffer read by one WASAPI player. One lock
 * serialises start, stop, receive and dispose over the recorder, player and buffer fields.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>
/// Mic → mono packets → sender; received packets → float[] → WASAPI out. One player; receive
/// uses its own BufferedWaveProvider, rebuilt when the remote rate changes.
/// </summary>
public sealed class WalkieTalkieAudio : IDisposable
{
    private readonly WalkieAudioState _state = new();
    private readonly object _lock = new();
    private WasapiRecorder? _recorder;
    private WasapiPlayer? _player;
    private BufferedWaveProvider? _buffer;
    private uint _playRate;
    private Action<byte[]>? _send;
    public WalkieAudioState State => _state;

    public void StartTransmit(Guid camera, Action<byte[]> sendPacket)
    {
        lock (_lock)
        {
            // Any earlier recorder is torn down first, so a second StartTransmit replaces the
            // session instead of running two microphones.
            StopTransmitLocked();
            using var en = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            if (!en.TryGetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications, out var device))
                throw new InvalidOperationException("No input device.");
            _recorder = new WasapiRecorderBuilder().WithDevice(device).WithEventSync().WithBufferLength(40).WithMmcssThreadPriority("Audio").Build();
            _send = sendPacket;
            _state.StartTransmit(camera);
            _recorder.DataAvailable += OnCapture;
            _recorder.StartRecording();
        }
    }

    private void OnCapture(ReadOnlySpan<byte> buffer, NAudio.CoreAudioApi.AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        WaveFormat? fmt = _recorder?.WaveFormat;
        Action<byte[]>? send = _send;
        if (fmt is null || send is null) return;
        int ch = Math.Max(1, fmt.Channels);
        float[] mono;
        // 32-bit samples tagged as IEEE float or 0xFFFE are read as floats; anything else is read
        // as 16-bit PCM. Only the first channel of each frame is kept: a 3840-byte float stereo
        // buffer is 960 floats, so 480 mono samples.
        if (fmt.BitsPerSample == 32 && (fmt.Encoding == WaveFormatEncoding.IeeeFloat || (int)fmt.Encoding == 0xFFFE))
        {
            ReadOnlySpan<float> s = MemoryMarshal.Cast<byte, float>(buffer);
            int frames = s.Length / ch;
            mono = new float[frames];
            for (int i = 0; i < frames; i++) mono[i] = s[i * ch];
        }
        else
        {
            ReadOnlySpan<short> s = MemoryMarshal.Cast<byte, short>(buffer);
            int frames = s.Length / ch;
            mono = new float[frames];
            // Scales 16-bit values to roughly -1..1, so -32768 becomes -1.0.
            for (int i = 0; i < frames; i++) mono[i] = s[i * ch] / 32768f;
        }
        // The sample rate travels IN the packet.
        send(WalkiePacket.Encode((uint)fmt.SampleRate, mono));
    }

    public void StopTransmit()
    {
        lock (_lock)
        {
            StopTransmitLocked();
        }
    }

    private void StopTransmitLocked()
    {
        WasapiRecorder? r = _recorder;
        // Fields are cleared before unsubscribing, so a callback still in flight finds no recorder
        // or sender and returns.
        _recorder = null; _send = null;
        _state.StopTransmit();
        if (r is null) return;
        r.DataAvailable -= OnCapture;
        try { r.StopRecording(); } catch (Exception) { }
        r.Dispose();
    }

    /// <summary>Receive callback: decode and queue for playback; rebuild the player when the state asks for it.</summary>
    public void OnReceive(Guid camera, ReadOnlySpan<byte> packet)
    {
        if (!WalkiePacket.TryDecode(packet, out uint rate, out float[] mono)) return;
        lock (_lock)
        {
            // The state reports both whether playback must be rebuilt for this rate and whether
            // this packet is admitted; the rebuild runs first so admitted samples land in a buffer
            // of the new rate.
            if (_state.OnReceive(camera, rate, out bool admit)) RebuildPlayback(rate);
            if (!admit || _buffer is null) return;
            // Four bytes per float: 480 samples become 1920 bytes.
            var bytes = new byte[mono.Length * 4];
            Buffer.BlockCopy(mono, 0, bytes, 0, bytes.Length);
            _buffer.AddSamples(bytes, 0, bytes.Length);
        }
    }

    private void RebuildPlayback(uint rate)
    {
        _player?.Stop(); _player?.Dispose();
        // Holds two seconds of mono float at the remote rate; on overflow new samples are dropped
        // instead of throwing.
        _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat((int)rate, 1), TimeSpan.FromSeconds(2)) { DiscardOnBufferOverflow = true };
        _player = new WasapiPlayerBuilder().WithDefaultDeviceStreamRouting().WithLatency(100).BuildAsync().GetAwaiter().GetResult();
        _player.Init(_buffer);
        _player.Play();
        _playRate = rate;
    }

    public void ReceiveStopped(Guid camera) => _state.OnReceiveStop(camera);

    public void Dispose()
    {
        lock (_lock)
        {
            StopTransmitLocked();
            _player?.Stop(); _player?.Dispose(); _player = null;
        }
    }
}
