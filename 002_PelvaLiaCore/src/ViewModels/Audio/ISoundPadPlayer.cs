using PelvaLia.Core.Audio;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>Plays sound pads into the program.</summary>
public interface ISoundPadPlayer
{
    /// <summary>Whether the pad with this key is sounding.</summary>
    bool IsPlaying(string padKey);

    /// <summary>How far through its sound the pad is, 0 to 1.</summary>
    double Progress(string padKey);

    /// <summary>Starts the pad, or stops it when it is playing. Returns an error to show, or null.</summary>
    string? Toggle(SoundPad pad);
}
