using System.Buffers.Binary;

namespace PelvaLia.Core.Audio;

/// <summary>Walkie-talkie wire format, sender rate first.</summary>
public static class WalkiePacket
{
    public const int HeaderBytes = 4;
    /// <summary>A keep-alive, never a payload.</summary>
    public const int IgnoreAtOrBelow = 4 + 4;

    /// <summary>One channel only — walkie-talkie is mono.</summary>
    public static byte[] Encode(uint sampleRate, ReadOnlySpan<float> mono)
    {
        var buffer = new byte[HeaderBytes + mono.Length * 4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, sampleRate);
        for (int i = 0; i < mono.Length; i++)
            BinaryPrimitives.WriteSingleLittleEndian(buffer.AsSpan(HeaderBytes + i * 4), mono[i]);
        return buffer;
    }

    /// <summary>Channel zero of interleaved capture, in the walkie wire format.</summary>
    public static byte[] EncodeChannel0(uint sampleRate, ReadOnlySpan<float> interleaved, int channels, int frames)
    {
        var mono = new float[frames];
        // Reads every channels-th float. The span needs at least frames × channels values.
        for (int i = 0; i < frames; i++) mono[i] = interleaved[i * channels];
        return Encode(sampleRate, mono);
    }

    public static bool TryDecode(ReadOnlySpan<byte> packet, out uint sampleRate, out float[] mono)
    {
        sampleRate = 0;
        mono = [];
        if (packet.Length <= IgnoreAtOrBelow) return false;
        sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(packet);
        // Trailing bytes short of a whole float are dropped.
        int n = (packet.Length - HeaderBytes) / 4;
        mono = new float[n];
        for (int i = 0; i < n; i++)
            mono[i] = BinaryPrimitives.ReadSingleLittleEndian(packet[(HeaderBytes + i * 4)..]);
        // A zero rate returns false even though mono has been filled.
        return sampleRate != 0;
    }
}

/// <summary>The half-duplex walkie role across all cameras, held on the one machine with
/// one microphone and one playback device.</summary>
public sealed class WalkieAudioState
{
    uint _playbackRate;

    public bool Transmitting { get; private set; }
    public Guid? TransmittingTo { get; private set; }
    public HashSet<Guid> Receiving { get; } = new();

    /// <summary>Hold past the tap threshold to transmit.</summary>
    public static bool IsTalkPress(TimeSpan held, TimeSpan holdThreshold) => held >= holdThreshold;

    public void StartTransmit(Guid camera) { Transmitting = true; TransmittingTo = camera; }
    public void StopTransmit() { Transmitting = false; TransmittingTo = null; }

    /// <summary>Half-duplex both ways: a machine that is transmitting renders nothing that
    /// arrives. Returns true when the sender's rate differs from the last accepted one.</summary>
    public bool OnReceive(Guid camera, uint senderRate, out bool accept)
    {
        // While transmitting, the packet is refused and neither Receiving nor the playback rate
        // changes.
        accept = !Transmitting;
        if (!accept) return false;
        Receiving.Add(camera);   // the HashSet holds senders whose audio is heard now
        // The rate starts at 0, so the first accepted nonzero rate always reports a change.
        bool changed = senderRate != _playbackRate;
        _playbackRate = senderRate;
        return changed;
    }

    public void OnReceiveStop(Guid camera) => Receiving.Remove(camera);
}
