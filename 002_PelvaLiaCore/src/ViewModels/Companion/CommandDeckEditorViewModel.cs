using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One phone/orientation variant's deck: what's in it, and the editing actions.
/// </summary>
/// <remarks>
/// The binding model is the simple one: everything is derived from properties here, and
/// <see cref="Changed"/> tells the page to re-read all of it. A deck touches a handful of
/// properties and is edited rarely; incremental per-item binding is the right tool when
/// there are thousands of items and the gain is measured, and neither is true here.
/// </remarks>
public sealed partial class CommandDeckEditorViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private bool _isTablet;
    [ObservableProperty] private bool _isLandscape;

    /// <summary>Whether the palette card shows previews for the model controls, picked per tap.</summary>
    [ObservableProperty] private bool _paletteShowsPreview;

    /// <summary>The named colours the inspector offers; the deck itself stores the hex values.</summary>
    public static readonly IReadOnlyList<DeckColorChoice> Colors = new[]
    {
        new DeckColorChoice("Default", null),
        new DeckColorChoice("Red", "#FF3B30"),
        new DeckColorChoice("Orange", "#FF9F0A"),
        new DeckColorChoice("Yellow", "#FFD60A"),
        new DeckColorChoice("Green", "#34C759"),
        new DeckColorChoice("Teal", "#30B0C7"),
        new DeckColorChoice("Blue", "#0A84FF"),
        new DeckColorChoice("Indigo", "#5E5CE6"),
        new DeckColorChoice("Purple", "#AF52DE"),
        new DeckColorChoice("Pink", "#FF2D55"),
        new DeckColorChoice("Gray", "#8E8E93"),
    };

    /// <summary>The preference key holding the palette groups that are collapsed.</summary>
    public const string CollapsedKey = "commandDeckPalette.collapsedGroups";

    private readonly CommandDeckStore _store;
    private readonly CommandDeckBuilder _builder;
    private readonly ICommandDeckStudio _studio;
    private readonly IPackActionCatalog? _packs;
    private readonly CompanionCameraManager _manager;
    private readonly IPreferences _prefs;
    private readonly Func<bool> _isHolder;
    private readonly Func<IReadOnlyList<(string pack, string action, string name, string detail)>> _packItems;
    private readonly Func<IReadOnlyList<(Guid screen, Guid camera, string name)>> _zones;

    public CommandDeckEditorViewModel(
        CommandDeckStore store, CommandDeckBuilder builder, ICommandDeckStudio studio,
        CompanionCameraManager manager, IPreferences prefs, Guid deviceId,
        Func<bool>? isHolder = null, IPackActionCatalog? packs = null,
        Func<IReadOnlyList<(string pack, string action, string name, string detail)>>? packItems = null,
        Func<IReadOnlyList<(Guid screen, Guid camera, string name)>>? zones = null)
    {
        _store = store;
        _builder = builder;
        _studio = studio;
        _manager = manager;
        _prefs = prefs;
        DeviceId = deviceId;
        _isHolder = isHolder ?? (() => false);
        _packs = packs;
        _packItems = packItems ?? (() => Array.Empty<(string, string, string, string)>());
        _zones = zones ?? (() => Array.Empty<(Guid, Guid, string)>());
        // This subscription is undone only in Dispose.
        _store.DeckChanged += OnDeck;
    }

    public Guid DeviceId { get; }

    /// <summary>Fires after any edit, reload or switch, on the UI context: re-read everything.</summary>
    public event Action? Changed;

    private void OnDeck(Guid id)
    {
        // The store raises DeckChanged for every device's deck, so events for other devices are
        // dropped here before anything is re-read.
        if (id != DeviceId) return;
        // Any change to this deck re-reads everything: the store owns this deck, so a
        // change to it is "the deck changed".
        OnPropertyChanged(string.Empty);
        // Changed fires only after the all-properties notification, so a page that re-reads on
        // Changed sees the bindings already refreshed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Unsubscribing is the only thing that detaches this editor from the store. Without it, the
    /// store keeps this instance alive and keeps raising into it after the page is gone.
    /// </summary>
    public void Dispose() => _store.DeckChanged -= OnDeck;

    // A different device or orientation is a different deck: re-read everything.
    partial void OnIsTabletChanged(bool value) { OnPropertyChanged(string.Empty); Changed?.Invoke(); }

    /// <summary>
    /// Orientation, like device, changes Key, and Columns, ScreenRows, Buttons and the reset text
    /// are all read through Key.
    /// </summary>
    partial void OnIsLandscapeChanged(bool value) { OnPropertyChanged(string.Empty); Changed?.Invoke(); }

    // ---- variant --------------------------------------------------------------

    public CommandDeckVariantKey Key => CommandDeckVariantKeys.Create(IsTablet, IsLandscape);
    public string DeviceTitle => L10n.Get("Device");
    public string OrientationTitle => L10n.Get("Orientation");

    /// <summary>The control bar's two pickers, as prepared text.</summary>
    public static IReadOnlyList<string> DeviceChoices => [L10n.Get("Phone"), L10n.Get("Tablet")];
    public static IReadOnlyList<string> OrientationChoices => [L10n.Get("Portrait"), L10n.Get("Landscape")];
    public int Columns => CommandDeckVariantKeys.Columns(Key);
    public int ScreenRows => CommandDeckVariantKeys.ScreenRows(Key);
    public static string ScrollLineTooltip => L10n.Get("Below this line the device scrolls");
    public bool IsCustomized => _builder.IsVariantCustomized(DeviceId, Key);

    public string ResetTooltip => Key == CommandDeckVariantKey.PhonePortrait
        ? L10n.Get("Put %@ back to the default deck", CommandDeckVariantKeys.DisplayName(Key))
        : L10n.Get("Lay this variant out from Phone Portrait again");

    /// <summary>Where the edited variant's deck comes from, as words: drives the header and the
    /// disclosure's label, both of which need to say the same thing.</summary>
    public string ArrangementText => IsCustomized
        ? L10n.Get("arranged by hand")
        : Key == CommandDeckVariantKey.PhonePortrait ? L10n.Get("the default deck") : L10n.Get("laid out from Phone Portrait");

    /// <summary>Edits now reach the phone; otherwise they are waiting in this Mac's deck for
    /// the next time the phone takes control.</summary>
    public string DeliveryText => _isHolder()
        ? L10n.Get("Changes reach the phone as you make them.")
        : L10n.Get("The phone gets this deck when it takes Master Mode.");

    public static string ResetTitle => L10n.Get("Reset this variant");
    public void ResetVariant() => _builder.ResetVariant(DeviceId, Key);

    // ---- the grid -------------------------------------------------------------

    public IReadOnlyList<DeckButton> Buttons => _builder.Variant(Key, DeviceId).Buttons; // stored order

    private DeckKeyView View(DeckButton b)
    {
        var derived = _builder.DerivedLabel(b);
        var missing = CommandDeckKind.NeedsTarget(b.Kind) && derived is null;
        // A key with no name of its own shows what it controls: a camera key is "Camera",
        // not "Camera:43021A4B…" or a blank square the presenter has to guess at; one whose
        // target is gone says so. Once a button is named by hand, that name is shown.
        var displayLabel = string.IsNullOrEmpty(b.Label)
            ? missing ? L10n.Get("Missing") : derived ?? ""
            : b.Label!;
        // A pack action is locked when it has a target that the catalog cannot define or does not
        // report available; a pack action with no target is not locked. Any other kind is locked
        // only when it belongs to a module that is not unlocked; kinds with no module never are.
        var locked = b.Kind == "packAction"
            ? b.Target is { } tg && (_packs?.Definition(tg) is null || !(_packs?.IsAvailable(tg) ?? false))
            : CommandDeckKind.Module(b.Kind) is { } moduleId && !_studio.IsModuleUnlocked(moduleId);
        // Missing wins over locked, so a button whose target is gone never shows the locked
        // message.
        var danger = missing
            ? L10n.Get("What this button controlled no longer exists")
            : locked
                ? L10n.Get("%@ — needs a pack that is locked, so the phone shows it dimmed", displayLabel)
                : null;
        // Colour and symbol fall back in order: the button's own value, then the pack
        // definition's, then the kind's default. A null colour from the Default choice therefore
        // shows the pack or kind colour.
        var pack = b.Kind == "packAction" ? _packs?.Definition(b.Target) : null;
        return new DeckKeyView(
            b, L10n.Get(displayLabel), missing, locked, danger,
            b.Color ?? pack?.ColorHex ?? CommandDeckKind.DefaultColorHex(b.Kind),
            b.Icon ?? pack?.Symbol ?? CommandDeckKind.Symbol(b.Kind), b.ShowsPreview);
    }

    /// <summary>
    /// This is rebuilt on every read, in stored order, so a page should read it once per Changed.
    /// </summary>
    public IReadOnlyList<DeckKeyView> Keys => Buttons.Select(View).ToList();

    public static string RemoveTooltip => L10n.Get("Remove this button");
    public static string GrowTooltip => L10n.Get("Drag to make this button span more cells, or fewer");
    /// <summary>The name-your-button dialogue's guidance under its entry.</summary>
    public static string LabelAlertHint => L10n.Get("Leave it empty to show the name of what the button controls.");
    public static string ResizeTooltip(DeckButton b) =>
        L10n.Get("Drag to resize; this button needs at least %lld × %lld cells", b.MinSpan.W, b.MinSpan.H);
    /// <summary>The caption over a button's live preview.</summary>
    public static string LivePreviewCaption => L10n.Get("Live preview");

    /// <summary>
    /// Key is read when the edit runs, so an edit lands in whichever variant the pickers show at
    /// that moment.
    /// </summary>
    private void Edit(Action<List<DeckButton>> change) => _builder.Edit(DeviceId, Key, change);

    private static void Replace(List<DeckButton> list, string id, Func<DeckButton, DeckButton> f)
    {
        var i = list.FindIndex(b => b.Id == id);
        // An id that is not in the list leaves the list untouched, without an error.
        if (i >= 0) list[i] = f(list[i]);
    }

    public void Add(string kind, string? target = null, (int X, int Y)? cell = null) =>
        _builder.AddButton(DeviceId, Key, kind, target, cell);

    public void Remove(string buttonId) => Edit(list => list.RemoveAll(b => b.Id == buttonId));

    /// <summary>Moves a button to a cell; out-of-bounds or overlapping drops are refused.</summary>
    public bool Move(string buttonId, int x, int y)
    {
        var b = Buttons.FirstOrDefault(b => b.Id == buttonId);
        if (b is null) return false;
        var moved = b with { X = x, Y = y };
        // The button is tested against every other button but not against itself, so a one-cell
        // nudge that overlaps its old footprint still fits. Negative cells are refused here; the
        // column bound is left to Fits, which gets the column count. No row bound is passed,
        // because the device scrolls below ScreenRows.
        if (x < 0 || y < 0 || !CommandDeckLayout.Fits(moved, Columns, Buttons.Where(o => o.Id != buttonId)))
            return false;
        Edit(list => Replace(list, buttonId, _ => moved));
        return true;
    }

    /// <summary>Resizes a button to a span; refused below its minimum or in an occupied cell.</summary>
    public bool Resize(string buttonId, int w, int h)
    {
        var b = Buttons.FirstOrDefault(b => b.Id == buttonId);
        // The minimum is checked before the occupancy test. For example, with a 2 × 1 minimum,
        // asking for 1 × 3 is refused even when those cells are free.
        if (b is null || w < b.MinSpan.W || h < b.MinSpan.H) return false;
        var resized = b with { W = w, H = h };
        if (!CommandDeckLayout.Fits(resized, Columns, Buttons.Where(o => o.Id != buttonId))) return false;
        Edit(list => Replace(list, buttonId, _ => resized));
        return true;
    }

    /// <summary>A gesture's pointer offset in cell pitches, rounded; clamping happens at Move/Resize.</summary>
    public static (int X, int Y) CellAfterDrag(int originX, int originY, double dxPixels, double dyPixels,
        double pitchX, double pitchY) =>
        (originX + (int)Math.Round(dxPixels / Math.Max(1, pitchX)),
         originY + (int)Math.Round(dyPixels / Math.Max(1, pitchY)));

    /// <summary>The span a resize drag asks for; the minimum is enforced where it will be applied.</summary>
    public static (int W, int H) SpanAfterDrag(int w, int h, double dxPixels, double dyPixels,
        double pitchX, double pitchY) =>
        (Math.Max(1, w + (int)Math.Round(dxPixels / Math.Max(1, pitchX))),
         Math.Max(1, h + (int)Math.Round(dyPixels / Math.Max(1, pitchY))));

    /// <summary>The grid cell under a pointer position, kept within the grid's columns.</summary>
    public static (int X, int Y) CellAt(double x, double y, double pitchX, double pitchY, int columns) =>
        (Math.Clamp((int)Math.Floor(x / Math.Max(1, pitchX)), 0, Math.Max(0, columns - 1)),
         Math.Max(0, (int)Math.Floor(y / Math.Max(1, pitchY))));

    public void Duplicate(string buttonId)
    {
        var source = Buttons.FirstOrDefault(b => b.Id == buttonId);
        if (source is null) return;
        Edit(list =>
        {
            // The free cell is searched in the list being edited, with the source's span, so the
            // copy never overlaps anything, the source included.
            var cell = CommandDeckLayout.FirstFree(source.W, source.H, Columns, list);
            // The copy keeps label, colour, icon, span and preview and gets a fresh id, in the
            // same uppercase GUID form the palette uses for targets.
            list.Add(source with { Id = Guid.NewGuid().ToString().ToUpperInvariant(), X = cell.X, Y = cell.Y });
        });
    }

    /// <summary>
    /// Null or whitespace is stored as null rather than an empty string, which puts the key back on
    /// its derived label. Anything else is stored trimmed, so "  Cam  " becomes "Cam".
    /// </summary>
    public void SetLabel(string buttonId, string? label) =>
        Edit(list => Replace(list, buttonId, b => b with { Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim() }));

    public static string LabelAlertTitle => L10n.Get("Button Label");

    public void SetColor(string buttonId, string? hex) =>
        Edit(list => Replace(list, buttonId, b => b with { Color = hex }));

    public void SetIcon(string buttonId, string? symbol) =>
        Edit(list => Replace(list, buttonId, b => b with { Icon = symbol }));

    /// <summary>Whether the button has a live model to show: only support-model controls do.</summary>
    public bool CanPreview(string buttonId)
    {
        var b = Buttons.FirstOrDefault(b => b.Id == buttonId);
        return b is not null && CommandDeckKind.SupportsPreview(b.Kind);
    }

    /// <summary>Turns a button's live preview on or off. Ignored for kinds that do not preview.</summary>
    public void SetPreview(string buttonId, bool on)
    {
        // Requests for kinds without a preview, or for unknown ids, are dropped, so Preview is
        // never set on a button that cannot show one.
        if (!CanPreview(buttonId)) return;
        Edit(list => Replace(list, buttonId, b => b with { Preview = on }));
    }

    // ---- undo -----------------------------------------------------------------

    public bool CanUndo => _store.CanUndo(DeviceId);
    public bool CanRedo => _store.CanRedo(DeviceId);
    /// <summary>
    /// Undo and redo are kept per device, not per variant, so one undo can change a variant other
    /// than the one on screen.
    /// </summary>
    public void Undo() => _store.Undo(DeviceId);
    public void Redo() => _store.Redo(DeviceId);

    // ---- layouts ----------------------------------------------------------------

    public CommandDeckPreset? Linked => _store.LinkedPreset(DeviceId);
    public string LayoutName => Linked?.Name ?? L10n.Get("Untitled Layout");
    public bool IsEdited => _store.IsEdited(DeviceId);

    /// <summary>The label of the unsaved-changes marker. Saying "modified" made a first-year
    /// user wonder what they had changed and worry it was wrong rather than merely unsaved.</summary>
    public static string EditedBadge => L10n.Get("Edited");
    public static string EditedTooltip =>
        L10n.Get("This phone's deck differs from the saved layout. Save writes the changes into it.");
    public IReadOnlyList<CommandDeckPreset> Presets => _store.Presets;

    /// <summary>The menu's empty state: a menu with one disabled item is calmer than a hole.</summary>
    public static string NoSavedLayoutsText => L10n.Get("No Saved Layouts");
    public static string OpenTooltip => L10n.Get("Replace this phone's whole deck with a saved layout");
    public static string SaveAsTooltip => L10n.Get("Save this deck as a new layout (⇧⌘S)");
    public static string ApplyTooltip => L10n.Get("Copy this whole deck to other companions");

    /// <summary>Whether there is a linked layout to save a deck back into.</summary>
    public bool CanSave => Linked is not null;

    /// <summary>A fresh name rather than the deck's, built from the companion's assigned name.</summary>
    public string DefaultSaveAsName => L10n.Get("%@ Layout", _manager.Camera(DeviceId)?.AssignedName ?? "");

    public void Open(Guid presetId) => _store.OpenPreset(presetId, DeviceId);

    /// <summary>Writes the edited deck into the linked layout; false means there is none.</summary>
    public bool Save() => _store.SaveLayout(DeviceId);

    /// <summary>
    /// Whether saving the deck as <paramref name="name"/> would rewrite another layout.
    /// Reported before doing it, because a layout's name is the file name each device
    /// remembers it by: reusing one quietly replaces that file, and which device took
    /// the name second is not a choice anyone made.
    /// </summary>
    public bool SaveAsWouldReplace(string name)
    {
        // No layout has that name, so nothing would be replaced.
        if (_store.PresetNamed(name) is not { } existing) return false;
        // Saving under the layout's own name replaces itself, which is the expected case.
        return existing.Id != Linked?.Id;
    }

    public static string ReplaceTitle(string name) => L10n.Get("Replace the layout named \"%@\"?", name);

    public void SaveAs(string name)
    {
        // A blank name does nothing and sends no notification.
        if (string.IsNullOrWhiteSpace(name)) return;
        _store.SaveLayoutAs(DeviceId, name.Trim());
        // The linked layout, its name, CanSave and Presets all change with a save-as, so
        // everything is re-read.
        OnPropertyChanged(string.Empty);
    }

    public void Rename(string name)
    {
        // With no linked layout or a blank name, nothing is renamed, but the page is still told to
        // re-read.
        if (Linked is { } p && !string.IsNullOrWhiteSpace(name)) _store.RenamePreset(p.Id, name.Trim());
        OnPropertyChanged(string.Empty);
    }

    public static string DeleteTitle(string name) => L10n.Get("Delete the layout \"%@\"?", name);

    public static string DeleteMessage =>
        L10n.Get("Phones that use it keep their decks. This cannot be undone.");

    public void DeleteLayout(Guid presetId)
    {
        _store.DeletePreset(presetId);
        OnPropertyChanged(string.Empty);
    }

    // ---- apply to ----------------------------------------------------------------

    /// <summary>The other companions a deck can be copied to, by name.</summary>
    public IReadOnlyList<OtherCompanion> Others =>
        _manager.RegisteredCameras.Where(c => c.DeviceId != DeviceId)
            .OrderBy(c => c.AssignedName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new OtherCompanion(c.DeviceId, c.AssignedName)).ToList();

    public static string AllCompanionsText => L10n.Get("All Companions");
    public static string NoOtherCompanionsText => L10n.Get("No Other Companions");

    public void ApplyTo(IEnumerable<Guid> targets) => _store.ApplyDeck(DeviceId, targets);

    /// <summary>
    /// The targets are resolved at the time of the call, and this device is never among them.
    /// </summary>
    public void ApplyToAll() => ApplyTo(Others.Select(o => o.DeviceId));

    // ---- the palette ----------------------------------------------------------

    private HashSet<string> Collapsed =>
        (_prefs.GetString(CollapsedKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// This reads, changes and writes the whole comma-separated preference, so group ids must not
    /// contain commas. The sorted join keeps the stored text independent of toggle order. For
    /// example, "Cameras,Studio" with Scenes collapsed becomes "Cameras,Scenes,Studio".
    /// </summary>
    public void SetGroupCollapsed(string groupId, bool collapsed)
    {
        var set = Collapsed;
        if (collapsed) set.Add(groupId); else set.Remove(groupId);
        _prefs.SetString(CollapsedKey, string.Join(",", set.Order()));
        // Collapsing touches only the palette, so only Palette is re-read.
        OnPropertyChanged(nameof(Palette));
    }

    public static string ShowButtonsAsTitle => L10n.Get("Show buttons as");
    public static IReadOnlyList<string> ShowButtonsChoices => [L10n.Get("Words"), L10n.Get("Preview")];

    /// <summary>The pop-up's own explanation, in full: what the control does and how to put it
    /// on the deck, so the pop-up stands alone rather than leaning on the palette card.</summary>
    private static string Tip(string name, string detail) => L10n.Get("%@ — %@ — click to add, or drag onto the layout", name, detail);

    /// <summary>
    /// A plain kind has no target, so its title serves as both name and detail.
    /// </summary>
    private static PaletteItem KindItem(string kind)
    {
        var title = L10n.Get(CommandDeckKind.Title(kind));
        return new PaletteItem(kind, null, title, title, Tip(title, title));
    }

    private static PaletteItem TargetItem(string kind, string target, string name)
    {
        var title = L10n.Get(CommandDeckKind.Title(kind));
        return new PaletteItem(kind, target, name, title, Tip(name, title));
    }

    /// <summary>
    /// Every control, grouped. Names are not translated: a camera's is user data.
    /// </summary>
    public IReadOnlyList<PaletteGroup> Palette
    {
        get
        {
            // The preference is parsed once per build rather than once per group.
            var collapsed = Collapsed;
            var none = L10n.Get("None yet");
            // The group id is both the localization key and the collapse key. Renaming an id
            // forgets any collapse state already saved under it.
            PaletteGroup Group(string id, IEnumerable<PaletteItem> items) =>
                new(id, L10n.Get(id), collapsed.Contains(id), items.ToList(), none);
            var groups = new List<PaletteGroup>
            {
                Group("Studio", CommandDeckKind.StudioKinds.Select(KindItem)),
            };
            // A group of its own rather than part of Studio, offered only while the
            // ministry module is unlocked.
            if (_studio.IsModuleUnlocked("ministry"))
                groups.Add(Group("Scripture", CommandDeckKind.ScriptureKinds.Append("bibleSelector").Select(KindItem)));
            var packs = _packItems();
            // Pack groups appear in this fixed order; pack names outside this list are never
            // offered.
            foreach (var pack in new[] { "Sports", "Creators", "Ministry" })
            {
                // Without a catalog, every pack item is offered.
                var items = packs.Where(p => p.pack == pack && (_packs?.IsAvailable(p.action) ?? true))
                        .Select(p => new PaletteItem("packAction", p.action, p.name, p.detail, Tip(p.name, p.detail)))
                        .ToList();
                // An empty pack group is left out entirely, whereas the other groups stay and show
                // "None yet".
                if (items.Count > 0) groups.Add(Group(pack, items));
            }
            groups.Add(Group("Awareness", CommandDeckKind.AwarenessKinds
                // A module kind with its module away has no handler to press: don't offer it.
                .Where(kind => CommandDeckKind.Module(kind) is not { } m || _studio.IsModuleUnlocked(m))
                .Select(KindItem)));
            groups.Add(Group("Cameras", _studio.Cameras().Select(c => TargetItem("camera", c.Id.ToString().ToUpperInvariant(), c.Name))));
            // A zone's target joins two uppercase GUIDs with a colon, screen first and camera
            // second.
            groups.Add(Group("Zones", _zones().Select(z => TargetItem("zone",
                z.screen.ToString().ToUpperInvariant() + ":" + z.camera.ToString().ToUpperInvariant(), z.name))));
            groups.Add(Group("Scenes", _studio.Scenes().Select(c => TargetItem("scene", c.Id.ToString().ToUpperInvariant(), c.Name))));
            groups.Add(Group("Overlays", _studio.Overlays().Select(c => TargetItem("overlay", c.Id.ToString().ToUpperInvariant(), c.Name))));
            return groups;
        }
    }

    /// <summary>Adds a palette pick to the end of the deck; drops carry a dropped cell.</summary>
    public void AddFromPalette(PaletteItem item, (int X, int Y)? cell = null) => Add(item.Kind, item.Target, cell);
}
