namespace PelvaLia.Core.Overlays;

/// <summary>Where a playing video overlay sends its decoded audio, one stream per overlay id.</summary>
public interface IOverlayAudioOutput
{
    int SampleRate { get; }
    /// <summary>Frames written for the overlay and not yet played.</summary>
    int BufferedFrames(Guid id);
    void Write(Guid id, ReadOnlySpan<float> left, ReadOnlySpan<float> right);
    /// <summary>Drops what is buffered, keeping the stream (a seek or pause).</summary>
    void Clear(Guid id);
    /// <summary>Ends the stream; a later write opens it afresh.</summary>
    void Close(Guid id);
}
