using System.Collections.Generic;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>One card on the AutoSwitcher surface (DECK-007/008/009): what it is called,
/// whether it starts expanded, and the keyboard path to it.</summary>
public sealed record AutoSwitcherCardInfo(
    string Id,
    string Title,
    string Subtitle,
    string Icon,
    bool ExpandedByDefault = true);

/// <summary>The card set the AutoSwitcher surface shows (DECK-007/008) — as data, so every
/// reader sees the same list the surface renders. Switchers are NOT a card: they live on the
/// switcher surfaces.</summary>
public static class AutoSwitcherCards
{
    // The card ids — the structure descriptor, the keyboard paths, and the prompt fragment
    // all read these, so a rename is one edit (M-19: no duplicated literals).
    public const string OnAir = "onAir";
    public const string Director = "director";
    public const string Style = "style";
    public const string Timing = "timing";
    public const string Reviews = "reviews";
    public const string GroupMix = "groupMix";
    public const string Zone = "zone";
    public const string Gap = "gap";
    public const string Thoughts = "thoughts";
    public const string History = "history";
    public const string Metrics = "metrics";
    public const string ZoneRead = "zoneRead";

    /// <summary>Below this width the deck slot counts as narrow (DECK-008).</summary>
    public const double NarrowWidth = 300;

    /// <summary>The deck-unique form of a card id (AV-019) — two overlays open side by side
    /// are two surfaces with duplicate child ids, which the descriptor rightly refuses, so
    /// ONE overlay's context is the namespace.</summary>
    public static string FullId(string name, string idSuffix = "") => "autoswitcher." + name + idSuffix;

    /// <summary>
    /// Strictly less than, so a width of exactly 300 is not narrow.
    /// </summary>
    public static bool IsNarrow(double width) => width < NarrowWidth;

    /// <summary>The cards THIS layer shows for THIS overlay, top to bottom (DECK-007/008):
    /// On Air and Director Style always; Director while a context is attached, at Full
    /// and up or while a control session is active; Timing, Group Mix, Zone Awareness and Gap
    /// Awareness at Basic and up; Camera Reviews while a context is attached; and, with a
    /// context at Full and up, Current Thoughts, Decision History, Live Metrics and — only
    /// when the camera can read a zone — Zone Read Distribution.
    /// Cards carry deck-unique ids but titles a person can read.</summary>
    public static IReadOnlyList<AutoSwitcherCardInfo> Visible(
        ControlLevel level, bool hasContext, bool controlSessionActive,
        bool zoneAware, bool zoneOn, bool gapOn, bool styleSet,
        string idSuffix = "")
    {
        // These comparisons rely on ControlLevel's numeric order. Full and up is a subset of
        // Basic and up.
        var basicAndUp = level >= ControlLevel.Basic;
        var advancedAndUp = level >= ControlLevel.Full;

        // The order of the adds below is the top-to-bottom order of the deck. Every id goes
        // through FullId with the same suffix, appended with no separator. For example,
        // FullId(Zone, "2") gives "autoswitcher.zone2", and an empty suffix gives
        // "autoswitcher.zone".
        var cards = new List<AutoSwitcherCardInfo>
        {
            new(FullId(OnAir, idSuffix), L10n.Get("On Air"),
                L10n.Get("What's live, what's next, and why"), "\uE774"),
        };

        // Below Full this card exists only because a session is active, which is why the
        // subtitle then describes the session instead of the chat.
        if (hasContext && (advancedAndUp || controlSessionActive))
            cards.Add(new(FullId(Director, idSuffix), L10n.Get("Director"),
                advancedAndUp
                    ? L10n.Get("Tell it what you want, in plain words")
                    : L10n.Get("An AI session is controlling the app"),
                "\uE734"));

        // Always shown. Only the icon reflects whether a style is set.
        cards.Add(new(FullId(Style, idSuffix), L10n.Get("Director Style"), L10n.Get("How the AutoSwitcher cuts"),
            styleSet ? "\uE8B2" : "\uE7F7"));

        if (basicAndUp) cards.Add(new(FullId(Timing, idSuffix), L10n.Get("Timing"), L10n.Get("How long each shot holds"), "\uE916"));
        // This depends on the context alone, with no level check, so it appears even below Basic.
        if (hasContext) cards.Add(new(FullId(Reviews, idSuffix), L10n.Get("Camera Reviews"),
            L10n.Get("Every camera in the pool and its health"), "\uE9D5"));
        if (basicAndUp)
        {
            cards.Add(new(FullId(GroupMix, idSuffix), L10n.Get("Camera Group Mix"), L10n.Get("Share of air time for each group"), "\uE9D2"));
            // zoneOn changes only the subtitle. It never hides the card.
            cards.Add(new(FullId(Zone, idSuffix), L10n.Get("Zone Awareness"),
                zoneOn ? L10n.Get("Prefer cameras with a face in the stage zone")
                       : L10n.Get("Switch evenly across eligible cameras"), "\uE799"));
            cards.Add(new(FullId(Gap, idSuffix), L10n.Get("Gap Awareness"),
                gapOn ? L10n.Get("Look for speech pauses before cutting")
                      : L10n.Get("Cuts ignore speaking gaps"), "\uE8D6"));
        }

        if (hasContext && advancedAndUp)
        {
            cards.Add(new(FullId(Thoughts, idSuffix), L10n.Get("Current Thoughts"),
                L10n.Get("What the AutoSwitcher is weighing now"), "\uE9CE"));
            cards.Add(new(FullId(History, idSuffix), L10n.Get("Decision History"),
                L10n.Get("Every cut, latest first"), "\uE81C"));
            // The sampler's exhibits (DECK-009) — both COLLAPSED, and the zone-read
            // distribution only when the camera under read is a zone camera.
            cards.Add(new(FullId(Metrics, idSuffix), L10n.Get("Live Metrics"),
                L10n.Get("Zone, gap, tempo, frame and mix read-outs"), "\uE9D9",
                ExpandedByDefault: false));
            // zoneAware is read only here, and it gates just this card.
            if (zoneAware) cards.Add(new(FullId(ZoneRead, idSuffix), L10n.Get("Zone Read Distribution"),
                L10n.Get("What the live camera's zone read, over time"), "\uE9D2",
                ExpandedByDefault: false));
        }

        // A fresh list is returned on every call, so callers may change it without affecting other
        // readers.
        return cards;
    }

    /// <summary>The deck title a SECOND AutoSwitcher overlay uses (AV-019, L-30): the base
    /// title plus the overlay's name — two overlays are two surfaces, so their decks must say
    /// which one they are.</summary>
    public static string SecondDeckTitle(string baseTitle, string overlayName) => baseTitle + " · " + overlayName;
}
