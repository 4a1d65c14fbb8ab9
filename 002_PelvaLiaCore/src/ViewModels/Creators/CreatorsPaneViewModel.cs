using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// One teaser card on the creators pane.
/// </summary>
/// <remarks>
/// A card is a view over the module catalog — it names the locked state and never
/// reaches into state.
/// </remarks>
public sealed record CreatorsCard(string Id, string Title, string Subtitle, bool Locked, string? LockedText);

/// <summary>
/// The creators rail tab: teleprompter, commercial break, takes and slate.
/// </summary>
/// <remarks>
/// One nav entry holds all of these, with the pack's own banner above its cards.
/// </remarks>
public sealed class CreatorsPaneViewModel
{
    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;
    private readonly Func<string, bool> _unlocked;

    /// <summary>Build the pane.</summary>
    public CreatorsPaneViewModel(Studio studio, Func<ControlLevel>? level = null, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no level supplied, the pane acts at Full.
        _level = level ?? (() => ControlLevel.Full);
        // With no resolver supplied, unlocks are asked of the studio rather than the shell.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
        Teleprompter = new TeleprompterViewModel(studio);
        // The children get this same _unlocked, so a card's Locked state and the sections behind
        // it answer alike.
        SlateTakes = new SlateTakesViewModel(studio, _unlocked);
        Breaks = new SportsGameFlowViewModel(studio, _level, _unlocked);
        Effects = new CreatorEffectsViewModel(studio);
        Placement = new CameraPlacementViewModel(studio);
        Talker = new TalkerFollowViewModel(studio);
        AutoDirect = new AutoDirectViewModel(studio);
    }

    /// <summary>Who to cut to on its own.</summary>
    public AutoDirectViewModel AutoDirect { get; }

    /// <summary>Follows whoever is talking.</summary>
    public TalkerFollowViewModel Talker { get; }

    /// <summary>Where every camera is.</summary>
    public CameraPlacementViewModel Placement { get; }

    /// <summary>"2 of 3 cameras placed" — one glance at how many cameras are placed.</summary>
    public string PlacementSummary
    {
        get
        {
            var cameras = Placement.Cameras;
            // A camera counts as placed once its Placement is set. Two of three set gives "2 of 3
            // cameras placed".
            var placed = cameras.Count(c => c.Placement is not null);
            // No cameras gets its own line instead of "0 of 0".
            return cameras.Count == 0
                ? L10n.Get("No camera yet")
                : L10n.Get("%lld of %lld cameras placed", (long)placed, (long)cameras.Count);
        }
    }

    /// <summary>The creator effects — camera cutout, text behind the person, voice effects.</summary>
    public CreatorEffectsViewModel Effects { get; }

    /// <summary>The teleprompter section.</summary>
    public TeleprompterViewModel Teleprompter { get; }

    /// <summary>Slate and takes.</summary>
    public SlateTakesViewModel SlateTakes { get; }

    /// <summary>The commercial break, in the Sports pack's idiom.</summary>
    public SportsGameFlowViewModel Breaks { get; }

    /// <summary>The tab's own name.</summary>
    public string Title => L10n.Get("Creators");

    /// <summary>The pack's banner, above its cards.</summary>
    public string BannerEyebrow => L10n.Get("Creators Pack");

    /// <summary>Banner headline line one.</summary>
    public string BannerHeadline => L10n.Get("Make it");

    /// <summary>Banner headline line two — the emphasised part.</summary>
    public string BannerAccent => L10n.Get("look made.");

    /// <summary>Whether the more tools are on.</summary>
    /// <remarks>
    /// When on, the pane adds the Camera Actions card.
    /// </remarks>
    public bool ShowsMore => _level() >= ControlLevel.More;

    /// <summary>
    /// The pack's cards. Unlike every other tab, this one shows <i>teasers</i>: the pane
    /// exists always, but each operation inside it is still gated by its own module, and a
    /// locked card states its own requirement in plain words.
    /// </summary>
    public IReadOnlyList<CreatorsCard> Cards
    {
        get
        {
            // Every read builds a fresh list from the current unlock state, so nothing is cached.
            var teleprompter = _unlocked("teleprompter");
            // Either module opens the Breaks card.
            var breaks = _unlocked("commercialBreak") || _unlocked("sponsorManager");
            // Takes uses SlateTakes' own Unlocked rather than a single module id here.
            var takes = SlateTakes.Unlocked;
            // One module locks or opens all five effects cards.
            var effects = _unlocked("creatorEffects");
            var packLocked = L10n.Get("Part of the Creators Pack");

            // Talker Follow is never locked and has no lock text. The takes card names the Movie
            // Pack, not this one.
            var cards = new List<CreatorsCard>
            {
                new("creators.placement",
                    L10n.Get("Camera Placement"),
                    L10n.Get("Tells the presenter where to look"),
                    !_unlocked("cameraPlacement"), packLocked),
                new("creators.hits",
                    L10n.Get("Punch In and Hits"),
                    L10n.Get("One press, one move, on the program"),
                    Locked: !effects, packLocked),
                new("creators.programHighlights",
                    L10n.Get("Draw on Program"),
                    L10n.Get("Click or drag on the Program monitor"),
                    Locked: !effects, packLocked),
                new("creators.effects",
                    L10n.Get("Camera Effects"),
                    L10n.Get("Finds the person — no green screen"),
                    Locked: !effects, packLocked),
                new("creators.textBehind",
                    L10n.Get("Text Behind You"),
                    L10n.Get("A title the person stands in front of"),
                    Locked: !effects, packLocked),
                new("creators.voiceEffects",
                    L10n.Get("Voice Effects"),
                    L10n.Get("Change how the main microphone sounds"),
                    Locked: !effects, packLocked),
                new("creators.autoDirect",
                    L10n.Get("Auto-Direct"),
                    L10n.Get("Screen while you demo, camera while you talk"),
                    Locked: !_unlocked("creatorAutoDirect"), packLocked),
                new("creators.talkerFollow",
                    L10n.Get("Talker Follow"),
                    L10n.Get("The camera goes to whoever is talking"), false, null),
                new("creators.teleprompter",
                    L10n.Get("Teleprompter"),
                    L10n.Get("Follows the speaker's voice"),
                    !teleprompter, L10n.Get("Part of the Creators Pack")),
                new("creators.takes",
                    L10n.Get("Takes & Slate"),
                    L10n.Get("Slate and log your takes"),
                    !takes, L10n.Get("Part of the Movie Pack.")),
                new("creators.breaks",
                    L10n.Get("Breaks and Sponsors"),
                    L10n.Get("Break screen and sponsor slides"),
                    !breaks, L10n.Get("Part of the Creators Pack")),
            };

            // Camera Actions is appended last, only at More or above, and is never locked.
            if (ShowsMore)
                cards.Add(new CreatorsCard("creators.actions",
                    L10n.Get("Camera Actions"),
                    L10n.Get("Run, arm or cue a camera move — pushes, pans and preset-to-preset traverses."),
                    false, null));
            return cards;
        }
    }

    /// <summary>How to open the prompter window.</summary>
    public string OpenHelp => L10n.Get("Open the prompter window · ⇧⌘J");

    /// <summary>The empty-state line — no script yet is a real state, say so.</summary>
    public string EmptyHint => L10n.Get("No script is loaded. Open the teleprompter to load or paste one.");

    /// <summary>The camera Camera Actions goes on, or null when there is no camera to run one on.</summary>
    /// <remarks>
    /// The first camera of the studio.
    /// </remarks>
    public Guid? CameraActionsTarget => _studio.Cameras.Count != 0 ? _studio.Cameras[0].Id : null;

    /// <summary>Why Camera Actions has nothing to run it on, or null when it does.</summary>
    public string? CameraActionsEmpty => CameraActionsTarget.HasValue
        ? null
        : L10n.Get("Add a camera first — Camera Actions run on a camera.");

    /// <summary>
    /// The button's name, with the ellipsis because it opens a window.
    /// </summary>
    public string CameraActionsButton => L10n.Get("Camera Actions…");
}
