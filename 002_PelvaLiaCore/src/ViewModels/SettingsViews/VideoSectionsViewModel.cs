/*
 * Builds the Video tab's settings sections as lists of sliders, toggles, choices and plain text
 * notes, each bound to a getter and a setter on the studio's settings. Every setter stores its
 * value and then calls the studio's change notification. The control level is read again on each
 * build, so whole sections or single items are left out below More or Full. Effect timing rows
 * come from a catalog. Most values are plain settings properties, but some live inside JSON tuning
 * documents, which are parsed into a mutable object, edited, serialized and stored back whole.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// The Video tab's sections (AI-084): Frame Intelligence, Effect Timings and
/// Virtual PTZ (AI-080). <see cref="S"/> is the settings object and
/// <see cref="_level"/> decides what opens up when.
/// </summary>
public sealed class VideoSectionsViewModel
{
    private readonly Studio _studio;
    /// <summary>
    /// This is called on every check rather than cached, so a level change takes effect the next
    /// time a section is built.
    /// </summary>
    private readonly Func<ControlLevel> _level;
    /// <summary>
    /// Takes a pack id and says whether that pack is unlocked. It is used only to set LockedPack on
    /// the effect timing sections.
    /// </summary>
    private readonly Func<string, bool> _unlocked;

    /// <summary>
    /// With no level given, every item shows as at Full. With no unlock check given, the lambda
    /// asks the captured studio.
    /// </summary>
    public VideoSectionsViewModel(Studio studio, Func<ControlLevel>? level = null,
        Func<string, bool>? unlocked = null)
    {
        _studio = studio;
        _level = level ?? (() => ControlLevel.Full);
        _unlocked = unlocked ?? (id => studio.ModuleUnlocked(id));
    }

    /// <summary>
    /// This reads the studio's Settings on every access, so the binding lambdas never hold their
    /// own reference to it.
    /// </summary>
    private AppSettings S => _studio.Settings;
    /// <summary>
    /// Both checks compare by enum order, so at Full both More and Full are true.
    /// </summary>
    private bool More => _level() >= ControlLevel.More;
    private bool Full => _level() >= ControlLevel.Full;

    private void Save() => _studio.SettingsChanged();
    /// <summary>
    /// Passes the value as a format argument to the localized string, e.g. a 1.5 glide with "%.1f
    /// sec".
    /// </summary>
    private static string Sec(string key, double v) => L10n.Get(key, v);

    /// <summary>Frame Intelligence: how often the shared vision pipeline samples, and
    /// what the critic is allowed to do. Advanced only: sampling rate and limits.</summary>
    public VideoSection? FrameIntelligence()
    {
        // Below More the caller gets null, not an empty section.
        if (!More) return null;
        var section = new VideoSection
        {
            Id = "frameIntelligence",
            Title = L10n.Get("Frame Intelligence"),
        };

        // Only Full shows the sampling rate, the Auto-Frame note and the zoom limit.
        if (Full)
        {
            // The setter clamps through FrameIntelligenceSampling.Clamp as well as the slider's
            // own 0.25 to 15 range.
            section.Items.Add(new SettingSlider(
                L10n.Get("Sample the Picture Every"),
                L10n.Get(
                    "How often the shared Vision pipeline behind 4K auto-framing, program-frame checks and camera-region reading re-samples the picture. "
                    + "Lower is more responsive; higher uses less CPU."),
                0.25, 15, 0.25,
                () => S.FrameIntelligenceSampleSeconds,
                v => { S.FrameIntelligenceSampleSeconds = FrameIntelligenceSampling.Clamp(v); Save(); },
                v => $"{v:0.0#}s"));

            // A bare localized string goes into Items as a text note, not as a control.
            section.Items.Add(L10n.Get(
                "Turn Auto-Frame on per camera from that camera's tile — right-click it and choose Auto-Frame Camera. When it's on, the camera captures at the highest resolution it supports (4K where available) and this pipeline crops a tracked, steadied region into the broadcast frame automatically."));

            // The setter keeps the value in [0.10, 1.0], so 1.2 is stored as 1.0 and 0.05 as 0.10.
            // The label shows 0.5 as 50.
            section.Items.Add(new SettingSlider(
                L10n.Get("Auto-Frame zoom limit"),
                L10n.Get(
                    "How far a camera may zoom in. At 50% the shot can show as little as half the camera's width and height. On a 4K camera that is still full 1080p quality; "
                    + "on a 1080p camera it is a 2× digital zoom and a little softer. Raise it for a sharper picture that zooms less."),
                0.10, 1.00, 0.05,
                () => S.AutoFrameZoomLimit,
                v => { S.AutoFrameZoomLimit = Math.Min(1.0, Math.Max(0.10, v)); Save(); },
                v => L10n.Get("%lld%% of the camera", (long)Math.Round(v * 100))));
        }

        // Unlike the sliders around it, this choice also shows at More.
        section.Items.Add(new SettingChoice<AutoFrameResponsiveness>(
            L10n.Get("Auto-Tracking follows"),
            L10n.Get(
                "Lazy ignores small movements and drifts slowly when it does move, so a speaker shifting their weight doesn't make the camera wander. "
                + "Responsive follows every step. Applies to People, Cats and Dogs, and an object you choose; Two People uses Auto-Group Tracking below."),
            [AutoFrameResponsiveness.Lazy, AutoFrameResponsiveness.Normal, AutoFrameResponsiveness.Responsive],
            () => S.AutoFrameResponsiveness,
            v => { S.AutoFrameResponsiveness = v; Save(); },
            v => L10n.Get(v switch
            {
                AutoFrameResponsiveness.Lazy => "Lazy",
                AutoFrameResponsiveness.Normal => "Normal",
                _ => "Responsive",
            })));

        // Both group-tracking sliders clamp through AutoGroupTrackingSpeeds.Clamp and share
        // PerSecond for their labels.
        if (Full)
        {
            // The caption is empty because the zoom-out slider below carries the description for
            // the pair.
            section.Items.Add(new SettingSlider(
                L10n.Get("Auto-Group Tracking zoom in"),
                "",
                0.05, 2.0, 0.05,
                () => S.AutoGroupTrackingZoomInPerSecond,
                v => { S.AutoGroupTrackingZoomInPerSecond = AutoGroupTrackingSpeeds.Clamp(v); Save(); },
                PerSecond));

            section.Items.Add(new SettingSlider(
                L10n.Get("Auto-Group Tracking zoom out"),
                L10n.Get(
                    "For cameras following Two People. Zoom in sets how quickly the shot tightens onto the pair; zoom out sets how quickly it widens "
                    + "to keep both in it, such as when fencers lunge apart."),
                0.05, 2.0, 0.05,
                () => S.AutoGroupTrackingZoomOutPerSecond,
                v => { S.AutoGroupTrackingZoomOutPerSecond = AutoGroupTrackingSpeeds.Clamp(v); Save(); },
                PerSecond));
        }

        // Both watch toggles show at More as well as Full.
        section.Items.Add(new SettingToggle(
            L10n.Get("Watch Program Output"),
            L10n.Get(
                "Checks the actual broadcast frame for a cropped head or a lower third covering a face, and shows a note on Program Output while it's still true. "
                + "Off by default so a banner never appears unasked during a live service."),
            () => S.ProgramFrameCriticEnabled,
            v => { S.ProgramFrameCriticEnabled = v; Save(); }));

        section.Items.Add(new SettingToggle(
            L10n.Get("Watch Screen Sources (AI-083)"),
            L10n.Get("Warns when a screen or window capture source shows an app's menu bar or a Finder window instead of the intended content — before it goes out live. "
                + "Alerts only; never cuts away automatically."),
            () => S.ScreenGuardEnabled,
            v => { S.ScreenGuardEnabled = v; Save(); }));

        return section;
    }

    /// <summary>
    /// Shows a fraction of the frame as a whole percent. For example, 0.35 becomes 35 and is
    /// formatted as "35% of the frame per second".
    /// </summary>
    private static string PerSecond(double v) => L10n.Get("%lld%% of the frame per second", (long)Math.Round(v * 100));

    /// <summary>
    /// Virtual PTZ's options (AI-080).
    /// </summary>
    public VideoSection? VirtualPtz()
    {
        // As with Frame Intelligence, the caller gets null below More.
        if (!More) return null;
        var section = new VideoSection
        {
            Id = "virtualPtz",
            Title = L10n.Get("Virtual PTZ"),
        };

        if (Full)
        {
            section.Items.Add(L10n.Get(
                "Every fixed camera of 1080p or higher gets a PTZ pad that pans, tilts and zooms a window within its picture — the same pad, arrow keys, presets and Camera Actions "
                + "a motorized camera uses. Turn it off per camera from the camera tile's menu."));

            section.Items.Add(new SettingSlider(
                L10n.Get("Pan and tilt speed"),
                L10n.Get("How far the window travels in a second with the pad held at full speed, measured in widths of the current shot — so a pan feels the same zoomed in or out."),
                0.1, 2, 0.05,
                () => S.VirtualPTZPanRate,
                v => { S.VirtualPTZPanRate = v; Save(); },
                v => L10n.Get("%.2f shots/sec", v)));

            section.Items.Add(new SettingSlider(
                L10n.Get("Zoom speed"),
                L10n.Get("How quickly the window zooms with the zoom button held."),
                0.1, 2, 0.05,
                () => S.VirtualPTZZoomRate,
                v => { S.VirtualPTZZoomRate = v; Save(); },
                v => v.ToString("0.00")));

            // The choices are short-side pixel heights, and each is labelled with a trailing "p",
            // such as "720p".
            section.Items.Add(new SettingChoice<int>(
                L10n.Get("Smallest window"),
                L10n.Get(
                    "The resolution floor: how far a window may zoom in before the camera's picture drops below this. It follows each camera's real resolution — at 720p a "
                    + "4K camera zooms up to 3× and a 1080p camera up to 1.5×. 1080p keeps every window full HD; lower floors reach further and get softer."),
                [1080, 720, 540, 360],
                () => S.VirtualPTZMinimumWindowShortSide,
                v => { S.VirtualPTZMinimumWindowShortSide = v; Save(); },
                v => v + "p"));
        }

        // The glide shows at More. Its setter floors the value at 0, and 0 means a straight cut.
        section.Items.Add(new SettingSlider(
            L10n.Get("Preset glide"),
            L10n.Get("How long recalling a preset takes to glide to its framing. 0 cuts straight there."),
            0, 5, 0.1,
            () => S.VirtualPTZGlideSeconds,
            v => { S.VirtualPTZGlideSeconds = Math.Max(0, v); Save(); },
            v => Sec("%.1f sec", v)));

        if (Full)
        {
            // The ease is Full-only and is floored at 0 in the same way.
            section.Items.Add(new SettingSlider(
                L10n.Get("Camera Action ease"),
                L10n.Get(
                    "How long a Camera Action's push, pull, pan or tilt on a window takes to reach full speed, and to come to rest. "
                    + "0 starts and stops abruptly. Never more than half the action's duration."),
                0, 5, 0.1,
                () => S.VirtualPTZCrawlEaseSeconds,
                v => { S.VirtualPTZCrawlEaseSeconds = Math.Max(0, v); Save(); },
                v => Sec("%.1f sec", v)));
        }

        return section;
    }

    /// <summary>
    /// Effect Timings: one section per group of the effect timing catalog.
    /// </summary>
    public IReadOnlyList<VideoSection> EffectTimings()
    {
        var sections = new List<VideoSection>();
        // Groups are visited in the order they first appear among the catalog rows, so the
        // sections follow the catalog order.
        foreach (var group in EffectTimingCatalog.Rows.Select(r => r.Group).Distinct())
        {
            // The group's first row alone decides which pack locks the whole section.
            var first = EffectTimingCatalog.Rows.First(r => r.Group == group);
            // Camera Effects needs only More, and every other group needs Full.
            var required = group == "Camera Effects" ? ControlLevel.More : ControlLevel.Full;
            if (_level() < required) continue;

            // The Id is built from the group name. For example, "Camera Effects" becomes
            // "effects.camera-effects".
            var section = new VideoSection
            {
                Id = "effects." + group.Replace(' ', '-').ToLowerInvariant(),
                Title = L10n.Get(group),
                LockedPack = _unlocked(first.Pack) ? null : first.Pack,
            };
            // A locked Camera Effects section is added with no items at all, not even the Punch In
            // toggle. Other locked groups still get their sliders.
            if (section.Locked && group == "Camera Effects") { sections.Add(section); continue; }

            foreach (var row in EffectTimingCatalog.Rows.Where(r => r.Group == group))
            {
                // This is a per-row filter on top of the group's level check, so a More user sees
                // only the non-FullOnly rows of Camera Effects.
                if (row.FullOnly && !Full) continue;
                // PunchOnLoud is read when the section is built. Flipping the toggle does not add
                // or remove these two sliders until the sections are built again.
                if (row.Field is "punchInLoudnessThreshold" or "punchInLoudCooldownSeconds"
                    && !PunchOnLoud) continue;                                    // They govern nothing until Punch In on loud moments is on.
                section.Items.Add(Slider(row));
            }

            if (group == "Cinematic")
            {
                // Reads default to on when the stage tuning has no slateBeepEnabled field.
                section.Items.Add(new SettingToggle(
                    L10n.Get("Slate beep"),
                    L10n.Get("Play a beep with the clap at the end of the slate. It is mixed into the program audio, so the stream hears it as well as the recording. Movie Pack."),
                    () => ReadBool("cinematicStageTuning", "slateBeepEnabled", true),
                    v => WriteBool("cinematicStageTuning", "slateBeepEnabled", v)));
            }

            if (group == "Camera Effects")
            {
                // The toggle is inserted at index 0 so it sits above the group's sliders.
                section.Items.Insert(0, new SettingToggle(
                    L10n.Get("Punch In on loud moments"), null,
                    () => PunchOnLoud,
                    v => WriteBool("creatorEffectsTuning", "punchInOnLoudMoments", v)));
            }

            sections.Add(section);
        }
        return sections;
    }

    /// <summary>
    /// This is false when the tuning document is missing, is not an object, or has no boolean in
    /// that field.
    /// </summary>
    private bool PunchOnLoud => ReadBool("creatorEffectsTuning", "punchInOnLoudMoments", false);

    /// <summary>
    /// The label formats the stored value times row.Scale. For example, a scale of 100 shows a
    /// stored 0.4 as 40.
    /// </summary>
    private SettingSlider Slider(EffectTimingRow row)
    {
        return new SettingSlider(
            L10n.Get(row.Title), L10n.Get(row.Caption),
            row.Min, row.Max, row.Step,
            () => ReadNumber(row),
            v => WriteNumber(row, v),
            v => L10n.Get(row.Format, v * row.Scale));
    }

    public double ReadNumber(EffectTimingRow row)
    {
        // This one store name is a plain settings property, not a JSON document, so row.Field is
        // ignored for it.
        if (row.Store == "cameraShakeRampSeconds") return S.CameraShakeRampSeconds;
        // Falls back to row.Default when the store is not an object, the field is absent, or its
        // value cannot be read as a double.
        return TuningObject(row.Store)?[row.Field] is JsonValue v
            && v.TryGetValue(out double n) ? n : row.Default;
    }

    public void WriteNumber(EffectTimingRow row, double value)
    {
        // A row's Floor raises low values on both storage paths. For example, with a floor of 0.1,
        // writing 0 stores 0.1.
        var v = row.Floor is { } f ? Math.Max(f, value) : value;
        if (row.Store == "cameraShakeRampSeconds")
        {
            S.CameraShakeRampSeconds = v;
            Save();
            return;
        }
        WriteTuning(row.Store, o => o[row.Field] = v);
    }

    private bool ReadBool(string store, string field, bool fallback)
    {
        return TuningObject(store)?[field] is JsonValue v
            && v.TryGetValue(out bool b) ? b : fallback;
    }

    private void WriteBool(string store, string field, bool value)
    {
        WriteTuning(store, o => o[field] = value);
    }

    /// <summary>A tuning document is a raw JSON element; the object beside it holds the pieces.</summary>
    private System.Text.Json.JsonElement? Tuning(string store) => store switch
    {
        "cinematicLookTuning" => S.CinematicLookTuning,
        "cinematicStageTuning" => S.CinematicStageTuning,
        _ => S.CreatorEffectsTuning,
    };

    /// <summary>
    /// Any store name other than the two cinematic ones resolves to the creator effects tuning, for
    /// reads and writes alike.
    /// </summary>
    private JsonObject? TuningObject(string store)
    {
        // Returns null unless the stored element is a JSON object. Parsing its raw text gives a
        // fresh mutable copy on each call, so reading never changes the stored element.
        if (Tuning(store) is not { ValueKind: System.Text.Json.JsonValueKind.Object } element) return null;
        return JsonNode.Parse(element.GetRawText()) as JsonObject;
    }

    private void WriteTuning(string store, Action<JsonObject> change)
    {
        // A missing or non-object document starts over as an empty object, so writing one field
        // replaces whatever was stored there before.
        var obj = TuningObject(store) ?? new JsonObject();
        change(obj);
        // The edited object is serialized back into an element and assigned as a whole. The switch
        // mirrors the mapping in Tuning, so a value read from a store is written back to the same
        // property.
        var element = System.Text.Json.JsonSerializer.SerializeToElement(obj);
        switch (store)
        {
            case "cinematicLookTuning": S.CinematicLookTuning = element; break;
            case "cinematicStageTuning": S.CinematicStageTuning = element; break;
            default: S.CreatorEffectsTuning = element; break;
        }
        // Each field written through this method triggers exactly one change notification.
        Save();
    }
}
