/*
 * Runs remote-control commands for scripture overlays and court tracking, and builds the camera
 * list and status snapshot that companion clients read. Each command checks its input and returns
 * a ControlResult, either Fail with a short code and message or Ok with named values, and records
 * a human-readable note on the call when it changes something. CameraLabel and OrderedCameras are
 * shared: command results, Find and StatusAsync all name and list cameras through them, so a
 * change there changes every reply. The delegate properties stay null until the host app sets
 * them.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Control;
using PelvaLia.Core.Media;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.ViewModels.AutoSwitcher;

namespace PelvaLia.Core.State;

/// <summary>
/// The live-production commands a remote <see cref="IStudioCommands"/> client may run by
/// name.
/// </summary>
public sealed partial class StudioCommands : IStudioCommands
{




    // Scripture overlays — a remote device can change what scripture shows without
    // touching the settings screen.

    public Task<ControlResult> BibleLayerToggle(ControlCall call)
    {
        // PreparePlacedScriptureOverlay runs before the placement is read, and the tuple pattern
        // then needs both the overlay and its scene placement; if either step fails the reply is
        // no_scripture.
        if (!S.PreparePlacedScriptureOverlay() || S.PlacedScriptureOverlay() is not (var overlay, var sceneOverlay))
            return Task.FromResult(ControlResult.Fail("no_scripture", "No scene to place a Scripture overlay in."));
        // The new state is the opposite of the placement's current visibility, and that new value
        // is what the reply reports.
        var nowVisible = !sceneOverlay.IsVisible;
        S.SetPlacementVisible(sceneOverlay, overlay, nowVisible);
        call.Note($"Bible layer: {(nowVisible ? "shown" : "hidden")}");
        return Task.FromResult(ControlResult.Ok(("visible", nowVisible)));
    }

    public Task<ControlResult> ScriptureReference(ControlCall call, string reference)
    {
        // Trimming comes first so that both the parser and the error message see the cleaned text.
        reference = reference.Trim();
        if (BibleData.ParseReference(reference) is not { } parsed)
            return Task.FromResult(ControlResult.Fail("unknown_reference", $"Could not read \"{reference}\" as a Bible reference."));
        // The version comes from the first scripture overlay, and a null or empty version falls
        // back to KJV.
        var currentVersion = S.Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture)?.ScriptureVersion;
        var version = currentVersion is { Length: > 0 } ? currentVersion : "KJV";
        var verses = S.Bibles.LoadVerses(version);
        // Verses run from Verse to EndVerse inclusive, so Verse 3 and EndVerse 5 look up the keys
        // "Abbr ch:3" to "Abbr ch:5". Any verse missing from the loaded text becomes an empty
        // string and is dropped, so gaps are skipped silently.
        var text = string.Join(" ", Enumerable.Range(parsed.Verse, parsed.EndVerse - parsed.Verse + 1)
            .Select(n => verses.TryGetValue($"{parsed.Book.Abbreviation} {parsed.Chapter}:{n}", out var v) ? v.Text : "")
            .Where(t => t.Length > 0));
        // The command fails only when every requested verse is missing.
        if (text.Length == 0)
            return Task.FromResult(ControlResult.Fail("no_text", $"{reference} is not in the {version} text on this PC."));
        // The display label shows a range only when EndVerse is past Verse, giving for example
        // "Name 3:16-18" or else "Name 3:16".
        var range = parsed.EndVerse > parsed.Verse
            ? $"{parsed.Book.Name} {parsed.Chapter}:{parsed.Verse}-{parsed.EndVerse}"
            : $"{parsed.Book.Name} {parsed.Chapter}:{parsed.Verse}";
        S.ShowScriptureVerse(new ScriptureVerseDisplay(range, text, version, parsed.Book.Abbreviation, parsed.Chapter, parsed.Verse));
        call.Note($"Showing {range} ({version})");
        return Task.FromResult(ControlResult.Ok(("reference", range), ("version", version)));
    }

    public Task<ControlResult> ScriptureVersion(ControlCall call, string version)
    {
        // The input is trimmed and uppercased before the exact comparison with each available Id.
        var raw = version.Trim().ToUpperInvariant();
        var available = S.Bibles.AvailableVersions();
        // The failure message lists every installed version id so the client can offer valid
        // choices.
        if (available.FirstOrDefault(k => k.Id == raw) is null)
            return Task.FromResult(ControlResult.Fail("unknown_version",
                $"{raw} is not a version this PC has. Try {string.Join(", ", available.Select(k => k.Id))}."));
        // Changing the version needs a placed, visible overlay that already holds a book
        // abbreviation and a chapter, because the new text is looked up by those.
        if (S.PlacedScriptureOverlay() is not (var overlay, var sceneOverlay)
            || sceneOverlay is not { IsVisible: true }
            || overlay.ScriptureBookAbbreviation is not { } abbr
            || overlay.ScriptureChapter is not { } chapter)
            return Task.FromResult(ControlResult.Fail("no_scripture", "No visible scripture to change."));
        // A missing start verse becomes 1, and a missing end becomes the start, which means a
        // single verse.
        var start = overlay.ScriptureStartVerse ?? 1;
        var end = overlay.ScriptureEndVerse ?? start;
        // A stepped overlay's reference names only its current verse, and only that verse is
        // shown, as Navigate shows it.
        var stepped = BibleData.BookByAbbreviation(abbr) is { } book
            && overlay.ScriptureReference != ViewModels.Scripture.ScriptureService.Reference(book, chapter, start, end);
        // For start 10, end 14 and current index 2, a stepped overlay reloads only verse 12 (count
        // 1), while an unstepped one reloads verses 10 to 14 (count 5).
        var (first, count) = stepped ? (start + overlay.ScriptureCurrentVerseIndex, 1) : (start, end - start + 1);
        var verses = S.Bibles.LoadVerses(raw);
        var text = string.Join(" ", Enumerable.Range(first, count)
            .Select(n => verses.TryGetValue($"{abbr} {chapter}:{n}", out var v) ? v.Text : "")
            .Where(t => t.Length > 0));
        // This reuses the no_scripture code even though the overlay exists, because the overlay
        // has no text in the chosen version.
        if (text.Length == 0)
            return Task.FromResult(ControlResult.Fail("no_scripture", $"{overlay.ScriptureReference} is not in the {raw} text on this PC."));
        // The stored reference and start verse are passed on unchanged, so only the text and the
        // version change on screen.
        S.ShowScriptureVerse(new ScriptureVerseDisplay(overlay.ScriptureReference ?? "", text, raw, abbr, chapter, start));
        call.Note($"Scripture version set to {raw}");
        return Task.FromResult(ControlResult.Ok(("version", raw)));
    }

    // Court tracking — change which cameras Follow the Play covers while it runs.

    public Task<ControlResult> CourtTracking(ControlCall call, string action, ControlCamera? camera)
    {
        // With no camera given, the on-air program source is used. If neither is available there
        // is nothing to track.
        var id = camera?.Id ?? S.ProgramSourceId;
        if (id is null)
            return Done(ControlResult.Fail("unknown_camera", "No camera is on air to follow the play with."));
        var tracking = S.CourtTracking;
        // Action names are matched without regard to case.
        switch (action.ToLowerInvariant())
        {
            case "start":
                // Start returns a reason string when it refuses and null when it accepts.
                if (tracking.Start(id.Value) is { } reason)
                    return Done(ControlResult.Fail("refused", reason));
                call.Note($"Follow the Play started on {Label(id.Value)}");
                break;
            case "stop":
                tracking.Stop(id.Value);
                call.Note($"Follow the Play stopped on {Label(id.Value)}");
                break;
            case "status":
                // Status changes nothing and falls through to the shared report below.
                break;
            default:
                return Done(BadParams("action must be start, stop or status."));
        }
        // The reply gives this camera's tracking state plus the labels of every camera now being
        // tracked.
        return Done(ControlResult.Ok(
            ("camera", Label(id.Value)),
            ("tracking", tracking.IsTracking(id.Value)),
            ("cameras", tracking.TrackingIds.Select(Label).ToList())));
    }

    /// <summary>
    /// Maps the on flag to start or stop. Unlike CourtTracking, the camera here is required.
    /// </summary>
    public Task<ControlResult> CameraTracking(ControlCall call, ControlCamera camera, bool on)
        => CourtTracking(call, on ? "start" : "stop", camera);

    /// <summary>Set by the app — snapshot the on-air program. Raw wire id in, success out.</summary>
    public Func<string, bool>? CaptureProgramSnapshot { get; set; }

    /// <summary>Set by the app — snapshot one source's live frame.</summary>
    public Func<Guid, bool>? CaptureCameraSnapshot { get; set; }

    /// <summary>Set by the app — start/stop the virtual camera. Async; true if the state changed.</summary>
    public Func<bool, Task<bool>>? SetVirtualCamera { get; set; }

    /// <summary>Set by the app — turn an NDI output on or off.</summary>
    public Func<string, bool?>? SetNdiOutput { get; set; }

    /// <summary>Set by the app — clear the frame caches.</summary>
    public Action? PurgeCaches { get; set; }

    /// <summary>Set by the app — re-check the show checklist.</summary>
    public Action? EvaluateChecklist { get; set; }

    /// <summary>Set by the app — open the show-checklist window on the PC.</summary>
    public Action? OpenChecklist { get; set; }

    /// <summary>
    /// Ready means there is either an active profile or at least one scene.
    /// </summary>
    public bool IsReady => S.ActiveProfile is not null || S.Scenes.Count > 0;


    private static ControlResult Unavailable(string what)
        => ControlResult.Fail("unavailable", $"{what} is not available yet in PelvaLia for Windows.");

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form, uppercased, so the first eight
    /// characters are the first hex group.
    /// </summary>
    private static string Raw(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>
    /// What a camera answers to. The operator's choice for it, failing back to its saved
    /// source name, failing back to the first eight characters of its id.
    /// </summary>
    private string Label(Guid id) => CameraLabel(id);
    public string CameraLabel(Guid id)
    {
        var discovered = S.Settings.SavedSourceNames.GetValueOrDefault(id) ?? "";
        var choice = S.Settings.CameraDisplayName(id);
        // "Unassigned" from CameraDisplayName means the operator made no choice. An unnamed,
        // undiscovered camera therefore shows something like "1A2B3C4D".
        return choice != "Unassigned" ? choice
            : discovered.Length > 0 ? discovered
            : Raw(id)[..8];
    }

    /// <summary>
    /// What kind of source a camera is: companion, local, screen or ndi.
    /// </summary>
    private string KindOf(Guid id)
    {
        // The companion id list is checked before the source kind, so a listed id reports
        // companion whatever its source says; a null delegate skips this check.
        if (S.CompanionSourceIds?.Invoke().Contains(id) == true)
            return "companion";
        // A missing source, or any kind not named here, reports "ndi".
        return S.Source(id)?.Kind switch
        {
            SourceKind.Local => "local",
            SourceKind.Screen => "screen",
            SourceKind.Companion => "companion",
            _ => "ndi",
        };
    }

    /// <summary>The cameras in production order — assigned, non-graphic cameras that have a
    /// source or are companion devices.</summary>
    public IReadOnlyList<ControlCamera> OrderedCameras()
    {
        // Live and on-deck ids are read once, so every camera in the list is compared against the
        // same values.
        var live = S.ProgramSourceId;
        var onDeck = S.ProgramAutoSwitcher?.NextSourceId;
        var companions = S.CompanionSourceIds?.Invoke() ?? [];
        // A camera is kept only if its group is assigned, it is not graphic content, and it has a
        // source or is a companion device. Name falls back to the label, and fps is cast to int,
        // which truncates it.
        return S.Cameras
            .Where(c => c.Group.IsAssigned() && !c.IsGraphicContent && (S.Source(c.Id) is not null || companions.Contains(c.Id)))
            .Select(c => new ControlCamera(
                c.Id,
                CameraLabel(c.Id),
                c.Name ?? CameraLabel(c.Id),
                KindOf(c.Id),
                (int)S.SourceFps(c.Id),
                live is { } l && l == c.Id,
                onDeck is { } n && n == c.Id,
                S.Ptz?.IsPtzCapable(c.Id) ?? false))
            .ToList();
    }

    /// <summary>
    /// The camera whose view frames a roster subject — resolved by
    /// <see cref="SubjectResolver"/>. A camera on air outranks one that is moving, which
    /// outranks one that is merely available.
    /// </summary>
    public Guid? SubjectCamera(string subject) => FramingOf(subject)?.SourceId;

    private SubjectFraming? FramingOf(string subject)
    {
        var ptz = StageZonesByCamera();
        var live = S.OnAirSourceIds();
        // The rank passed to the resolver puts on-air cameras first, then cameras with a PTZ
        // movement running, then all others. A null PTZ controller counts as not moving.
        return SubjectResolver.BestFraming(subject, ptz, id =>
            live.Contains(id) ? SubjectCandidateRank.OnAir
                : S.Ptz?.IsRunningMovement(id) == true ? SubjectCandidateRank.Moving
                : SubjectCandidateRank.Available);
    }

    /// <summary>
    /// This rebuilds the whole ordered list on each call, so it sees the same filtering as
    /// StatusAsync.
    /// </summary>
    private ControlCamera? Find(Guid id) => OrderedCameras().FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Everything a companion app shows and offers: what is on air, the auto-switcher,
    /// who is recording or streaming, and the cameras in production order.
    /// </summary>
    public Task<System.Text.Json.Nodes.JsonObject> StatusAsync()
    {
        var livePid = S.ProgramSourceId;
        var ap = S.ProgramAutoSwitcher;
        System.Text.Json.Nodes.JsonObject autoSwitcher = new() { ["running"] = false };
        // The detailed auto-switcher block is built only when a switcher exists, its overlay has
        // settings and the editor resolves settings for the active scene. In every other case the
        // client sees only running false.
        if (ap is not null && S.ProgramAutoSwitcherOverlay() is { AutoSwitcherSettings: not null } apOverlay
            && AutoSwitcherSettingsEditor.ForActiveScene(S, apOverlay).Settings is { } apS)
            autoSwitcher = new System.Text.Json.Nodes.JsonObject
            {
                ["running"] = true, ["paused"] = ap.IsPaused,
                ["active"] = livePid is { } a ? Label(a) : null,
                ["inControl"] = !ap.IsPaused && S.CommandOverrideSourceId is null,
                ["onDeck"] = ap.NextSourceId is { } n ? Label(n) : null,
                ["secondsToNextCut"] = ap.CountdownSeconds,
                ["style"] = apS.DirectorStyle ?? "custom",
                ["zoneAwareness"] = apS.FaceAwareSwitchingEnabled,
                ["gapAwareness"] = apS.SpeechPauseEnabled,
                ["musicAwareness"] = apS.ConcertModeEnabled,
                ["intervalSeconds"] = apS.IntervalRawValue,
                ["randomTiming"] = apS.IsRandomMode,
                ["groupMix"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["A"] = apS.GroupAPercentage, ["B"] = apS.GroupBPercentage,
                    ["C"] = apS.GroupCPercentage, ["D"] = apS.GroupDPercentage,
                },
            };
        var cameras = new System.Text.Json.Nodes.JsonArray();
        // Positions are 1-based because of the pre-increment, and they follow OrderedCameras
        // order.
        var pos = 0;
        foreach (var c in OrderedCameras())
            cameras.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["position"] = ++pos, ["label"] = c.Label, ["id"] = Raw(c.Id), ["kind"] = c.Kind,
                ["name"] = c.Name, ["fps"] = c.Fps, ["onAir"] = c.OnAir, ["onDeck"] = c.OnDeck,
            });
        var companions = new System.Text.Json.Nodes.JsonArray();
        // The companion list stays empty when there is no companion connection.
        if (S.Companion is { } comp)
            foreach (var reg in comp.Manager.RegisteredCameras)
                companions.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["label"] = reg.AssignedName, ["device"] = reg.DeviceName, ["id"] = Raw(reg.DeviceId),
                    ["group"] = reg.GroupLetter, ["isConnected"] = reg.IsConnected,
                    ["isReady"] = reg.IsReady, ["isShooting"] = reg.IsShooting,
                });
        var ndiSources = new System.Text.Json.Nodes.JsonArray();
        // A null source list yields an empty ndiSources array rather than a missing key.
        foreach (var s in S.Sources?.NdiSources ?? [])
            ndiSources.Add(new System.Text.Json.Nodes.JsonObject { ["name"] = s.Name, ["address"] = s.UrlAddress });
        return Task.FromResult<System.Text.Json.Nodes.JsonObject>(new System.Text.Json.Nodes.JsonObject
        {
            ["ready"] = true,
            ["at"] = S.Clock.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["program"] = new System.Text.Json.Nodes.JsonObject
            {
                ["showingFallbackScreen"] = S.Fallback.Phase == FallbackPhase.DefaultScreen,
                ["liveContent"] = livePid is { } pid && S.IsSourceUsable(pid),
                ["source"] = livePid is { } o ? Label(o) : null,
                ["overridden"] = S.CommandOverrideSourceId is not null,
            },
            ["autoSwitcher"] = autoSwitcher,
            ["broadcast"] = new System.Text.Json.Nodes.JsonObject
            {
                ["isBroadcasting"] = S.Broadcast?.IsBroadcasting == true, ["isStarting"] = S.Broadcast?.IsStarting == true,
            },
            ["recording"] = new System.Text.Json.Nodes.JsonObject { ["isRecording"] = S.Recording?.IsRecording == true },
            ["cameras"] = cameras,
            ["companionCameras"] = companions,
            ["ndiSources"] = ndiSources,
        });
    }
}
