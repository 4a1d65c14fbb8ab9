namespace PelvaLia.Core.Suite;

/// <summary>One live song/slide cue: which song, which slide, what the next slide will be,
/// and the optional lower-third/PTZ/scene automation to fire alongside it.</summary>
public sealed record PresenterSlideChange(
    string SongTitle,
    string SongArtist,
    string SlideText,
    string SlideLabel,
    int SlideIndex,
    int TotalSlides,
    string NextSlideText,
    int SetlistIndex,
    int TotalInSetlist,
    bool AutoLowerThird,
    double CurrentScore,
    double NextScore,
    string SceneName,
    int? PtzPreset);

/// <summary>Non-lyric presenter media (text or image) with its update revision.</summary>
public sealed record PresenterDynamicMedia(string ActiveKind, int Revision, string Text, string ImageBase64);

/// <summary>Presenter background with its update revision.</summary>
public sealed record PresenterFlowBackground(string Kind, int Revision, string ImageBase64);

/// <summary>One presenter Bible scripture card: reference, version, text and source.</summary>
public sealed record PresenterScripture(string Reference, string Version, string Text, string Source);
