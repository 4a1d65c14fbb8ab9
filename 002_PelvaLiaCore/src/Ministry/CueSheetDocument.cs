using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace PelvaLia.Core.Ministry;

/// <summary>
/// The cue sheet as data rather than a string — so the preview window, the plain-text
/// copy and the PDF all read the same structure and stay consistent.
/// </summary>
public static class CueSheetDocument
{
    public sealed record Entry(string Name, string Shortcut, string Kind, string Detail);

    public sealed record Section(string Title, IReadOnlyList<Entry> Entries, bool ExpectsShortcuts = true);

    /// <summary>Empty sections are dropped at construction, so every consumer inherits
    /// the same "don't print a heading with nothing under it" rule.</summary>
    public static IReadOnlyList<Section> Sections(
        IReadOnlyList<Entry> scenes, IReadOnlyList<Entry> overlays, IReadOnlyList<Entry> movements)
        => new[]
        {
            new Section("Scenes", scenes),
            new Section("Overlays", overlays),
            new Section("Camera moves", movements, ExpectsShortcuts: false),
        }.Where(s => s.Entries.Count > 0).ToList();

    /// <summary>Scenes and overlays with no key bound — expected, but worth one line.</summary>
    public static IReadOnlyList<Entry> Unbound(IEnumerable<Section> sections) =>
        sections
            .Where(s => s.ExpectsShortcuts)
            .SelectMany(s => s.Entries)
            .Where(e => e.Shortcut.Trim().Length == 0)
            .ToList();

    public sealed record Clash(string Shortcut, IReadOnlyList<string> Names);

    /// <summary>Shortcuts bound to more than one cue.</summary>
    public static IReadOnlyList<Clash> Conflicts(IEnumerable<Section> sections)
    {
        // Section membership is discarded on purpose. On the printed sheet a key firing
        // three cues reads the same whether all three share a heading or only two do.
        var byKey = new Dictionary<string, List<string>>();
        foreach (var e in sections.SelectMany(s => s.Entries))
        {
            // Keys are trimmed but compared case-sensitively, so " F1" and "F1" clash while "f1"
            // and "F1" do not.
            var key = e.Shortcut.Trim();
            if (key.Length == 0) continue;
            if (!byKey.TryGetValue(key, out var bucket)) byKey[key] = bucket = [];
            // The same name under one key twice is kept twice, so it reports as a clash.
            bucket.Add(e.Name);
        }
        // Ordinal ordering of both keys and names keeps the warning block identical across runs
        // and cultures.
        return byKey
            .Where(kv => kv.Value.Count > 1)
            .Select(kv => new Clash(kv.Key, kv.Value.OrderBy(n => n, StringComparer.Ordinal).ToList()))
            .OrderBy(c => c.Shortcut, StringComparer.Ordinal)
            .ToList();
    }

    private static string Pad(string s, int width) =>
        s.Length < width ? s + new string(' ', width - s.Length) : s;

    public static string PlainText(string title, IReadOnlyList<Section> sections)
    {
        // An empty title still gets a one-character underline.
        var lines = new List<string> { title, new string('=', Math.Max(title.Length, 1)), "" };

        var conflicts = Conflicts(sections);
        if (conflicts.Count > 0)
        {
            lines.Add("WARNING — the same key fires more than one cue:");
            lines.AddRange(conflicts.Select(c => "  " + c.Shortcut + "  " + string.Join(", ", c.Names)));
            lines.Add("");
        }

        foreach (var s in sections)
        {
            lines.Add(s.Title);
            lines.Add(new string('-', Math.Max(s.Title.Length, 1)));
            // The key column is at least 3 wide, so the "—" for an unbound cue and short keys
            // still line up. Example: shortcuts "F1" and "Ctrl+9" give a width of 6.
            var keyWidth = s.Entries.Select(e => Math.Max(e.Shortcut.Length, 3)).DefaultIfEmpty(3).Max();
            var nameWidth = s.Entries.Select(e => e.Name.Length).DefaultIfEmpty(0).Max();
            foreach (var e in s.Entries)
            {
                // Only an exactly empty shortcut gets the dash. A whitespace-only shortcut prints
                // as it is, although Unbound and Conflicts trim it and treat it as unbound.
                var key = e.Shortcut.Length == 0 ? "—" : e.Shortcut;
                var what = e.Detail.Length == 0 ? e.Kind : e.Kind + " — " + e.Detail;
                // Pad leaves longer text untouched, so an over-wide value shifts its own row
                // instead of being cut.
                lines.Add($"  {Pad(key, Math.Max(keyWidth, key.Length))}  {Pad(e.Name, Math.Max(nameWidth, e.Name.Length))}  {what}");
            }
            lines.Add("");
        }

        var unbound = Unbound(sections);
        if (unbound.Count > 0)
        {
            lines.Add($"No key bound ({unbound.Count}): " +
                      string.Join(", ", unbound.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal)));
            lines.Add("");
        }

        // Lines are joined with "\n" whatever the platform.
        return string.Join("\n", lines);
    }
}

/// <summary>Builds a <see cref="CueSheetDocument"/> from a profile's collections and
/// renders it.</summary>
public static class CueSheetBuilder
{
    /// <summary>A scene's entry.</summary>
    static CueSheetDocument.Entry SceneEntry(Models.StudioScene scene, IReadOnlyList<Models.Overlay> overlays)
        => new(scene.Name, scene.KeyboardShortcut ?? "",
               scene.IsAutoScene ? PelvaLia.Core.Localization.L10n.Get("AutoScene") : PelvaLia.Core.Localization.L10n.Get("Scene"),
               SceneDetail(scene, overlays));

    static string SceneDetail(Models.StudioScene scene, IReadOnlyList<Models.Overlay> overlays)
    {
        if (scene.IsAutoScene)
        {
            var n = scene.AutoSceneSourceIds.Count;
            // Only a count of exactly 1 uses the singular; 0 uses the plural text.
            return n == 1 ? PelvaLia.Core.Localization.L10n.Get("switches between 1 camera") : PelvaLia.Core.Localization.L10n.Get("switches between %lld cameras", n);
        }
        var parts = new List<string>();
        // Hidden sources and cameras without a name are left out of the detail.
        var cameras = scene.Sources.Where(s => s.IsVisible).Select(s => s.CameraName)
                           .Where(n => !string.IsNullOrEmpty(n)).ToList();
        if (cameras.Count > 0) parts.Add(string.Join(", ", cameras));
        // Overlay ids that no longer resolve (deleted) are a real state — say less about
        // them rather than printing a GUID on a sheet someone hands to a volunteer.
        var named = scene.Overlays
            .Select(so => overlays.FirstOrDefault(o => o.Id == so.OverlayId)?.Name)
            .Where(n => n != null).ToList();
        if (named.Count > 0) parts.Add(PelvaLia.Core.Localization.L10n.Get("with %@", string.Join(", ", named)));
        var slots = GuestSlotCount(scene);
        if (slots is { } k) parts.Add(PelvaLia.Core.Localization.L10n.Get("guest panel, %lld on stage", k));
        return string.Join(" ", parts);
    }

    // The guest stage is carried as a JsonElement; only an enabled stage with slots counts.
    static int? GuestSlotCount(Models.StudioScene scene)
    {
        // A default JsonElement has ValueKind Undefined, which this pattern rejects along with
        // null and non-object values.
        if (scene.GuestStage is not { ValueKind: JsonValueKind.Object } stage) return null;
        // Only a JSON literal true enables the stage. A string "true" or the number 1 does not.
        if (!stage.TryGetProperty("isEnabled", out var on) || on.ValueKind != JsonValueKind.True) return null;
        if (!stage.TryGetProperty("slotIds", out var slots) || slots.ValueKind != JsonValueKind.Array) return null;
        var n = slots.GetArrayLength();
        // An enabled stage with zero slots returns null, so the detail never reads "0 on stage".
        return n > 0 ? n : null;
    }

    static CueSheetDocument.Entry OverlayEntry(Models.Overlay overlay, NdiSourceName ndiName) =>
        new(overlay.Name, overlay.KeyboardShortcut ?? "",
            Models.OverlayTypeInfo.DisplayName(overlay.Type),
            OverlayDetail(overlay, ndiName));

    /// <summary>What the overlay actually carries.</summary>
    static string OverlayDetail(Models.Overlay o, NdiSourceName ndiName)
    {
        switch (o.Type)
        {
            case Models.OverlayType.LowerThird:
                var bits = new[] { o.PrimaryText, o.SecondaryText }.Where(t => !string.IsNullOrEmpty(t)).ToList();
                return bits.Count == 0 ? "" : "\"" + string.Join(" / ", bits) + "\"";
            case Models.OverlayType.Scripture:
                if (string.IsNullOrEmpty(o.ScriptureReference)) return "";
                return o.ScriptureVersion == null
                    ? o.ScriptureReference!
                    : o.ScriptureReference + " (" + o.ScriptureVersion + ")";
            case Models.OverlayType.Image:
                return o.ImagePath == null ? "" : FileName(o.ImagePath);
            case Models.OverlayType.Video:
                return o.VideoPath == null ? "" : FileName(o.VideoPath);
            case Models.OverlayType.NdiGraphics:
                // The caller supplies the source's name; without a lookup the detail stays empty.
                return ndiName?.Invoke(o.NdiSourceId) ?? "";
            default:
                return "";
        }
    }

    /// <summary>
    /// Splits on both separators so Windows and POSIX paths both reduce to the file name. A path
    /// ending in a separator yields "".
    /// </summary>
    static string FileName(string path) => path.Split('/', '\\').Last();

    /// <summary>Looks up the display name of an NDI source.</summary>
    public delegate string NdiSourceName(Guid? sourceId);

    public static IReadOnlyList<CueSheetDocument.Section> Sections(
        IReadOnlyList<Models.StudioScene> scenes,
        IReadOnlyList<Models.Overlay> overlays,
        IReadOnlyList<PelvaLia.Core.Ptz.CameraMovement> movements,
        NdiSourceName? ndiName = null) => CueSheetDocument.Sections(
            scenes.Select(s => SceneEntry(s, overlays)).ToList(),
            overlays.Select(o => OverlayEntry(o, ndiName)).ToList(),
            movements.Select(m => new CueSheetDocument.Entry(m.Name, "", PelvaLia.Core.Localization.L10n.Get("Camera move"), m.Summary)).ToList());

    /// <summary>The whole document as plain text.</summary>
    public static string Text(string profileName, DateTime now, IReadOnlyList<CueSheetDocument.Section> sections)
    {
        // A null profile name falls back to the plain title without a dash.
        var title = profileName != null ? PelvaLia.Core.Localization.L10n.Get("Cue sheet — %@", profileName) : PelvaLia.Core.Localization.L10n.Get("Cue sheet");
        return CueSheetDocument.PlainText(title + "  (" +
            now.ToString("MMM d, yyyy, h:mm tt", CultureInfo.CurrentCulture) + ")", sections);
    }
}
