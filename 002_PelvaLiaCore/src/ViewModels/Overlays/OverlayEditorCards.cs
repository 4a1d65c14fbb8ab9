/*
 * Produces the card descriptors that the overlay editor lays out. Each card has an id, a localized
 * title and subtitle, a glyph and a column span. Every id is built by CardId as "overlayEditor-"
 * plus the camel-cased enum case name, a dot and the card's name. For example,
 * OverlayType.NetworkLogo and "media" give "overlayEditor-networkLogo.media". For looks up a fixed
 * list per type, and ForOverlay reuses it but swaps in the network logo's Media card according to
 * the overlay's own setting. The scripture and captions editors build their lists from boolean
 * flags, while the credits list never varies.
 */
namespace PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;

/// <summary>The overlay editor's card list per type and the ids and labels its
/// cards carry. The type in an id is the raw case name camel-cased.</summary>
public static class OverlayEditorCards
{
    /// <summary>The raw case name the ids and persistence use.</summary>
    public static string TypeRaw(OverlayType t) => System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(t.ToString());

    /// <summary>A card id for <paramref name="t"/>.</summary>
    public static string CardId(OverlayType t, string name) => $"overlayEditor-{TypeRaw(t)}.{name}";

    /// <summary>The editor's pane title.</summary>
    public static string PaneTitle(Overlay o) => L10n.Get("Edit %@", o.Name);

    /// <summary>
    /// Shared builder for the generic cards. Only the title and subtitle go through L10n.Get; the
    /// glyph string is passed through as is. Span defaults to 1 unless a caller asks for a wider
    /// card.
    /// </summary>
    private static PackCardInfo Card(OverlayType t, string name, string title, string subtitle, string glyph, int span = 1)
        => new(CardId(t, name), L10n.Get(title), L10n.Get(subtitle), glyph, span);

    /// <summary>Position &amp; Size, every type's own — the frame in points.</summary>
    public static PackCardInfo Position(OverlayType t, int span = 1)
        => Card(t, "position", "Position & Size", "Where it sits on the canvas and how big it is", "\uE9A6", span);

    /// <summary>Transition — how the overlay appears and disappears.</summary>
    public static PackCardInfo Transition(OverlayType t)
        => Card(t, "transition", "Transition", "How it appears and disappears", "\uE945", span: 1);

    /// <summary>Effects — blend, flip, rotate and color.</summary>
    public static PackCardInfo Effects(OverlayType t)
        => Card(t, "effects", "Effects", "Blend, flip, rotate and color", "\uE7E8");

    /// <summary>Blending — how the overlay mixes with the layers beneath it.</summary>
    public static PackCardInfo Blending(OverlayType t)
        => Card(t, "blending", "Blending", "How it mixes with the layers beneath it", "\uF156");

    /// <summary>A type's Settings card, titled and iconed by the type.</summary>
    private static PackCardInfo Own(OverlayType t, string subtitleKey, string name = "settings")
        => new(CardId(t, name), OverlayPresentation.TypeName(t), L10n.Get(subtitleKey), OverlayPresentation.Icon(t), 1);

    /// <summary>The editor's card list for a type.</summary>
    public static IReadOnlyList<PackCardInfo> For(OverlayType t) => t switch
    {
        OverlayType.LowerThird => [Position(t), Own(t, "Name, title, style and colors"), Transition(t), Effects(t)],
        OverlayType.Image => [Position(t), Own(t, "The picture it shows"), Transition(t), Effects(t)],
        OverlayType.NdiGraphics => [Position(t), Own(t, "The NDI feed it shows"), Transition(t), Effects(t)],
        OverlayType.WindowCapture => [Position(t), Own(t, "The window it shows"), Transition(t), Effects(t)],
        OverlayType.Video => [Position(t), Own(t, "The file, looping, keying and sound"), Effects(t)],
        OverlayType.AutoSwitcher => [Position(t), Own(t, "This overlay's own settings"), Transition(t), Effects(t)],
        OverlayType.Slate =>
        [
            Position(t), Card(t, "details", "Slate Details", "Production, scene, take, roll and note", "\uE8B2"),
            Card(t, "clapper", "Clapper", "Show it, clap it for the sync point, hide it", "\uE8B2"),
            Card(t, "recordingSlate", "Recording Slate", "A slate at the start of each recording", "\uE7C8"),
            Blending(t),
        ],
        OverlayType.Countdown =>
        [
            Position(t), Card(t, "scheduling", "Scheduling", "What it counts and when it runs", "\uE916"),
            Card(t, "look", "Look", "Words, numbers, text and background", "\uE8D2"),
            Transition(t), Effects(t),
        ],
        OverlayType.DynamicMedia =>
        [
            Position(t), Own(t, "This overlay's own settings"),
            Card(t, "test", "Test", "Sample content, to see the layout without another app", "\uE9D9", span: 2),
            Transition(t), Effects(t),
        ],
        OverlayType.NetworkLogo => [Position(t), Own(t, "This overlay's own settings"), NetworkLogoMediaCard(), Transition(t), Effects(t)],
        OverlayType.Ticker => [Position(t), Own(t, "This overlay's own settings"), Effects(t)],
        _ => [Position(t), Transition(t), Effects(t)],
    };

    /// <summary>The Media card a network logo shows — Image or Video, by the
    /// overlay's own setting.</summary>
    private static PackCardInfo NetworkLogoMediaCard(bool video = false)
        => new(CardId(OverlayType.NetworkLogo, "media"),
            L10n.Get(video ? "Video" : "Image"), L10n.Get("The file it shows"),
            video ? "\uE714" : "\uEB9F");

    /// <summary>A saved overlay's editor cards — the tables per type, with a
    /// network logo's Media card carrying its overlay's setting.</summary>
    public static IReadOnlyList<PackCardInfo> ForOverlay(Overlay o)
        => o.Type != OverlayType.NetworkLogo
            ? For(o.Type)
            : For(o.Type)
                .Select(c => c.Id.EndsWith(".media", StringComparison.Ordinal)
                    ? NetworkLogoMediaCard(o.NetworkLogoSettings?.Media == "video")
                    : c).ToList();

    /// <summary>The scripture editor's card list. Recent appears once there's a
    /// verse to send again.</summary>
    public static IReadOnlyList<PackCardInfo> ScriptureCards(bool hasRecents)
    {
        // The nine cards that are always present, in display order. Transition is built here with
        // Card instead of Transition() so it can carry a verse-specific subtitle. It still gets
        // the same id, "overlayEditor-scripture.transition", that
        // Transition(OverlayType.Scripture) would give.
        var c = new List<PackCardInfo>
        {
            Card(OverlayType.Scripture, "search", "Search", "Type a reference to jump to it", "\uE721"),
            Card(OverlayType.Scripture, "version", "Version", "Which Bible translation to show", "\uE82D"),
            Card(OverlayType.Scripture, "passage", "Scripture", "Pick the book, chapter and verses", "\uE736", span: 2),
            Position(OverlayType.Scripture),
            Card(OverlayType.Scripture, "layout", "Layout Style", "Where the verse sits on screen", "\uF0E2"),
            Card(OverlayType.Scripture, "styling", "Styling", "Background, font, size and colors", "\uE790", span: 2),
            Card(OverlayType.Scripture, "transition", "Transition", "How the verse appears and leaves", "\uE945"),
            Card(OverlayType.Scripture, "margins", "Margins", "Space around the text and background", "\uE9A6", span: 2),
            Effects(OverlayType.Scripture),
        };
        // Recent is appended after Effects, so it always comes last, and the list has 9 cards
        // without recents or 10 with them.
        if (hasRecents) c.Add(Card(OverlayType.Scripture, "recent", "Recent", "Verses you showed lately", "\uE81C"));
        // The mutable List is returned through the IReadOnlyList return type, so callers see only
        // the finished list.
        return c;
    }

    /// <summary>The captions editor's card list.</summary>
    public static IReadOnlyList<PackCardInfo> CaptionsCards(bool withFrame, bool withBlend)
    {
        // The first slot depends on withFrame. With a frame it is the Position & Size card (id
        // ending ".position"); without one it is a Preview card (id ending ".preview"). Because
        // these ids differ, a caller keyed on ids sees a different card rather than a retitled
        // one.
        var c = new List<PackCardInfo>
        {
            withFrame
                ? Card(OverlayType.LiveCaptions, "position", "Position & Size", "Where it sits on the canvas and how big it is", "\uE9A6")
                : Card(OverlayType.LiveCaptions, "preview", "Preview", "A sample caption in your look", "\uE714"),
            Card(OverlayType.LiveCaptions, "layout", "Layout Style", "Pick a full-canvas look", "\uF0E2"),
            Card(OverlayType.LiveCaptions, "color", "Type, Color & Style", "Font, size, color, outline and card", "\uE790"),
            Card(OverlayType.LiveCaptions, "behavior", "Behavior", "Position, lines and timing", "\uE9E9"),
        };
        // Position on Stage appears only alongside the framed layout, placed right after Behavior.
        // For example, withFrame true and withBlend false gives 7 cards: position, layout, color,
        // behavior, stage, engine, recording.
        if (withFrame) c.Add(Card(OverlayType.LiveCaptions, "stage", "Position on Stage", "Where the caption box sits", "\uE9A6"));
        // Engine and the Recording card below are added in every case, after the optional stage
        // card, so their relative order stays fixed.
        c.Add(Card(OverlayType.LiveCaptions, "engine", "Engine", "Language and recognition", "\uE720"));
        c.Add(Card(OverlayType.LiveCaptions, "recording", "Recording", "Burn captions into the file", "\uE7C8"));
        // Blending is added last and only when withBlend is set. The captions list therefore
        // ranges from 6 cards (both flags false) to 8 cards (both true).
        if (withBlend) c.Add(Blending(OverlayType.LiveCaptions));
        // The finished list is returned as IReadOnlyList. Ids are unique within one call because
        // "position"/"preview" and "stage" each appear at most once.
        return c;
    }

    /// <summary>The credits editor's eleven unconditional cards.</summary>
    public static IReadOnlyList<PackCardInfo> CreditsCards() =>
    [
        Position(OverlayType.RollingCredits, span: 2),
        Card(OverlayType.RollingCredits, "list", "Credits List", "Names and roles", "\uE716", span: 2),
        Card(OverlayType.RollingCredits, "layout", "Layout", "How the credits are arranged", "\uF0E2"),
        Card(OverlayType.RollingCredits, "background", "Background", "Behind the credits", "\uEB9F"),
        Card(OverlayType.RollingCredits, "nameStyle", "Name Style", "Color, typeface and size", "\uE8D2"),
        Card(OverlayType.RollingCredits, "titleStyle", "Title / Header Style", "Color, typeface and size", "\uE8D2"),
        Card(OverlayType.RollingCredits, "speed", "Scroll Speed", "How fast it rolls", "\uEC4A"),
        Card(OverlayType.RollingCredits, "panels", "Video Panels", "Videos beside the credits", "\uE714"),
        Card(OverlayType.RollingCredits, "music", "Music Setlist", "Plays during the credits", "\uE8D6"),
        Card(OverlayType.RollingCredits, "after", "After Credits", "When the roll ends", "\uE7C1"),
        Blending(OverlayType.RollingCredits),
    ];
}
