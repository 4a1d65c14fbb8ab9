using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>A camera's switching group; the raw names are the stored group names (<see cref="Cameras.CameraGroups"/>).</summary>
public enum CameraGroup
{
    [SwiftRaw(Cameras.CameraGroups.Unassigned)] Unassigned,
    [SwiftRaw(Cameras.CameraGroups.A)] GroupA,
    [SwiftRaw(Cameras.CameraGroups.B)] GroupB,
    [SwiftRaw(Cameras.CameraGroups.C)] GroupC,
    [SwiftRaw(Cameras.CameraGroups.D)] GroupD,
}

/// <summary>The outline a camera slot is cut to.</summary>
public enum CameraShapeKind
{
    Rectangle,
    Rounded,
    Circle,
    Square,
    Triangle,
    Diamond,
    Hexagon,
    Star,
    Heart,
    Shield,
    Arch,
    Capsule,
    Squircle,
    Custom,
}

/// <summary>The kinds of overlay, in the order the create menu lists them.</summary>
public enum OverlayType
{
    Image,
    Video,
    LowerThird,
    Scripture,
    NdiGraphics,
    WindowCapture,
    AutoSwitcher,
    RollingCredits,
    LiveCaptions,
    DynamicMedia,
    Countdown,
    Slate,
    NetworkLogo,
    Ticker,
}

/// <summary>Lower-third looks; every logo style is declared at or after <see cref="LogoBadge"/>.</summary>
public enum LowerThirdStyle
{
    Classic,
    Modern,
    Minimal,
    Boxed,
    Banner,
    Elegant,
    LeftAccent,
    SplitLine,
    CornerTag,
    NewsStyle,
    LogoBadge,
    LogoBar,
    LogoStack,
    LogoCard,
    LogoInline,
}

/// <summary>How often a video overlay plays: the value plus one times, or forever.</summary>
public enum VideoLoopMode
{
    Once,
    Twice,
    Thrice,
    FourTimes,
    FiveTimes,
    Infinite,
}

/// <summary>The adjustable fields of a picture correction.</summary>
public enum PictureField
{
    Brightness,
    Contrast,
    Highlights,
    Shadows,
    Temperature,
    Tint,
    Saturation,
    Vibrance,
    Hue,
    Gamma,
    WhiteBalance,
    Sharpness,
    Blur,
    Vignette,
    Sepia,
}

/// <summary>The groups program transitions are listed under.</summary>
public enum TransitionCategory
{
    Basic,
    Dip,
    Wipe,
    Push,
    Slide,
    Zoom,
    Spin,
    Iris,
    Clock,
    Effect,
    Motion,
    Stinger,
}

/// <summary>Lenient <see cref="ProgrammeTarget"/> decoding: an unknown value reads as landscape.</summary>
public sealed class ProgrammeTargetConverter : SwiftLenientEnumConverter<ProgrammeTarget>;
