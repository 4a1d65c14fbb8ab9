using PelvaLia.Core.Json;

namespace PelvaLia.Core.Settings;

/// <summary>The streaming quality preset; resolution and bitrate follow it (StreamSettingsExtensions).</summary>
public enum StreamSize
{
    [SwiftRaw("Low")] Low,
    [SwiftRaw("Med")] Medium,
    [SwiftRaw("High")] High,
}

/// <summary>The stream's frame rate.</summary>
public enum StreamFrameRate
{
    [SwiftRaw("25 fps")] Fps25,
    [SwiftRaw("30 fps")] Fps30,
}

/// <summary>The stream's AAC bitrate: 128 or 256 kbps.</summary>
public enum StreamAudioQuality
{
    [SwiftRaw("Standard")] Standard,
    [SwiftRaw("High")] High,
}

/// <summary>The size NDI and RTSP outputs send.</summary>
public enum NDIOutputResolution
{
    [SwiftRaw("720p")] Hd720,
    [SwiftRaw("1080p")] Hd1080,
}

/// <summary>The raw (settings file and control API) spelling of these enums.</summary>
public static class StreamFormatsRaw
{
    public static string Raw(this StreamSize v) => SwiftEnumRaw.Raw(v);
    public static string Raw(this StreamFrameRate v) => SwiftEnumRaw.Raw(v);
    public static string Raw(this StreamAudioQuality v) => SwiftEnumRaw.Raw(v);
    public static string Raw(this NDIOutputResolution v) => SwiftEnumRaw.Raw(v);
}
