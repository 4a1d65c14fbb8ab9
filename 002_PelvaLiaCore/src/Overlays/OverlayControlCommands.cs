/*
 * Runs the control commands over the studio's overlays: listing them, finding one from a loose
 * text reference, toggling or setting visibility, editing text and keyboard shortcuts, hiding all,
 * and reading or updating a ticker. Every public command returns a ControlResult, either named
 * fields or a failure code with a message. Most commands that target one overlay find it through
 * Resolve. Commands that edit an overlay's own fields call TriggerAutosave afterwards. Many
 * commands also record a note on the ControlCall.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Control;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Control commands for the studio's overlays.
/// </summary>
public sealed class OverlayControlCommands
{
    /// <summary>
    /// All commands read and change overlays and scenes through this studio's collections.
    /// </summary>
    private readonly Studio _studio;

    public OverlayControlCommands(Studio studio)
    {
        _studio = studio;
    }

    /// <summary>
    /// Lowercases only the first character of the enum name, so LowerThird gives "lowerThird" and
    /// LiveCaptions gives "liveCaptions".
    /// </summary>
    public static string TypeRaw(OverlayType t)
    {
        string text = t.ToString();
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// Tries four matches in order, and at each step the first overlay in collection order wins: a
    /// parsed Guid against Id, the camel-case type name, the exact name ignoring case, then a name
    /// substring. For example "lowerthird" picks the first LowerThird overlay before any overlay
    /// with that name. Null or whitespace gives null.
    /// </summary>
    public Overlay? Resolve(string needle)
    {
        if (string.IsNullOrWhiteSpace(needle))
            return null;
        var overlays = _studio.Overlays;
        // Text that parses as a Guid but matches no Id falls through to the type and name matches.
        if (Guid.TryParse(needle, out Guid id) && overlays.FirstOrDefault(o => o.Id == id) is { } byId)
            return byId;
        if (overlays.FirstOrDefault(o => string.Equals(TypeRaw(o.Type), needle, StringComparison.OrdinalIgnoreCase)) is { } byType)
            return byType;
        // The substring fallback lets "scrip" find an overlay named "Scripture Main" when no name
        // matches exactly.
        return overlays.FirstOrDefault(o => string.Equals(o.Name, needle, StringComparison.OrdinalIgnoreCase))
            ?? overlays.FirstOrDefault(o => o.Name.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    private static ControlResult Unknown() =>
        ControlResult.Fail("unknown_overlay", "No overlay matches that.");

    /// <summary>
    /// Visibility comes from the studio's IsOverlayVisible rather than the overlay's own flag; a
    /// missing shortcut is sent as an empty string.
    /// </summary>
    public ControlResult Overlays()
    {
        var list = new JsonArray();
        foreach (var o in _studio.Overlays)
        {
            list.Add(new JsonObject
            {
                ["id"] = o.Id.ToString().ToUpperInvariant(),
                ["name"] = o.Name,
                ["type"] = TypeRaw(o.Type),
                ["isVisible"] = _studio.IsOverlayVisible(o),
                ["shortcut"] = o.KeyboardShortcut ?? "",
            });
        }
        return ControlResult.Ok(("overlays", list));
    }

    public ControlResult Toggle(ControlCall call, string overlay)
    {
        var o = Resolve(overlay);
        if (o is null) return Unknown();

        // The studio first tries to toggle the overlay within the active scene; a null IsVisible
        // means it did not, so the overlay's own flag is flipped and saved, with no confirmation
        // pending.
        OverlayToggleResult result = _studio.ToggleOverlayInActiveScene(o);
        if (result.IsVisible is null)
        {
            o.IsVisible = !o.IsVisible;
            _studio.TriggerAutosave();
            result = new OverlayToggleResult(o.IsVisible, false);
        }
        call.Note("Toggled overlay " + o.Name);
        return ControlResult.Ok(
            ("overlay", o.Name),
            ("isVisible", result.IsVisible),
            ("awaitingOperatorConfirmation", result.AwaitingConfirmation));
    }

    /// <summary>
    /// Normalize returning null means the input is not an accepted single key; a false return from
    /// the studio means neither an overlay nor a scene is bound to that key.
    /// </summary>
    public ControlResult ByShortcut(ControlCall call, string shortcut)
    {
        string? normalized = OverlayShortcuts.Normalize(shortcut);
        if (normalized is null)
            return ControlResult.Fail("bad_params", "Give a single key.");
        if (!_studio.ToggleOverlayByShortcut(normalized))
            return ControlResult.Fail("no_overlay", "No overlay or scene uses that key.");
        return ControlResult.Ok(("shortcut", normalized));
    }

    /// <summary>
    /// A null argument leaves that text unchanged. An empty secondary clears it to null, while an
    /// empty primary is stored as empty. Autosave runs even when both are null.
    /// </summary>
    public ControlResult Text(ControlCall call, string overlay, string? primary, string? secondary)
    {
        var o = Resolve(overlay);
        if (o is null) return Unknown();
        if (primary is not null) o.PrimaryText = primary;
        if (secondary is not null) o.SecondaryText = secondary.Length == 0 ? null : secondary;
        _studio.TriggerAutosave();
        call.Note("Set text of overlay " + o.Name);
        return ControlResult.Ok(
            ("overlay", o.Name),
            ("primary", o.PrimaryText ?? ""),
            ("secondary", o.SecondaryText ?? ""));
    }

    /// <summary>
    /// Null or empty clears the shortcut. Otherwise the key must normalize, must not belong to
    /// another scene or overlay, and must not be reserved by the profile loader. Passing o to
    /// OwnerName leaves this overlay out of that check, so assigning its current key again is
    /// accepted.
    /// </summary>
    public ControlResult Shortcut(ControlCall call, string overlay, string shortcut)
    {
        var o = Resolve(overlay);
        if (o is null) return Unknown();
        if (string.IsNullOrEmpty(shortcut))
        {
            o.KeyboardShortcut = null;
        }
        else
        {
            string? normalized = OverlayShortcuts.Normalize(shortcut);
            if (normalized is null)
                return ControlResult.Fail("bad_params", "Give a single key.");
            string? owner = OverlayShortcuts.OwnerName(normalized, _studio.Scenes, _studio.Overlays, o);
            if (owner is not null)
                return ControlResult.Fail("shortcut_taken", normalized + " is already used by " + owner + ".");
            if (Profiles.ProfileLoader.ReservedShortcuts.Contains(normalized))
                return ControlResult.Fail("shortcut_taken", normalized + " is reserved; loading a profile clears it.");
            o.KeyboardShortcut = normalized;
        }
        _studio.TriggerAutosave();
        return ControlResult.Ok(("overlay", o.Name), ("shortcut", o.KeyboardShortcut ?? ""));
    }

    /// <summary>
    /// Sends an empty string when NextFree finds no free key.
    /// </summary>
    public ControlResult NextShortcut() =>
        ControlResult.Ok(("shortcut", OverlayShortcuts.NextFree(_studio.Scenes, _studio.Overlays) ?? ""));

    /// <summary>
    /// Both name lists from the studio are copied into JSON string arrays; the note is recorded
    /// whether or not anything was hidden.
    /// </summary>
    public ControlResult HideAll(ControlCall call)
    {
        HideAllResult result = _studio.HideAllOverlays();
        call.Note("Hid all overlays");
        return ControlResult.Ok(
            ("hidden", new JsonArray(result.Hidden.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray())),
            ("awaitingOperatorConfirmation",
                new JsonArray(result.AwaitingConfirmation.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray())));
    }

    /// <summary>
    /// Only these three exact, case-sensitive kinds are accepted, and "captions" maps to
    /// LiveCaptions; the first overlay of that type is changed.
    /// </summary>
    public ControlResult Visibility(ControlCall call, string kind, bool visible)
    {
        OverlayType? type = kind switch
        {
            "scripture" => OverlayType.Scripture,
            "lowerThird" => OverlayType.LowerThird,
            "captions" => OverlayType.LiveCaptions,
            _ => null,
        };
        if (type is null)
            return ControlResult.Fail("bad_params", "kind must be scripture, lowerThird or captions.");
        Overlay? o = _studio.Overlays.FirstOrDefault(o => o.Type == type);
        if (o is null) return Unknown();
        _studio.SetOverlayVisible(o, visible);
        call.Note((visible ? "Showed" : "Hid") + " overlay " + o.Name);
        return ControlResult.Ok(("overlay", o.Name), ("visible", visible));
    }

    /// <summary>
    /// Matches on name only, exact first and then substring, with none of Resolve's Id or type
    /// matching.
    /// </summary>
    public ControlResult Named(ControlCall call, string name, bool visible)
    {
        Overlay? o = _studio.Overlays.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? _studio.Overlays.FirstOrDefault(x => x.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (o is null) return Unknown();
        _studio.SetOverlayVisible(o, visible);
        call.Note((visible ? "Showed" : "Hid") + " overlay " + o.Name);
        return ControlResult.Ok(("overlay", o.Name), ("visible", visible));
    }

    /// <summary>
    /// Input that does not normalize is looked up as given; passing null as the excluded overlay
    /// makes every owner count.
    /// </summary>
    public ControlResult ShortcutOwner(string shortcut)
    {
        string normalized = OverlayShortcuts.Normalize(shortcut) ?? shortcut;
        string? owner = OverlayShortcuts.OwnerName(normalized, _studio.Scenes, _studio.Overlays, null);
        return ControlResult.Ok(
            ("shortcut", normalized),
            ("inUse", owner is not null),
            ("owner", owner ?? ""));
    }

    /// <summary>
    /// Only Ticker overlays with settings qualify. With no name the first one is taken; otherwise
    /// the name must match exactly, ignoring case, with no substring match.
    /// </summary>
    private Overlay? FirstTicker(string? name = null) =>
        _studio.Overlays
            .Where(o => o.Type == OverlayType.Ticker && o.TickerSettings is not null)
            .FirstOrDefault(o => string.IsNullOrEmpty(name)
                || string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Always reports the first ticker found.
    /// </summary>
    public ControlResult TickerStatus()
    {
        if (FirstTicker() is not { } o || o.TickerSettings is not { } t)
            return Unknown();
        var items = new JsonArray();
        foreach (var item in t.Items)
            items.Add(new JsonObject { ["text"] = item.Text, ["enabled"] = item.IsEnabled });
        return ControlResult.Ok(
            ("name", o.Name),
            ("visible", o.IsVisible),
            ("items", items),
            ("speed", t.SpeedPointsPerSecond),
            ("position", t.Position),
            ("layout", t.Layout));
    }

    public ControlResult Ticker(ControlCall call, string? name, IReadOnlyList<string>? items, string? addItem,
        double? speed, string? position, string? layout, bool? visible)
    {
        // The on-air grant is checked before the lookup, so a session without it gets
        // not_permitted even when no ticker exists.
        if (!call.AllowsOnAir)
            return ControlResult.Fail("not_permitted", "The ticker is on air; this session has no on-air grant.");
        if (FirstTicker(name) is not { } o || o.TickerSettings is not { } t)
            return Unknown();
        // Position and layout are validated before any change is made, so a rejected call leaves
        // the ticker as it was.
        if (position is not null && position is not ("bottom" or "top"))
            return ControlResult.Fail("bad_params", "position must be bottom or top.");
        if (layout is not null && layout is not ("overlay" or "squeezeFit" or "squeezeStretch"))
            return ControlResult.Fail("bad_params", "layout must be overlay, squeezeFit or squeezeStretch.");

        // items replaces the whole list, and addItem is then appended, so passing both yields the
        // new list plus one line. Whitespace-only addItem is ignored, but entries in items are not
        // filtered.
        if (items is not null)
            t.Items = items.Select(s => new TickerLine { Text = s }).ToList();
        if (!string.IsNullOrWhiteSpace(addItem))
            t.Items.Add(new TickerLine { Text = addItem });
        // Speed is clamped to 20 through 600 points per second, so 1000 becomes 600 and 5 becomes
        // 20.
        if (speed is { } pointsPerSecond)
            t.SpeedPointsPerSecond = Math.Clamp(pointsPerSecond, 20, 600);
        if (position is not null) t.Position = position;
        if (layout is not null) t.Layout = layout;
        // Sets the overlay's own flag directly instead of going through SetOverlayVisible.
        if (visible is { } shown) o.IsVisible = shown;
        _studio.TriggerAutosave();
        call.Note("Updated ticker " + o.Name);
        return ControlResult.Ok(
            ("visible", o.IsVisible),
            ("items", new JsonArray(t.Items.Select(i => (JsonNode?)JsonValue.Create(i.Text)).ToArray())));
    }
}
