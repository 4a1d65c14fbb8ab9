using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Guests;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Guests;

/// <summary>
/// The "Guest stage" section of the scene inspector – the customisation for how a panel of
/// guests is drawn, and the toggle for whether this scene has one at all.
///
/// Same convention as the other section view models: every change goes through
/// <see cref="Update"/>, which hands the section back through <see cref="Studio.UpdateGuestStage"/>.
/// This model keeps everything the user can change:
///   * turn the stage on or off for this scene,
///   * which slots are on it,
///   * and how it is arranged – the overall layout, the tile shapes, the timing, the
///     background and the borders.
/// </summary>
public sealed class GuestStagePanelViewModel
{
    private readonly Studio _studio;
    private readonly Guid _sceneId;

    public GuestStagePanelViewModel(Studio studio, Guid sceneId)
    {
        _studio = studio;
        _sceneId = sceneId;
    }

    public Guid SceneId => _sceneId;

    /// <summary>
    /// Looked up afresh on every read, so each property below follows the studio's current section
    /// for this scene rather than a copy held here.
    /// </summary>
    public GuestStageSection Section => _studio.GuestStageFor(_sceneId);

    /// <summary>The guest slots in the library – the people to pick from.</summary>
    public System.Collections.Generic.IReadOnlyList<GuestSlot> Slots => _studio.Guests.Slots.Slots;

    /// <summary>Whether to show the slot rows at all (a brand-new library has none).</summary>
    public bool HasSlots => Slots.Count > 0;

    /// <summary>How many slots are on this stage.</summary>
    public int OnStageCount => Section.SlotIds.Count;

    /// <summary>Applies a change to this scene's section and hands it back to the studio.</summary>
    public void Update(Action<GuestStageSection> change)
    {
        // Read once, so the object the change edits is the same one handed to UpdateGuestStage;
        // reading Section again between the two steps would not ensure that.
        var section = Section;
        change(section);
        _studio.UpdateGuestStage(section, _sceneId);
    }

    public bool IsOnStage(Guid slotId) => Section.SlotIds.Contains(slotId);

    /// <summary>
    /// Goes straight to the studio rather than through Update, so putting a slot on or off the
    /// stage is the studio's step, not an edit of the section here.
    /// </summary>
    public void ToggleOnStage(Guid slotId) => _studio.ToggleGuestOnStage(slotId, _sceneId);

    /// <summary>Pins a slot as the stage's anchor, or clears the anchor.</summary>
    public void SetAnchor(Guid slotId, bool on) => Update(s => s.AnchorSlotId = on ? slotId : null);

    /// <summary>The layout of this scene's stage with its current participants.</summary>
    public GuestStageLayout PreviewLayout(double canvasAspect = 16.0 / 9.0)
    {
        // Read once so the participants and the options come from the same section.
        var section = Section;
        return GuestStageEngine.Layout(_studio.GuestStageParticipants(section, _studio.Guests), section.Options, canvasAspect);
    }

    /// <summary>A layout for made-up participants, the first of them speaking, to show what the options look like.</summary>
    public static GuestStageLayout SampleLayout(GuestStageOptions options, int people = 4)
        => GuestStageEngine.Layout(
            [.. Enumerable.Range(0, people).Select(i => new GuestStageParticipant(new Guid(i + 1, 0, 0, new byte[8]))
            {
                SecondsSinceSpoke = i == 0 ? 0 : double.PositiveInfinity,
            })],
            options,
            16.0 / 9.0);

    /// <summary>What the section is called.</summary>
    public static string Title => PelvaLia.Core.Localization.L10n.Get("Guests");
    public static string Subtitle => PelvaLia.Core.Localization.L10n.Get("How a panel of guests is arranged, and who gets the big box.");

    public static string NoSlotsTitle => PelvaLia.Core.Localization.L10n.Get("No guest slots yet");
    public static string NoSlotsBody => PelvaLia.Core.Localization.L10n.Get("Add a guest with the + in the Guests preview row. A slot can go on a stage straight away — it shows the unknown-person placeholder until somebody joins it, so the panel can be built and watched days before the guests arrive.");
    public static string NobodyOnStageText => PelvaLia.Core.Localization.L10n.Get("Nobody on the stage yet — add guests below.");

    /// <summary>The tooltip on the toggle, that says what it is going to do.</summary>
    public string EnabledTooltip => Section.IsEnabled
        ? PelvaLia.Core.Localization.L10n.Get("Turn the guest stage off for this scene")
        : PelvaLia.Core.Localization.L10n.Get("Turn the guest stage on for this scene");

    /// <summary>
    /// The minimum level a control needs, so the settings screen can grey out (rather than hide)
    /// the ones a user is not on yet.
    /// </summary>
    public static class MinLevel
    {
        /// <summary>
        /// Only three levels are used: Basic for the preview and on-stage picks, More for template,
        /// layout, background and borders, and Full for timing.
        /// </summary>
        public const string Preview = "Basic";
        public const string OnStage = "Basic";
        public const string Template = "More";
        public const string Layout = "More";
        public const string Background = "More";
        public const string Borders = "More";
        public const string Timing = "Full";
    }

    /// <summary>
    /// The stage layout.
    /// </summary>
    public GuestStageEdge WaitingEdge => Section.Options.WaitingEdge(Section.Options.Template);
    /// <summary>
    /// Each value is asked of the options for the current template, so changing the template can
    /// change all four without any setter here being called.
    /// </summary>
    public int FeaturedCount => Section.Options.FeaturedCount(Section.Options.Template);
    public GuestTileShape FeaturedShape => Section.Options.FeaturedShape(Section.Options.Template);
    public GuestTileShape WaitingShape => Section.Options.WaitingShape(Section.Options.Template);

    /// <summary>
    /// Sets only Template; the override setters below write separate fields, which this leaves as
    /// they were.
    /// </summary>
    public void SetTemplate(GuestStageTemplate t) => Update(s => s.Options.Template = t);
    public void SetWaitingEdge(GuestStageEdge e) => Update(s => s.Options.WaitingEdgeOverride = e);
    /// <summary>
    /// Stored as given, with no clamp, unlike the sliders below.
    /// </summary>
    public void SetFeaturedCount(int n) => Update(s => s.Options.FeaturedCountOverride = n);

    public void SetFeaturedShape(GuestTileShape shape) => Update(s => s.Options.FeaturedShapeOverride = shape);
    public void SetWaitingShape(GuestTileShape shape) => Update(s => s.Options.WaitingShapeOverride = shape);
    /// <summary>
    /// Clamped to 0.2–0.8, so 1.0 is stored as 0.8 and 0.05 as 0.2.
    /// </summary>
    public void SetWaitingRelativeHeight(double v) => Update(s => s.Options.WaitingRelativeHeight = Math.Clamp(v, 0.2, 0.8));

    /// <summary>How long the featured tile holds its place after its voice stops, before cutting back to overview.</summary>
    public void SetSpeakerHold(double v) => Update(s => s.Options.SpeakerHoldSeconds = Math.Clamp(v, 0.0, 6.0));

    /// <summary>Whether the featured tile waits for the speaker to finish.</summary>
    public void SetWaitsForSpeaker(bool v) => Update(s => s.Options.WaitsForSpeakerToFinishSetting = v);

    /// <summary>How long someone has to be talking before they become the featured tile, to pass a cough or a backing vocal without cutting.</summary>
    public void SetSpeechStartSustain(double v) => Update(s => s.Options.SpeechStartSustainSetting = Math.Clamp(v, 0.0, 2.0));

    /// <summary>
    /// Whether each tile shows its guest's name. Per scene, not per template.
    /// </summary>
    public void SetShowsNames(bool v) => Update(s => s.ShowsNameLabels = v);

    /// <summary>
    /// Flips only IsEnabled; slots, anchor and options stay, so turning the stage back on brings
    /// back the same panel.
    /// </summary>
    public void SetEnabled(bool v) => Update(s => s.IsEnabled = v);

    /// <summary>A percentage, for the controls' value text.</summary>
    public static string Percent(double v) => $"{(int)(v * 100)}%";

    /// <summary>Seconds, with one decimal place, for the controls' value text.</summary>
    public static string Seconds(double v)
        => v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// What sits behind the strip and the tiles — the background.
    /// </summary>
    public GuestBackgroundChoice BackgroundChoice => Section.Options.Background.Kind switch
    {
        GuestBackgroundKind.Colour => GuestBackgroundChoice.Color,
        GuestBackgroundKind.Image => GuestBackgroundChoice.Image,
        GuestBackgroundKind.Video => GuestBackgroundChoice.Video,
        _ => GuestBackgroundChoice.Scene,
    };

    /// <summary>
    /// The media library the background pickers choose from — (id, name, isVideo) in library
    /// order. Supplied by whoever owns the media rather than read here.
    ///
    /// Null before a caller wires it — an empty list is the real "no media yet".
    /// </summary>
    public System.Func<System.Collections.Generic.IReadOnlyList<(System.Guid Id, string Name, bool IsVideo)>>? MediaLibrary { get; set; }

    /// <summary>The library's media, filtered to one kind.</summary>
    public System.Collections.Generic.IReadOnlyList<(System.Guid Id, string Name, bool IsVideo)> Media(bool video)
        => [.. System.Linq.Enumerable.Where(MediaLibrary?.Invoke() ?? System.Array.Empty<(System.Guid, string, bool)>(),
            m => m.IsVideo == video)];

    /// <summary>
    /// Sets the background. An image or a video points at the first item of that kind in the
    /// library, or at a fresh id when the library has none.
    /// </summary>
    public void SetBackgroundChoice(GuestBackgroundChoice choice) => Update(s =>
    {
        // The section's own options, so assigning Background here changes the section that Update
        // hands back.
        var o = s.Options;
        // Image or Video takes the first library item of that kind. With none, or with
        // MediaLibrary unset, it gets a fresh Guid that matches no library item, and
        // BackgroundHint then shows the "no images" or "no videos" text. Colour always resets to
        // the same fixed dark default, and any other choice becomes Transparent.
        o.Background = choice switch
        {
            GuestBackgroundChoice.Color => new GuestStageBackground(GuestBackgroundKind.Colour, 0.06, 0.07, 0.11),
            GuestBackgroundChoice.Image => new GuestStageBackground(GuestBackgroundKind.Image, 0, 0, 0,
                Media(false).Select(m => (Guid?)m.Id).FirstOrDefault() ?? Guid.NewGuid()),
            GuestBackgroundChoice.Video => new GuestStageBackground(GuestBackgroundKind.Video, 0, 0, 0,
                Media(true).Select(m => (Guid?)m.Id).FirstOrDefault() ?? Guid.NewGuid()),
            _ => GuestStageBackground.Transparent,
        };
    });

    /// <summary>Takes the three channels rather than a colour struct.</summary>
    public void SetBackgroundColor(double r, double g, double b)
        => Update(s => s.Options.Background = new GuestStageBackground(GuestBackgroundKind.Colour, r, g, b));

    /// <summary>Which library item this kind points at. Item1 of a Media() tuple.</summary>
    public void SetBackgroundMedia(Guid id)
        => Update(s => s.Options.Background = s.Options.Background with { MediaId = id });

    /// <summary>The label next to the background.</summary>
    public string BackgroundHint => BackgroundChoice switch
    {
        GuestBackgroundChoice.Scene => PelvaLia.Core.Localization.L10n.Get("The scene underneath shows through."),
        GuestBackgroundChoice.Video => PelvaLia.Core.Localization.L10n.Get("No videos in the media library yet."),
        GuestBackgroundChoice.Image => PelvaLia.Core.Localization.L10n.Get("No images in the media library yet."),
        _ => "",
    };

    /// <summary>One tile's border colour, by role.</summary>
    public void SetBorderColour(GuestTileRole role, GuestBorderColour colour) => Update(s =>
    {
        // Any role other than Speaking and CoSpeaking sets the Waiting colour.
        switch (role)
        {
            case GuestTileRole.Speaking: s.Options.Border.Speaking = colour; break;
            case GuestTileRole.CoSpeaking: s.Options.Border.CoSpeaking = colour; break;
            default: s.Options.Border.Waiting = colour; break;
        }
    });

    public void SetBorderAnimation(GuestBorderAnimation a) => Update(s => s.Options.Border.Animation = a);
    /// <summary>
    /// Clamped to 0.6–8.0 seconds, so 10 is stored as 8 and 0.1 as 0.6.
    /// </summary>
    public void SetAnimationCycle(double v) => Update(s => s.Options.Border.AnimationCycleSeconds = Math.Clamp(v, 0.6, 8.0));

    /// <summary>
    /// Every declared template, read once when the type is first used.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<GuestStageTemplate> Templates { get; }
        = System.Enum.GetValues<GuestStageTemplate>();
}

/// <summary>The background picker's choices, in the order the panel offers them; Scene means transparent.</summary>
public enum GuestBackgroundChoice
{
    Scene,
    Color,
    Image,
    Video,
}
