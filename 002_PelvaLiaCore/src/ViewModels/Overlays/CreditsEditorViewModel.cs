/*
 * Edits a rolling-credits overlay by reading and writing the Overlay held by an
 * OverlayEditorViewModel. Each setter and mutating method writes to the overlay first and then
 * calls Save, which autosaves, raises the named change and passes nameof(Overlay) to the editor.
 * Derived values such as CountText and IsEmpty are not raised automatically, so each method that
 * changes the entry count raises them itself. Getters substitute defaults for null overlay fields
 * without writing them back. Entries come from a person form (Name/Title), a group form
 * (GroupLabel plus GroupNames) or a text import, and can then be edited by id, moved or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>The Rolling Credits editor.
/// Edits the overlay's credits entries, design, side panels, music and end action.</summary>
public sealed partial class CreditsEditorViewModel : ObservableObject
{
    /// <summary>
    /// ScrollSpeed rounds to the nearest multiple of SpeedStep and then clamps. For example, 157
    /// becomes 157/5 = 31.4, which rounds to 31 and gives 155.
    /// </summary>
    public const double MinSpeed = 10, MaxSpeed = 300, SpeedStep = 5;
    /// <summary>
    /// Font sizes snap to SizeStep using Math.Round's default to-even rounding. A name size of 61
    /// gives 30.5, which rounds to 30 and yields 60. A name size of 121 gives 60.5, which rounds to
    /// 60, yields 120 and stays inside the clamp.
    /// </summary>
    public const double MinNameSize = 12, MaxNameSize = 120, MinTitleSize = 10, MaxTitleSize = 80, SizeStep = 2;

    /// <summary>Font picker options — display name → font name (null = system font).</summary>
    public static readonly (string Name, string Value)[] Typefaces =
    {
        ("System (Default)", null),
        ("Helvetica Neue", "HelveticaNeue"), ("Avenir Next", "AvenirNext-Regular"),
        ("Georgia", "Georgia"), ("Times New Roman", "TimesNewRomanPSMT"),
        ("Futura", "Futura-Medium"), ("Baskerville", "Baskerville"),
        ("Gill Sans", "GillSans"), ("Optima", "Optima-Regular"),
        ("Palatino", "Palatino-Roman"), ("Didot", "Didot"), ("Copperplate", "Copperplate")
    };

    /// <summary>Layout picker options — value → display name.</summary>
    public static readonly (string Value, string Name)[] LayoutNames =
    {
        ("centeredScroll", "Centered Scroll"),
        ("roleNameLedger", "Role / Name Ledger"),
        ("leftAligned", "Left Aligned"),
        ("sideBySidePairs", "Side-by-Side Pairs"),
        ("groupedSections", "Grouped Sections"),
        ("boxedCards", "Boxed Cards"),
        ("minimalList", "Minimal List"),
        ("titleThenList", "Title Then List"),
        ("wideSpacedCinematic", "Wide Cinematic"),
        ("dualColumnList", "Dual Column"),
    };

    /// <summary>The "When Credits End" picker.</summary>
    public static readonly (string Value, string Title, string Summary)[] AfterChoices =
    {
        ("none", "Stay on Last Frame",
            "Hold on the last credits frame indefinitely."),
        ("fadeToBlack", "Fade to Black",
            "The scene fades out, leaving a black screen."),
        ("nextScene", "Go to Scene",
            "Automatically switch to the selected scene."),
    };

    private readonly Studio _studio;
    private readonly ShellViewModel _shell;
    public OverlayEditorViewModel Editor { get; }
    /// <summary>
    /// Every entry and design member reads and writes through this shorthand, so the editor's
    /// overlay is the only place these values are stored.
    /// </summary>
    private Overlay O => Editor.Overlay;
    public string PaneTitle => L10n.Get("Rolling Credits");

    /// <summary>
    /// Built anew by OverlayEditorCards on every read.
    /// </summary>
    public IReadOnlyList<PackCardInfo> Cards => OverlayEditorCards.CreditsCards();

    /// <summary>Autosaves the project, raises the property change and notifies the overlay editor.</summary>
    private void Save(string property = null)
    {
        // The callers have already mutated the overlay before this point. The no-op delegate adds
        // no change of its own; it only hands nameof(Overlay) to the editor.
        _studio.TriggerAutosave();
        // With no property name, only the autosave and the editor call happen.
        if (property != null) OnPropertyChanged(property);
        Editor.EditIdentity(_ => { }, nameof(Overlay));
    }

    public CreditsEditorViewModel(ShellViewModel shell, Overlay overlay, SceneOverlay placement = null, StudioScene scene = null)
    {
        _shell = shell; _studio = shell.Studio;
        Editor = new OverlayEditorViewModel(shell, overlay, placement, scene);
        // After this the list is never null here, so Entries, Add, RemoveAll and Move dereference
        // it without checks.
        overlay.CreditsEntries ??= new List<RollingCreditsEntry>();
        // Matches the reset in AddGroup, so the group form always starts with two name fields.
        GroupNames = new List<string> { "", "" };                                    // fresh group form: two name fields
    }

    /// <summary>Sets the overlay's placement frame.</summary>
    public void SetFrame(RectD frame) => Editor.SetFrame(frame);

    // MARK: Entries
    public IReadOnlyList<RollingCreditsEntry> Entries => O.CreditsEntries;
    /// <summary>
    /// Not raised by the toolkit. AddPerson, AddGroup, Remove and Import raise this and IsEmpty
    /// explicitly.
    /// </summary>
    public string CountText => L10n.Get("%lld entries", Entries.Count);
    public bool IsEmpty => Entries.Count == 0;
    public string EmptyTitle => L10n.Get("No credits yet");
    public string EmptyHint => L10n.Get("Add names and their roles below.");
    public string Tip => L10n.Get("Tip: Drag rows to reorder. Swipe left or use the − button to remove.");
    /// <summary>
    /// A group is any entry with at least one name in GroupNames. For a group, Name holds the
    /// group's label rather than a person.
    /// </summary>
    public static bool IsGroup(RollingCreditsEntry e) => e.GroupNames.Count > 0;
    /// <summary>A group entry's names joined into one caption.</summary>
    public static string GroupCaption(RollingCreditsEntry e) => string.Join(", ", e.GroupNames);

    [ObservableProperty] private bool _isGroupForm;
    /// <summary>
    /// The generated Name setter also raises CanAddPerson, so the Add button tracks what the user
    /// types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddPerson))] private string _name = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAddGroup))] private string _groupLabel = "";

    public bool CanAddPerson => !string.IsNullOrWhiteSpace(Name);
    /// <summary>
    /// Needs a label and at least one non-blank name. GroupNames is mutated in place, so changes to
    /// it raise nothing on their own, and SetNameField and RemoveNameField raise this explicitly.
    /// </summary>
    public bool CanAddGroup => !string.IsNullOrWhiteSpace(GroupLabel) && GroupNames.Any(n => !string.IsNullOrWhiteSpace(n));

    /// <summary>Adds a person entry (bound to Name/Title). Returns true if added.</summary>
    public bool AddPerson()
    {
        // On failure the form keeps what was typed and nothing is saved.
        if (!CanAddPerson) return false;
        // Both fields are trimmed, and Title may end up empty.
        O.CreditsEntries.Add(new RollingCreditsEntry { Name = Name.Trim(), Title = Title.Trim() });
        Name = ""; Title = "";
        Save(nameof(Entries));
        OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsEmpty));
        return true;
    }

    /// <summary>Names for a group entry (bound to the name fields). Starts with two.</summary>
    public List<string> GroupNames { get; }
    /// <summary>
    /// A new empty field cannot change CanAddGroup, so only GroupNames is raised.
    /// </summary>
    public void AddNameField() { GroupNames.Add(""); OnPropertyChanged(nameof(GroupNames)); }
    public void RemoveNameField(int index)
    {
        // Out-of-range indexes are ignored, and the last remaining field is never removed.
        if (index >= 0 && index < GroupNames.Count && GroupNames.Count > 1) { GroupNames.RemoveAt(index); OnPropertyChanged(nameof(GroupNames)); OnPropertyChanged(nameof(CanAddGroup)); }
    }
    public void SetNameField(int index, string value)
    {
        // No bounds check is made here, so the index must already point at an existing field.
        GroupNames[index] = value;
        OnPropertyChanged(nameof(CanAddGroup));
    }

    /// <summary>Adds a group entry (label + names). Returns true if added.</summary>
    public bool AddGroup()
    {
        if (!CanAddGroup) return false;
        O.CreditsEntries.Add(new RollingCreditsEntry
        {
            Name = GroupLabel.Trim(),
            GroupNames = GroupNames.Select(n => n.Trim()).Where(n => n.Length > 0).ToList()
        });
        // Clearing GroupLabel through its generated setter raises CanAddGroup. The list is
        // refilled with two empty fields to match the constructor.
        GroupLabel = ""; GroupNames.Clear(); GroupNames.Add(""); GroupNames.Add("");
        Save(nameof(Entries));
        // GroupNames is the same list instance mutated in place, so its change has to be raised by
        // hand.
        OnPropertyChanged(nameof(GroupNames));
        OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsEmpty));
        return true;
    }

    /// <summary>Updates an existing entry (the edit sheet). For a person pass title;
    /// for a group pass groupNames instead.</summary>
    public void UpdateEntry(Guid id, string name, string title, IReadOnlyList<string> groupNames = null)
    {
        // An unknown id returns without saving. The entry count never changes here, so CountText
        // is not raised.
        var e = Entries.FirstOrDefault(x => x.Id == id);
        if (e == null) return;
        e.Name = name.Trim();
        // A null groupNames takes the person path. Otherwise the names are replaced, using the
        // same trim-and-drop rule as AddGroup, and Title is left as it was.
        if (groupNames == null) e.Title = title.Trim();
        else e.GroupNames = groupNames.Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        Save(nameof(Entries));
    }

    public void Remove(Guid id)
    {
        // Removes every entry with this id. An id that matches nothing still autosaves and raises
        // the change.
        O.CreditsEntries.RemoveAll(e => e.Id == id);
        Save(nameof(Entries));
        OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsEmpty));
    }

    public void Move(int from, int to)
    {
        var list = O.CreditsEntries;
        // Invalid indexes or a move to the same index do nothing. 'to' is the index in the final
        // list.
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return;
        var moved = list[from];
        list.RemoveAt(from);
        // For example, [A, B, C] moved from 0 to 2 first becomes [B, C] and then [B, C, A].
        list.Insert(to, moved);
        Save(nameof(Entries));
    }

    /// <summary>
    /// A replace-or-append question only makes sense when entries already exist.
    /// </summary>
    public bool ImportNeedsChoice => Entries.Count > 0;
    public string ImportTitle(int count) => L10n.Get("Import %lld entries", count);
    public string ImportMessage => L10n.Get("Would you like to replace the current %lld entries or append the imported entries to the end?", Entries.Count);
    /// <summary>
    /// The bytes are turned into text by CreditsImport.DecodeText and then go through the string
    /// overload.
    /// </summary>
    public int Import(byte[] fileBytes, CreditsImportChoice choice = CreditsImportChoice.Replace) => Import(CreditsImport.DecodeText(fileBytes), choice);
    public int Import(string text, CreditsImportChoice choice = CreditsImportChoice.Replace)
    {
        // Cancel returns before parsing, so the list is untouched and nothing is saved.
        if (choice == CreditsImportChoice.Cancel) return 0;
        var imported = CreditsImport.Parse(text);
        // Replace empties the list first, while any other choice appends after the existing
        // entries. The return value is the number imported, not the new total.
        if (choice == CreditsImportChoice.Replace) O.CreditsEntries.Clear();
        O.CreditsEntries.AddRange(imported);
        Save(nameof(Entries));
        OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsEmpty));
        return imported.Count;
    }

    // MARK: Design
    public string? Layout
    {
        get => O.CreditsLayout;
        // ShowsClassic depends on this field, so it is raised alongside Layout.
        set { O.CreditsLayout = value; Save(nameof(Layout)); OnPropertyChanged(nameof(ShowsClassic)); }
    }
    /// <summary>
    /// True whenever a layout value is stored. SelectClassic clears it back to null.
    /// </summary>
    public bool ShowsClassic => O.CreditsLayout is not null;
    public void SelectClassic() => Layout = null;

    public string BackgroundType
    {
        // This and the getters below return defaults for null fields without storing them, so an
        // untouched overlay keeps nulls.
        get => O.CreditsBackgroundType ?? "color";
        set { O.CreditsBackgroundType = value; Save(nameof(BackgroundType)); }
    }
    public string BackgroundColor
    {
        // Backed by the overlay's general BackgroundColor field rather than a credits-specific
        // one.
        get => O.BackgroundColor ?? "#000000E6";
        set { O.BackgroundColor = value; Save(nameof(BackgroundColor)); }
    }
    /// <summary>The background image/video file paths.</summary>
    public string? BackgroundImagePath => O.CreditsBackgroundImagePath;
    public string? BackgroundVideoPath => O.CreditsBackgroundVideoPath;
    public bool BackgroundVideoLoop
    {
        get => O.CreditsBackgroundVideoLoop ?? true;
        set { O.CreditsBackgroundVideoLoop = value; Save(nameof(BackgroundVideoLoop)); }
    }
    public bool BackgroundVideoMuted
    {
        get => O.CreditsBackgroundVideoMuted ?? true;
        set { O.CreditsBackgroundVideoMuted = value; Save(nameof(BackgroundVideoMuted)); }
    }
    /// <summary>Records the picked media's path and clears its bookmark.</summary>
    public void SetBackgroundImage(string path) { O.CreditsBackgroundImagePath = path; O.CreditsBackgroundImageBookmark = null; Save(nameof(BackgroundImagePath)); }
    /// <summary>
    /// Both setters null the stored bookmark, so the overlay does not keep a bookmark beside a path
    /// it was not recorded for.
    /// </summary>
    public void SetBackgroundVideo(string path) { O.CreditsBackgroundVideoPath = path; O.CreditsBackgroundVideoBookmark = null; Save(nameof(BackgroundVideoPath)); }
    public string NoBackgroundNote => L10n.Get("The credits roll over whatever is behind them — no background is drawn.");

    public string NameColor
    {
        // Backed by the overlay's general TextColor field.
        get => O.TextColor ?? "#FFFFFF";
        set { O.TextColor = value; Save(nameof(NameColor)); }
    }
    public string TitleColor
    {
        get => O.CreditsTitleColor ?? "#BBBBBB";
        set { O.CreditsTitleColor = value; Save(nameof(TitleColor)); }
    }
    /// <summary>Stored font name; null = system font.</summary>
    public string NameTypeface { get => O.CreditsNameFontName; set { O.CreditsNameFontName = value; Save(nameof(NameTypeface)); } }
    public string TitleTypeface { get => O.CreditsTitleFontName; set { O.CreditsTitleFontName = value; Save(nameof(TitleTypeface)); } }
    public double NameFontSize
    {
        get => O.CreditsNameFontSize ?? 48;
        set { O.CreditsNameFontSize = Math.Clamp(Math.Round(value / SizeStep) * SizeStep, MinNameSize, MaxNameSize); Save(nameof(NameFontSize)); }
    }
    public double TitleFontSize
    {
        get => O.CreditsTitleFontSize ?? 28;
        set { O.CreditsTitleFontSize = Math.Clamp(Math.Round(value / SizeStep) * SizeStep, MinTitleSize, MaxTitleSize); Save(nameof(TitleFontSize)); }
    }
    /// <summary>
    /// The setters always store even whole numbers and the defaults 48 and 28 are whole, so the int
    /// cast loses nothing for these values.
    /// </summary>
    public string NameSizeText => L10n.Get("%d pt", (int)NameFontSize);
    public string TitleSizeText => L10n.Get("%d pt", (int)TitleFontSize);

    // Per-text-kind styling.
    public bool NameBold { get => O.CreditsNameBold ?? false; set { O.CreditsNameBold = value; Save(nameof(NameBold)); } }
    public bool NameItalic { get => O.CreditsNameItalic ?? false; set { O.CreditsNameItalic = value; Save(nameof(NameItalic)); } }
    public bool NameUnderline { get => O.CreditsNameUnderline ?? false; set { O.CreditsNameUnderline = value; Save(nameof(NameUnderline)); } }
    public bool TitleBold { get => O.CreditsTitleBold ?? false; set { O.CreditsTitleBold = value; Save(nameof(TitleBold)); } }
    public bool TitleItalic { get => O.CreditsTitleItalic ?? false; set { O.CreditsTitleItalic = value; Save(nameof(TitleItalic)); } }
    public bool TitleUnderline { get => O.CreditsTitleUnderline ?? false; set { O.CreditsTitleUnderline = value; Save(nameof(TitleUnderline)); } }

    public double ScrollSpeed
    {
        get => O.CreditsScrollSpeed ?? 155;
        // The default of 155 is already a multiple of SpeedStep.
        set { O.CreditsScrollSpeed = Math.Clamp(Math.Round(value / SpeedStep) * SpeedStep, MinSpeed, MaxSpeed); Save(nameof(ScrollSpeed)); }
    }
    public string ScrollSpeedText => L10n.Get("%d px/s", (int)ScrollSpeed);

    // MARK: Split-screen video side panels
    public CreditsVideoPanel Panel1 => O.CreditsVideoPanel1;
    public CreditsVideoPanel Panel2 => O.CreditsVideoPanel2;
    public void SetPanelEnabled(int panel, bool on)
    {
        // Turning a panel on always installs a fresh default panel, replacing any existing one
        // along with its video and side. Turning it off nulls it.
        var p = on ? new CreditsVideoPanel() : null;
        // Any panel number other than 1 targets panel 2.
        if (panel == 1) O.CreditsVideoPanel1 = p; else O.CreditsVideoPanel2 = p;
        Save(panel == 1 ? nameof(Panel1) : nameof(Panel2));
    }
    public void SetPanelVideo(int panel, string path)
    {
        var p = panel == 1 ? O.CreditsVideoPanel1 : O.CreditsVideoPanel2;
        // Ignored while the chosen panel is disabled, and nothing is saved.
        if (p == null) return;
        p.VideoPath = path; p.VideoBookmark = null;
        Save(panel == 1 ? nameof(Panel1) : nameof(Panel2));
    }
    public void SetPanelSide(int panel, string side)
    {
        var p = panel == 1 ? O.CreditsVideoPanel1 : O.CreditsVideoPanel2;
        if (p == null) return;
        p.Side = side;
        Save(panel == 1 ? nameof(Panel1) : nameof(Panel2));
    }

    // MARK: Background music
    public IReadOnlyList<CreditsMusicTrack> Tracks => O.CreditsMusicTracks ?? new List<CreditsMusicTrack>();
    public string TrackCountText => L10n.Get("%lld tracks", Tracks.Count);
    public void AddTrack(string path, byte[] bookmark = null)
    {
        (O.CreditsMusicTracks ??= new List<CreditsMusicTrack>())
            .Add(new CreditsMusicTrack { Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = path, Bookmark = bookmark });
        Save(nameof(Tracks)); OnPropertyChanged(nameof(TrackCountText));
    }
    public void RemoveTrack(Guid id)
    {
        // Does nothing to the list when it is null, but still saves and raises the change.
        O.CreditsMusicTracks?.RemoveAll(t => t.Id == id);
        Save(nameof(Tracks)); OnPropertyChanged(nameof(TrackCountText));
    }

    // MARK: When credits end
    public string AfterAction
    {
        // Defaults to fading to black when nothing is stored.
        get => O.CreditsAfterAction ?? "fadeToBlack";
        set
        {
            O.CreditsAfterAction = value;
            // Picking nextScene with no scene chosen preselects the first other scene. This stays
            // null if no other scene exists, and an earlier choice is kept.
            if (value == "nextScene" && O.CreditsAfterSceneId == null)
                O.CreditsAfterSceneId = AfterScenes.FirstOrDefault()?.Id;
            Save(nameof(AfterAction));
            // AfterSceneId may have just been filled in, so it is raised as well.
            OnPropertyChanged(nameof(ShowsSceneChoice)); OnPropertyChanged(nameof(AfterSceneId));
        }
    }
    public bool ShowsSceneChoice => AfterAction == "nextScene";
    /// Scenes (other than the one holding this overlay) to pick after the credits.
    public IReadOnlyList<StudioScene> AfterScenes
    {
        get
        {
            // The home scene is the first scene with a placement of this overlay. If there is
            // none, home is null and every scene is listed. Only that first match is excluded.
            var home = _studio.Scenes.FirstOrDefault(s => s.Overlays.Any(p => p.OverlayId == O.Id));
            return _studio.Scenes.Where(s => !ReferenceEquals(s, home)).ToList();
        }
    }
    public string NoScenesText => L10n.Get("No other scenes available.");
    public Guid? AfterSceneId
    {
        get => O.CreditsAfterSceneId;
        // The value is stored as given, without checking it against AfterScenes.
        set { O.CreditsAfterSceneId = value; Save(nameof(AfterSceneId)); }
    }

    public void Done() => _shell.Tray.Dismiss();
}
