namespace PelvaLia.Core.Guests;

/// <summary>The guest stage layouts.</summary>
public enum GuestStageTemplate
{
    /// <summary>A host held large, guests gridded beside them.</summary>
    AnchorSpotlight,
    /// <summary>The speaker full width, everyone else in a strip along one edge.</summary>
    BroadcastRibbon,
    /// <summary>Two people side by side, everyone else small along one edge.</summary>
    DualFocus,
    /// <summary>The speaker center stage, everyone else orbiting them.</summary>
    OrbitStage,
    /// <summary>Tall 9:16 frames for the speaker, a circle waiting room beside them.</summary>
    PortraitFocus,
}

/// <summary>The canvas edge the waiting room sits along.</summary>
public enum GuestStageEdge
{
    Bottom,
    Top,
    Leading,
    Trailing,
}

/// <summary>The frame a guest's video is cut to.</summary>
public enum GuestTileShape
{
    /// <summary>16:9.</summary>
    Rectangle,
    Circle,
    /// <summary>Vertical 9:16.</summary>
    Portrait,
}

/// <summary>What a tile on the stage is for; it picks the border colour and width.</summary>
public enum GuestTileRole
{
    /// <summary>The first featured guest.</summary>
    Speaking,
    /// <summary>Another featured guest.</summary>
    CoSpeaking,
    /// <summary>In the waiting room.</summary>
    Waiting,
    /// <summary>The "+n more" cell standing for those not shown.</summary>
    Overflow,
}

/// <summary>How the speaking guests' border moves.</summary>
public enum GuestBorderAnimation
{
    None,
    Pulse,
    Chase,
}

/// <summary>What is behind the guests.</summary>
public enum GuestBackgroundKind
{
    /// <summary>Nothing: the scene underneath shows through.</summary>
    Transparent,
    Colour,
    Image,
    Video,
}

/// <summary>A self-reported contact field that can disagree with the operator's.</summary>
public enum GuestField
{
    Name,
    Title,
    Organization,
}
