using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>A video frame handed to an encoder or file writer; the media part's frames implement it.</summary>
public interface IVideoFrameHandle
{
    int Width { get; }
    int Height { get; }
}

/// <summary>Whether a writer is still taking samples.</summary>
public enum WriterStatus
{
    Healthy,
    Failed,
    Finished,
}

/// <summary>Which file of a recording session a writer makes.</summary>
public enum WriterRole
{
    Program,
    Vertical,
    Clean,
    Iso,
    SeparateAudio,
    /// <summary>A recap cut from a finished recording.</summary>
    Recap,
    /// <summary>A 9:16 cut from a finished recording.</summary>
    VerticalCut,
    /// <summary>A sports clip (replay, review angle, vertical clip).</summary>
    SportsEvent,
}

/// <summary>One open file being written: video in 90 kHz ticks, audio in sample counts.</summary>
public interface IRecordingFileWriter
{
    string Path { get; }
    WriterStatus Status { get; }
    string? Error { get; }
    /// <summary>False when the frame was not taken (queue full or the writer stopped).</summary>
    bool AppendVideo(IVideoFrameHandle frame, long pts90k);
    void AppendAudio(AudioBuffer buffer, long ptsSamples);
    /// <summary>Drains and closes the file; false when it did not finish cleanly in time.</summary>
    bool Finish(TimeSpan timeout);
}

/// <summary>Opens writers; the media part supplies Media Foundation or FFmpeg ones.</summary>
public interface IRecordingWriterFactory
{
    IRecordingFileWriter Create(WriterSpec spec);
    bool IsCodecAvailable(VideoCodec codec, int width, int height);
}

/// <summary>The disk a recording folder lives on.</summary>
public interface IDiskInfo
{
    DiskInfo Query(string path);
    /// <summary>External drives are not policed for free space.</summary>
    bool IsExternal(string path);
}

/// <summary>Rewrites a damaged recording into a playable file at <c>output</c>.</summary>
public interface IRemuxer
{
    bool Remux(string input, string output);
}

/// <summary>The encoder family a writer runs.</summary>
public enum VideoCodec
{
    H264,
    Hevc,
    ProRes,
    /// <summary>Uncompressed frames, written without an encoder.</summary>
    RawUncompressed,
}
