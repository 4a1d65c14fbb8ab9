/*
 * Plays stereo float blocks on a WASAPI output device, the default one unless a device id is
 * given, by interleaving them into a two-second buffer that the player drains.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace PelvaLia.Media.Audio;

/// <summary>
/// A WasapiPlayer that accepts sample BLOCKS (stereo) instead of frames.
/// </summary>
public sealed class WasapiMonitorSink : IDisposable
{
    private readonly WasapiPlayer _player;
    private readonly BufferedWaveProvider _buffer;

    public WasapiMonitorSink(int sampleRate, string deviceId)
    {
        // ReadFully makes an empty buffer play silence, and on overflow new samples are dropped.
        _buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2), TimeSpan.FromSeconds(2)) { DiscardOnBufferOverflow = true, ReadFully = true };
        var builder = new WasapiPlayerBuilder().WithLatency(80).WithEventSync();
        if (deviceId is not null)
            using (var en = new NAudio.CoreAudioApi.MMDeviceEnumerator())
                builder = builder.WithDevice(en.GetDevice(deviceId));
        _player = builder.Build();
        _player.Init(_buffer);
        _player.Play();
    }

    public void Add(float[] l, float[] r)
    {
        // Eight bytes per frame, left then right: 480 frames become 3840 bytes; r must be at least
        // as long as l.
        var frame = new byte[l.Length * 8];
        var span = MemoryMarshal.Cast<byte, float>(frame.AsSpan());
        for (int i = 0; i < l.Length; i++) { span[i * 2] = l[i]; span[i * 2 + 1] = r[i]; }
        _buffer.AddSamples(frame, 0, frame.Length);
    }

    public void Dispose()
    {
        try { _player.Stop(); } catch (Exception) { }
        _player.Dispose();
    }
}
