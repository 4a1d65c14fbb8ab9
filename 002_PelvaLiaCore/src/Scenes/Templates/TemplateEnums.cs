namespace PelvaLia.Core.Scenes.Templates;

/// <summary>The service audience a starter template is written for; each has its own pack.</summary>
public enum SceneTemplateAudience
{
    Ministry,
    Creators,
    Sports,
}

/// <summary>The sections of the Themes tab, in picker order.</summary>
public enum SceneThemeCategory
{
    Holidays,
    Birthdays,
    Cities,
    Day,
    Night,
    Fun,
    Travel,
}

/// <summary>The slot arrangement a template uses; <see cref="TemplateLayouts"/> maps each to its rects.</summary>
public enum TemplateLayout
{
    Fullscreen,
    FullLowerBand,
    FramedCenter,
    HeroTitle,
    CircleCenter,
    ArchCenter,
    CamLeftPanel,
    PanelLeftCam,
    SideBySide,
    ThreeUp,
    Grid4,
    Grid6,
    ScreenFacecam,
    MainPip,
    ScreenCamColumn,
    Chatting,
    ReactionStack,
    PortraitCenter,
    PolaroidRow,
    Jumbotron,
    Versus,
    Booth,
}

/// <summary>The typeface family a template's titles are set in.</summary>
public enum TemplateFont
{
    Heavy,
    Serif,
    Script,
    Rounded,
    Mono,
    Display,
}

/// <summary>Which picture <see cref="TemplateComposer.Compose"/> builds: the art behind the cameras,
/// the frame drawn over them, or the labelled preview of both.</summary>
public enum TemplateLayer
{
    Background,
    Frame,
    Preview,
}

/// <summary>The background pattern drawn behind a template's slots.</summary>
public enum TemplateDecor
{
    None,
    Confetti,
    Stars,
    Sparkle,
    Snow,
    Bokeh,
    Hearts,
    Stripes,
    Waves,
    Beams,
    Rays,
    Grid,
    Halftone,
    Scanlines,
    Wood,
    YardLines,
    Diagonal,
    Skyline,
}
