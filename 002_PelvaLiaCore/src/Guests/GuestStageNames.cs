/*
 * Extension methods that turn the guest stage enums into localized display text through L10n.Get,
 * and give each template its default featured count, tile shapes and waiting edge. Every switch
 * ends in a catch-all branch, so each method returns a value for any input, including values
 * outside the listed cases.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Guests;

/// <summary>
/// Templates, edges, shapes and animations as displayable text.
/// </summary>
public static class GuestStageNames
{
    /// <summary>
    /// AnchorSpotlight is reached through the catch-all, so any unlisted template value is also
    /// named Anchor Spotlight.
    /// </summary>
    public static string Name(this GuestStageTemplate t) => t switch
    {
        GuestStageTemplate.OrbitStage => L10n.Get("Orbit Stage"),
        GuestStageTemplate.BroadcastRibbon => L10n.Get("Broadcast Ribbon"),
        GuestStageTemplate.PortraitFocus => L10n.Get("Portrait Focus"),
        GuestStageTemplate.DualFocus => L10n.Get("Dual Focus"),
        _ => L10n.Get("Anchor Spotlight"),
    };

    /// <summary>
    /// The same catch-all gives unlisted values the Anchor Spotlight summary.
    /// </summary>
    public static string Summary(this GuestStageTemplate t) => t switch
    {
        GuestStageTemplate.OrbitStage => L10n.Get("The speaker center stage, everyone else orbiting them."),
        GuestStageTemplate.BroadcastRibbon => L10n.Get("The speaker full width, everyone else in a strip along one edge."),
        GuestStageTemplate.PortraitFocus => L10n.Get("Tall 9:16 frames for the speaker, a circle waiting room beside them."),
        GuestStageTemplate.DualFocus => L10n.Get("Two people talking side by side, everyone else small along one edge."),
        _ => L10n.Get("A host held large, guests gridded beside them."),
    };

    /// <summary>How many people the template features by default.</summary>
    public static int DefaultFeaturedCount(this GuestStageTemplate t) => t == GuestStageTemplate.DualFocus ? 2 : 1;

    /// <summary>
    /// The per-template ceiling for <see cref="GuestStageOptions.FeaturedCountOverride"/>. Every template
    /// features at most two people.
    /// </summary>
    public static int MaximumFeaturedCount(this GuestStageTemplate t) => 2;

    /// <summary>
    /// Only OrbitStage and PortraitFocus differ from the rectangle default.
    /// </summary>
    public static GuestTileShape DefaultFeaturedShape(this GuestStageTemplate t) => t switch
    {
        GuestStageTemplate.OrbitStage => GuestTileShape.Circle,
        GuestStageTemplate.PortraitFocus => GuestTileShape.Portrait,
        _ => GuestTileShape.Rectangle,
    };

    /// <summary>
    /// OrbitStage and PortraitFocus use circles for waiting guests, so PortraitFocus pairs portrait
    /// featured tiles with circular waiting tiles.
    /// </summary>
    public static GuestTileShape DefaultWaitingShape(this GuestStageTemplate t) =>
        t is GuestStageTemplate.OrbitStage or GuestStageTemplate.PortraitFocus ? GuestTileShape.Circle : GuestTileShape.Rectangle;

    /// <summary>
    /// PortraitFocus and AnchorSpotlight put waiting guests on the trailing edge, and every other
    /// template along the bottom.
    /// </summary>
    public static GuestStageEdge DefaultWaitingEdge(this GuestStageTemplate t) =>
        t is GuestStageTemplate.PortraitFocus or GuestStageTemplate.AnchorSpotlight
            ? GuestStageEdge.Trailing
            : GuestStageEdge.Bottom;

    /// <summary>
    /// Leading is labelled Left, and Trailing is reached through the catch-all as Right.
    /// </summary>
    public static string Name(this GuestStageEdge e) => e switch
    {
        GuestStageEdge.Bottom => L10n.Get("Bottom"),
        GuestStageEdge.Top => L10n.Get("Top"),
        GuestStageEdge.Leading => L10n.Get("Left"),
        _ => L10n.Get("Right"),
    };

    /// <summary>
    /// True for the top and bottom edges, whose strip runs across the width; leading and trailing
    /// give false.
    /// </summary>
    public static bool IsHorizontal(this GuestStageEdge e) => e is GuestStageEdge.Bottom or GuestStageEdge.Top;

    /// <summary>
    /// Portrait is reached through the catch-all label.
    /// </summary>
    public static string Name(this GuestTileShape s) => s switch
    {
        GuestTileShape.Rectangle => L10n.Get("Rectangle"),
        GuestTileShape.Circle => L10n.Get("Circle"),
        _ => L10n.Get("Vertical 9:16"),
    };

    /// <summary>Width over height, for sizing a tile to fit the space a template gives it.</summary>
    public static double Aspect(this GuestTileShape s) => s switch
    {
        GuestTileShape.Rectangle => 16.0 / 9.0,
        GuestTileShape.Circle => 1,
        _ => 9.0 / 16.0,
    };

    /// <summary>
    /// Chase is reached through the catch-all label.
    /// </summary>
    public static string Name(this GuestBorderAnimation a) => a switch
    {
        GuestBorderAnimation.None => L10n.Get("None"),
        GuestBorderAnimation.Pulse => L10n.Get("Pulse"),
        _ => L10n.Get("Chase"),
    };
}
