/*
 * Builds, reads and edits per-device command deck layouts for each variant key, using the studio
 * for sources and module state, the store for saved decks and an optional pack action catalog.
 * Reads go through Variant, which prefers a saved customized variant and otherwise reflows a
 * customized phone-portrait deck or the generated defaults. Resolved then filters each variant by
 * module unlocks and pack availability, and Json fills in labels, icons and colors for the client.
 * Edits go through Edit, which copies the current effective variant, applies the change and saves
 * the result as customized. The remaining members read and change shared studio state and collect
 * pack states and preview sources from the resolved deck.
 */
namespace PelvaLia.Core.Companion.Master;

public sealed class CommandDeckBuilder
{
    /// <summary>
    /// The index of each letter is its position in the list from studio.GroupMix(), so
    /// NudgeGroupMix and StateFields act only when that list has exactly four entries.
    /// </summary>
    public static readonly string[] GroupLetters = ["A", "B", "C", "D"];

    private readonly ICommandDeckStudio studio;
    private readonly CommandDeckStore store;
    /// <summary>
    /// When this is null, Available drops every packAction button, DerivedLabel returns null for
    /// them and PackActionStatesJson returns null.
    /// </summary>
    private readonly IPackActionCatalog? packs;

    public CommandDeckBuilder(ICommandDeckStudio studio, CommandDeckStore store, IPackActionCatalog? packs = null)
    {
        this.studio = studio;
        this.store = store;
        this.packs = packs;
    }

    // MARK: Defaults

    public List<DeckButton> DefaultButtons(int columns)
    {
        // The list order sets placement priority, because cells are assigned greedily below: the
        // fixed controls come first, and programPreview spans the full column width, two rows
        // high.
        var seed = new List<DeckButton>();
        seed.Add(MakeB("programPreview", w: columns, h: 2));
        seed.Add(MakeB("autoswitcherStatus", w: Math.Min(4, columns), h: 1));
        seed.Add(MakeB("autoswitchPause", w: 1, h: 1));
        seed.Add(MakeB("autoswitchNext", w: 1, h: 1));
        seed.Add(MakeB("record", w: 1, h: 1));
        seed.Add(MakeB("broadcast", w: 1, h: 1));
        seed.Add(MakeB("cutToMe", w: Math.Min(2, columns), h: 1));
        // rest is the same list as seed, so the buttons added below follow the fixed controls.
        var rest = seed;
        if (studio.IsModuleUnlocked("ministry"))
        {
            foreach (var kind in CommandDeckKind.ScriptureKinds) rest.Add(MakeB(kind));
        }
        // At most 8 cameras, 8 scenes and 12 overlays are added, in the order the studio returns
        // them. MakeB stores each target as an uppercased GUID string.
        foreach (var camera in studio.Cameras().Take(8)) rest.Add(MakeB("camera", camera.Id));
        foreach (var scene in studio.Scenes().Take(8)) rest.Add(MakeB("scene", scene.Id));
        foreach (var overlay in studio.Overlays().Take(12)) rest.Add(MakeB("overlay", overlay.Id));
        var placed = new List<DeckButton>();
        foreach (DeckButton button in rest)
        {
            // FirstFree sees only the buttons already placed, so each button takes the first free
            // cell after the earlier ones. The 0,0 position set by MakeB is always replaced.
            var cell = CommandDeckLayout.FirstFree(button.W, button.H, columns, placed);
            placed.Add(button with { X = cell.X, Y = cell.Y });
        }
        return placed;
    }

    // MARK: Reads

    public DeckVariant Variant(CommandDeckVariantKey key, Guid deviceId)
    {
        // There are three fallbacks. Example: a landscape key whose saved entry is missing or not
        // customized, with a customized portrait deck saved, returns the portrait buttons reflowed
        // from portrait columns to landscape columns, with Customized false.
        CommandDeckModel? model = store.Deck(deviceId);
        if (model != null
            && model.Variants.TryGetValue(CommandDeckVariantKeys.Wire(key), out DeckVariant? exact)
            && exact.Customized)
        {
            // The column count comes from the key, not from the saved variant.
            return new DeckVariant(CommandDeckVariantKeys.Columns(key), exact.Buttons, Customized: true);
        }
        // A saved portrait entry is used as the baseline only when it is customized; otherwise the
        // defaults are built at portrait width.
        DeckVariant? root = model != null && model.Variants.TryGetValue(CommandDeckVariantKeys.Wire(CommandDeckVariantKey.PhonePortrait), out DeckVariant? r)
                            && r.Customized ? r : null;
        IReadOnlyList<DeckButton> baseline = root?.Buttons ?? DefaultButtons(CommandDeckVariantKeys.Columns(CommandDeckVariantKey.PhonePortrait));
        return key == CommandDeckVariantKey.PhonePortrait
            ? new DeckVariant(CommandDeckVariantKeys.Columns(key), baseline, Customized: false)
            : new DeckVariant(
                CommandDeckVariantKeys.Columns(key),
                CommandDeckLayout.Reflow(baseline, CommandDeckVariantKeys.Columns(CommandDeckVariantKey.PhonePortrait), CommandDeckVariantKeys.Columns(key)),
                Customized: false);
    }

    /// <summary>
    /// A packAction button is kept only when it has a string target, the catalog exists, has a
    /// definition for it and reports it available. Any other kind is kept when it belongs to no
    /// module or its module is unlocked.
    /// </summary>
    public List<DeckButton> Available(IEnumerable<DeckButton> buttons) =>
        buttons.Where(b => b.Kind == "packAction"
            ? b.Target is string target && packs?.Definition(target) is not null && packs.IsAvailable(target)
            : CommandDeckKind.Module(b.Kind) is not string module || studio.IsModuleUnlocked(module)).ToList();

    public CommandDeckModel Resolved(Guid deviceId)
    {
        var resolved = new Dictionary<string, DeckVariant>();
        foreach (CommandDeckVariantKey key in CommandDeckVariantKeys.All)
        {
            DeckVariant variant = Variant(key, deviceId);
            // This also drops pack actions the catalog gives no label, so every pack button that
            // remains has a derived label.
            var available = Available(variant.Buttons).Where(b =>
                b.Kind != "packAction" || packs?.Label(b.Target) is not null).ToList();
            // Every key in CommandDeckVariantKeys.All gets an entry, keyed by its wire string,
            // even when filtering leaves it empty.
            resolved[CommandDeckVariantKeys.Wire(key)] = variant with { Buttons = available };
        }
        return new CommandDeckModel { Variants = resolved };
    }

    public string? DerivedLabel(DeckButton button)
    {
        // An unknown kind uses its own kind string as its label.
        if (!CommandDeckKind.IsKnown(button.Kind)) return button.Kind;
        if (!CommandDeckKind.NeedsTarget(button.Kind)) return CommandDeckKind.Title(button.Kind);
        if (button.Kind == "packAction") return packs?.Label(button.Target);
        if (button.Kind == "zone")
        {
            // A zone target must be two GUIDs joined by a colon; anything else returns null.
            if (ZoneTarget(button.Target) is not (Guid scene, Guid preset)) return null;
            return studio.ZoneLabel(scene, preset);
        }
        // For the remaining targeted kinds, a target that does not parse as a GUID gives no label.
        if (!Guid.TryParse(button.Target, out Guid id)) return null;
        // A GUID with no matching source gives null through FirstOrDefault. Other targeted kinds
        // fall back to the kind title.
        return button.Kind switch
        {
            "camera" => studio.Cameras().Where(c => c.Id == id).Select(c => c.Name).FirstOrDefault(),
            "scene" => studio.Scenes().Where(c => c.Id == id).Select(c => c.Name).FirstOrDefault(),
            "overlay" => studio.Overlays().Where(c => c.Id == id).Select(c => c.Name).FirstOrDefault(),
            _ => CommandDeckKind.Title(button.Kind)
        };
    }

    public string Json(Guid deviceId)
    {
        CommandDeckModel resolved = Resolved(deviceId);
        var stamped = new Dictionary<string, DeckVariant>();
        foreach ((string key, DeckVariant variant) in resolved.Variants)
        {
            var buttons = new List<DeckButton>();
            foreach (DeckButton button in variant.Buttons)
            {
                DeckButton b = button;
                // Only zone and packAction buttons get a derived label, and only when their label
                // is empty. An explicit label is kept.
                if (button.Kind == "zone" && string.IsNullOrEmpty(b.Label)) b = b with { Label = DerivedLabel(button) };
                // Resolved has already removed packAction buttons without a string target, so the
                // target is non-null here.
                if (button.Kind == "packAction" && packs?.Definition(button.Target!) is PackActionInfo definition)
                {
                    if (string.IsNullOrEmpty(b.Label)) b = b with { Label = DerivedLabel(button) };
                    // An icon or color set on the button takes precedence over the catalog
                    // definition's symbol and color.
                    b = b with { Icon = b.Icon ?? definition.Symbol, Color = b.Color ?? definition.ColorHex };
                }
                buttons.Add(b);
            }
            stamped[key] = variant with { Buttons = buttons };
        }
        return (resolved with { Variants = stamped }).ToJson();
    }

    // MARK: Layouts

    public void Edit(Guid deviceId, CommandDeckVariantKey key, Action<List<DeckButton>> change)
    {
        // Starting from the effective variant means the first edit saves the reflowed or default
        // layout the user was seeing, not an empty one.
        var buttons = Variant(key, deviceId).Buttons.ToList();
        change(buttons);
        CommandDeckModel model = store.Deck(deviceId) ?? new CommandDeckModel();
        // The other saved variants are copied unchanged. Only this key's entry is replaced, and it
        // is marked as customized.
        var variants = new Dictionary<string, DeckVariant>(model.Variants)
        {
            [CommandDeckVariantKeys.Wire(key)] = new DeckVariant(CommandDeckVariantKeys.Columns(key), buttons, Customized: true)
        };
        store.SetDeck(deviceId, model with { Variants = variants }, true);
    }

    /// <summary>
    /// Example: with 3 columns, programPreview starts at 3 by 2. Kinds not listed use
    /// CommandDeckKind.MinSpan.
    /// </summary>
    public static (int W, int H) StartSpan(string kind, int columns) => kind switch
    {
        "programPreview" => (Math.Min(4, columns), 2),
        "autoswitcherStatus" => (Math.Min(4, columns), 1),
        _ => CommandDeckKind.MinSpan(kind)
    };

    public void AddButton(Guid deviceId, CommandDeckVariantKey key, string kind, string? target, (int Col, int Row)? cell = null)
    {
        Edit(deviceId, key, buttons =>
        {
            (int w, int h) = StartSpan(kind, CommandDeckVariantKeys.Columns(key));
            DeckButton button = DeckButton.Create(kind, target, null, 0, 0, w, h);
            // A requested cell is clamped so the button stays within the grid: for example, with 4
            // columns, width 2 and col 5, X becomes 2. Negative rows become 0.
            if (cell is (int col, int row))
            {
                button = button with
                {
                    X = Math.Min(Math.Max(0, col), CommandDeckVariantKeys.Columns(key) - button.W),
                    Y = Math.Max(0, row)
                };
            }
            // With no requested cell, or when Fits rejects the clamped position, the button goes
            // to the first free cell instead.
            if (cell is null || !CommandDeckLayout.Fits(button, CommandDeckVariantKeys.Columns(key), buttons))
            {
                (int c, int r) = CommandDeckLayout.FirstFree(button.W, button.H, CommandDeckVariantKeys.Columns(key), buttons);
                button = button with { X = c, Y = r };
            }
            buttons.Add(button);
        });
    }

    public void ResetVariant(Guid deviceId, CommandDeckVariantKey key)
    {
        CommandDeckModel? model = store.Deck(deviceId);
        // With no saved deck there is nothing to reset.
        if (model == null) return;
        var variants = new Dictionary<string, DeckVariant>(model.Variants);
        // Once the entry is removed, Variant for this key falls back to the reflowed portrait
        // baseline or the defaults.
        variants.Remove(CommandDeckVariantKeys.Wire(key));
        store.SetDeck(deviceId, model with { Variants = variants }, true);
    }

    /// <summary>
    /// This is true only when a saved entry exists for the key and is flagged as customized. A deck
    /// that merely looks customized through reflow counts as false.
    /// </summary>
    public bool IsVariantCustomized(Guid deviceId, CommandDeckVariantKey key) =>
        store.Deck(deviceId)?.Variants.TryGetValue(CommandDeckVariantKeys.Wire(key), out DeckVariant? variant) == true
        && variant.Customized;

    // MARK: Shared state levers

    public void SetAwareness(string kind, bool? enabled)
    {
        // A null awareness value means the studio does not support that kind, so nothing changes.
        // A null enabled value toggles the current setting.
        if (studio.Awareness(kind) is not bool current) return;
        studio.SetAwareness(kind, enabled ?? !current);
    }

    public void NudgeGroupMix(string group, int delta)
    {
        int index = Array.IndexOf(GroupLetters, group);
        // The call does nothing for an unknown letter, a missing mix, or a mix whose length
        // differs from GroupLetters.
        if (index < 0 || studio.GroupMix() is not IReadOnlyList<int> current || current.Count != GroupLetters.Length) return;
        // The value is clamped to 0–100: 95 plus 10 gives 100.
        studio.SetGroupMix(group, Math.Min(100, Math.Max(0, current[index] + delta)));
    }

    public Dictionary<string, string> StateFields(Guid? holder)
    {
        var fields = new Dictionary<string, string>();
        foreach (string kind in new[] { "zone", "gap", "music" })
        {
            // Keys look like "zoneAwareness", and are added only for kinds the studio reports a
            // value for.
            if (studio.Awareness(kind) is bool on) fields[kind + "Awareness"] = on ? "true" : "false";
        }
        if (studio.GroupMix() is IReadOnlyList<int> mix && mix.Count == GroupLetters.Length)
        {
            for (int i = 0; i < GroupLetters.Length; i++)
                fields["groupMix" + GroupLetters[i]] = mix[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The "packActionStates" field appears only when a holder is given and at least one pack
        // action reports a state.
        if (holder is Guid id && PackActionStatesJson(id) is string states) fields["packActionStates"] = states;
        return fields;
    }

    public string? PackActionStatesJson(Guid holder)
    {
        if (packs == null) return null;
        // Ordinal sorting keeps the JSON key order stable, and an action used in several variants
        // collapses into one key.
        var states = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (DeckVariant variant in Resolved(holder).Variants.Values)
        {
            foreach (DeckButton button in variant.Buttons.Where(b => b.Kind == "packAction"))
            {
                if (button.Target is string action && packs.State(action) is bool on) states[action] = on ? "true" : "false";
            }
        }
        // Null, not "{}", when no pack action reports a state.
        return states.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(states);
    }

    public (HashSet<Guid> Cameras, HashSet<Guid> Scenes) PreviewTargets(Guid? holder)
    {
        var cameras = new HashSet<Guid>();
        var scenes = new HashSet<Guid>();
        // Without a holder, both sets come back empty.
        if (holder is not Guid id) return (cameras, scenes);
        foreach (DeckVariant variant in Resolved(id).Variants.Values)
        {
            foreach (DeckButton button in variant.Buttons.Where(b => b.ShowsPreview))
            {
                switch (button.Kind)
                {
                    case "camera" when PreviewSourceId(button) is Guid source: cameras.Add(source); break;
                    // A zone contributes its scene GUID, taken from PreviewSourceId, to the camera
                    // set.
                    case "zone" when PreviewSourceId(button) is Guid source: cameras.Add(source); break;
                    case "scene" when Guid.TryParse(button.Target, out Guid scene): scenes.Add(scene); break;
                }
            }
        }
        return (cameras, scenes);
    }

    public Guid? PreviewSourceId(DeckButton b) => b.Kind switch
    {
        "camera" => Guid.TryParse(b.Target, out Guid id) ? id : null,
        "zone" => ZoneTarget(b.Target) is (Guid scene, _) ? scene : null,
        "programPreview" => studio.LiveSourceId,
        _ => null
    };

    public static (Guid SceneId, Guid PresetId)? ZoneTarget(string? target)
    {
        string[]? parts = target?.Split(':');
        // The target must split into exactly two parts, and both parts must parse as GUIDs.
        if (parts is not [string a, string b] || !Guid.TryParse(a, out Guid scene) || !Guid.TryParse(b, out Guid preset)) return null;
        return (scene, preset);
    }

    /// <summary>
    /// The third Create argument is "default." plus the kind, plus "." and the uppercased target
    /// GUID when one is given, for example "default.camera.&lt;GUID&gt;".
    /// </summary>
    internal static DeckButton MakeB(string kind, Guid? target = null, int w = 1, int h = 1)
        => DeckButton.Create(kind, target?.ToString().ToUpperInvariant(), $"default.{kind}{(target is Guid id ? "." + id.ToString().ToUpperInvariant() : "")}", 0, 0, w, h);
}
