namespace PelvaLia.Core.Settings;

/// <summary>The framing a camera is labelled with, for shot cues. Stable on the wire
/// (<see cref="Creators.CameraShotTypeInfo.Raw"/>): new kinds only append.</summary>
public enum CameraShotType
{
    Wide,
    Medium,
    Close,
    ExtremeClose,
    Two,
    Choir,
    Audience,
}
