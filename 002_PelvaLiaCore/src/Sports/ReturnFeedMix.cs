namespace PelvaLia.Core.Sports;

/// <summary>Turns the programme and the microphone into the return feed the remote hears: the
/// programme while nobody talks, the microphone alone while the commentator does.</summary>
public sealed class ReturnFeedMix
{
    /// <summary>The most microphone held back at a time; older samples are dropped first.</summary>
    public const double MaxTalkbackSeconds = 0.5;

    private readonly object _gate = new();
    private readonly Queue<float> _talkback = new();
    /// <summary>Volatile, because the audio callbacks read it while another thread writes it.</summary>
    private volatile bool _talking;

    public int SampleRate { get; set; } = 48000;

    /// <summary>Whether the commentator's voice is to reach the remote at all.</summary>
    public Func<bool> TalkbackToRemote { get; set; } = () => true;

    /// <summary>Turning the switch off discards any microphone still waiting.</summary>
    public bool IsTalking
    {
        get => _talking;
        set
        {
            // Clearing on switch-off means the next press starts fresh instead of replaying speech
            // left from the last one.
            _talking = value;
            if (!value)
            {
                lock (_gate)
                {
                    _talkback.Clear();
                }
            }
        }
    }

    /// <summary>Queues the microphone as mono at the feed's rate, while talking and only when the
    /// voice goes to the remote.</summary>
    public void WriteTalkback(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        if (!_talking || !TalkbackToRemote())
        {
            return;
        }

        // Converting to the feed's rate here means the cap below counts feed samples.
        float[] mono = CrowdAudioChannel.ToMono(left, right, sampleRate, SampleRate);
        // At 48000 Hz this holds 24000 samples.
        int cap = (int)(SampleRate * MaxTalkbackSeconds);
        lock (_gate)
        {
            foreach (float sample in mono)
            {
                _talkback.Enqueue(sample);
            }

            // The oldest samples go first, so the voice the remote hears lags by at most half a
            // second.
            while (_talkback.Count > cap)
            {
                _talkback.Dequeue();
            }
        }
    }

    /// <summary>Fills <paramref name="output"/>: the programme as it is, or, while talking, the queued
    /// microphone with silence where there is none yet.</summary>
    public void Mix(ReadOnlySpan<float> program, Span<float> output)
    {
        // Only the shorter of the two lengths is written; any tail of a longer output is left as
        // it was.
        int count = Math.Min(program.Length, output.Length);
        if (!_talking)
        {
            program[..count].CopyTo(output);
            return;
        }

        // Cleared first so that, when the queue runs dry, the rest of the buffer is silence rather
        // than old data.
        output[..count].Clear();
        lock (_gate)
        {
            for (int i = 0; i < count && _talkback.Count > 0; i++)
            {
                output[i] = _talkback.Dequeue();
            }
        }
    }
}
