/*
 * Defines which command method names each producer ability family grants, using one shared lookup
 * table in which a method may appear under several families. Lead-only and go-live commands are
 * kept in separate sets. Abilities and roles round-trip through stored strings: Raw writes them,
 * and Parse or ParseRole reads them back. Title and Detail give localized display text by calling
 * L10n on each call. Migrated turns stored strings into current abilities by way of Parse, Preset
 * seeds a role's starting abilities from All, and IsLead checks a role and its abilities against
 * the full set. All of this is static data built once when the type is initialized.
 */
using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Producers;

// Maps studio features to producer abilities: the control families a sheet template
// chooses between, each with the command method names it grants.
public static class ProducerAbilities
{
    // The control families, in declaration order.
    public static readonly IReadOnlyList<ProducerAbility> All = Enum.GetValues<ProducerAbility>();

    // Impact and cinematic action-pack method names, granted by both the Graphics and
    // the Scorekeeper families.
    private static readonly string[] ImpactAndCinematic =
    [
        "impact_flash", "impact_shake", "impact_freeze", "impact_hit",
        "cinematic_crash_zoom", "cinematic_hero_shot", "cinematic_light_leak",
        "cinematic_speed_ramp", "cinematic_dolly_zoom", "cinematic_freeze_frame",
        "cinematic_slate"
    ];

    // The command method names each family grants. A method may belong to several
    // families.
    private static readonly Dictionary<ProducerAbility, HashSet<string>> MethodTable = new()
    {
        [ProducerAbility.Switching] = new HashSet<string>
        {
            "switch_camera", "autoswitcher",
            "camera_override", "camera_override_clear", "cut_to_group", "cut_to_position",
            "next_camera", "another_on_deck",
            "scene_activate", "scene_transition", "scene_by_shortcut",
            "set_main_camera", "punch_in", "fallback_now", "default_screen",
            "still_override_clear",
            "camera_mute", "camera_mute_toggle", "always_camera",
            "overlay_toggle", "overlay_by_shortcut",
            "overlay_hide_all", "overlay_visibility", "named_overlay",
            "awareness", "auto_scene_add", "auto_scene_remove",
            "stage_zone_recall", "stage_zone_cycle",
            "shortcut_key"
        },
        [ProducerAbility.Graphics] =
        [
            .. ImpactAndCinematic,
            "overlay_toggle", "overlay_by_shortcut",
            "overlay_text", "overlay_hide_all", "overlay_visibility", "named_overlay",
            "ticker", "transient_message",
            "scripture_next", "scripture_previous", "scripture_navigation",
            "scripture_reference", "scripture_version", "scripture_auto_detect",
            "bible_layer_toggle",
            "scene_activate", "scene_transition", "scene_by_shortcut",
            "camera_filters_list", "camera_filter_set",
            "scripture_display_recognized", "scripture_dismiss_recognized",
            "scripture_dismiss_displayed", "scripture_hold", "scripture_release",
            "scripture_callout_toggle", "scripture_callout_dismiss",
            "slate_show", "slate_clap", "slate_hide", "take_toggle", "take_circle",
            "take_report", "cut_list"
        ],
        [ProducerAbility.Audio] = new HashSet<string>
        {
            "volume", "audio_master_volume", "audio_mute", "audio_source_volume",
            "audio_source_monitor", "audio_effect", "audio_low_cut",
            "audio_echo_cancellation", "audio_camera_filters", "audio_input_device"
        },
        [ProducerAbility.Cameras] = new HashSet<string>
        {
            "ptz", "move", "zoom", "slow_pan", "slow_zoom", "preset", "save_preset",
            "stop", "auto_focus", "white_balance_lock", "sequence", "camera_center",
            "camera_tracking",
            "court_tracking",
            "companion_zoom",
            "stage_zone_recall", "stage_zone_cycle",
            "movement_run", "movement_arm", "movement_fire", "movement_disarm", "movement_cancel",
            "camera_picture_get", "camera_picture_set"
        },
        [ProducerAbility.Scorekeeper] =
        [
            .. ImpactAndCinematic,
            "sports_pack_action",
            "sports_score", "sports_scorebug", "sports_scorebug_look", "sports_clock",
            "sports_scoring_play", "sports_start_shot", "sports_game_card",
            "sports_game_preview", "sports_player_graphic", "sports_multistrip",
            "sports_sound_pad", "sports_mark", "sports_replay_score"
        ],
        [ProducerAbility.Commercials] = new HashSet<string>
        {
            "sports_commercial", "sports_break", "sports_halftime"
        },
        [ProducerAbility.Replays] = new HashSet<string>
        {
            "sports_replay", "sports_replay_stop", "sports_review_start",
            "sports_review_rule", "sports_review_mirror", "sports_review_cancel",
            "sports_hold_frame", "sports_highlight_reel", "sports_mark",
            "sports_replay_score", "sports_saved_replays", "sports_saved_replay_play",
            "sports_saved_replay_delete"
        }
    };

    // Lead-only methods, not granted by any ability.
    public static readonly IReadOnlySet<string> LeadOnlyMethods = new HashSet<string>
    {
        "settings_patch", "setup_patch"
    };

    // Methods that start, stop, pause or resume broadcasting and recording.
    public static readonly IReadOnlySet<string> GoLiveMethods = new HashSet<string>
    {
        "broadcast", "record", "broadcast_pause", "broadcast_resume",
        "broadcast_stop_with_fade", "recording_pause", "recording_resume"
    };

    // The family's stored string id.
    public static string Raw(this ProducerAbility a) => a switch
    {
        ProducerAbility.Switching => "switching",
        ProducerAbility.Graphics => "graphics",
        ProducerAbility.Audio => "audio",
        ProducerAbility.Cameras => "cameras",
        ProducerAbility.Scorekeeper => "scorekeeper",
        ProducerAbility.Commercials => "commercials",
        _ => "replays"
    };

    /// <summary>
    /// Walks All in declaration order and returns the first family whose Raw id equals raw exactly,
    /// with an ordinal, case-sensitive match, so "Graphics" or " audio" return null. The cast to
    /// the nullable type makes FirstOrDefault return null on a miss. Without it, a miss would come
    /// back as the enum's zero value, indistinguishable from a real match.
    /// </summary>
    public static ProducerAbility? Parse(string raw) => All.Cast<ProducerAbility?>()
        .FirstOrDefault(a => a!.Value.Raw() == raw);

    /// <summary>
    /// Localized display name, looked up through L10n on every call. Replays, and any value not
    /// listed above, falls to the last arm.
    /// </summary>
    public static string Title(this ProducerAbility a) => a switch
    {
        ProducerAbility.Switching => L10n.Get("Camera Switching"),
        ProducerAbility.Graphics => L10n.Get("Graphics"),
        ProducerAbility.Audio => L10n.Get("Audio"),
        ProducerAbility.Cameras => L10n.Get("Camera Control"),
        ProducerAbility.Scorekeeper => L10n.Get("Scorekeeper"),
        ProducerAbility.Commercials => L10n.Get("Commercial Management"),
        _ => L10n.Get("Replay Management")
    };

    /// <summary>
    /// One-line localized summary meant to accompany Title. As in Title, the last arm covers
    /// Replays.
    /// </summary>
    public static string Detail(this ProducerAbility a) => a switch
    {
        ProducerAbility.Switching => L10n.Get("Scenes, overlays, AutoSwitcher zone awareness and music awareness"),
        ProducerAbility.Graphics => L10n.Get("Overlays, scenes, filters and effects"),
        ProducerAbility.Audio => L10n.Get("Levels, mutes and audio effects"),
        ProducerAbility.Cameras => L10n.Get("PTZ (motorized and digital), camera actions, picture adjustments, zones and presets"),
        ProducerAbility.Scorekeeper => L10n.Get("Score, clock, scorebug, game graphics, sound pads and replay marking"),
        ProducerAbility.Commercials => L10n.Get("Commercials, breaks and halftime"),
        _ => L10n.Get("Marking, compiling and managing saved replays")
    };

    /// <summary>
    /// Returns the table's own set for the family, not a copy, so every caller sees the same
    /// instance. A value with no entry in MethodTable would make the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    public static IReadOnlySet<string> Methods(this ProducerAbility a) => MethodTable[a];

    // Migrates stored ability strings onto the current families. The legacy "sports"
    // value expands to Scorekeeper, Commercials and Replays; unknown values are dropped.
    public static HashSet<ProducerAbility> Migrated(IEnumerable<string> raw)
    {
        // A set, so a family named twice, or reached both directly and through "sports", appears
        // only once. Empty input gives an empty set.
        var result = new HashSet<ProducerAbility>();
        // Only which values occur matters to the result, not their order.
        foreach (var value in raw)
        {
            // The legacy id is checked before Parse because no current family's Raw value is
            // "sports". Parse alone would return null for it, and the value would be dropped.
            if (value == "sports")
            {
                // UnionWith adds the three families without duplicating any already present.
                result.UnionWith(new[] { ProducerAbility.Scorekeeper, ProducerAbility.Commercials, ProducerAbility.Replays });
                // Moves to the next value, since "sports" has been fully handled and would only
                // parse to null.
                continue;
            }

            // For example, ["graphics", "sports", "audio", "Audio"] yields Graphics, then
            // Scorekeeper, Commercials and Replays, then Audio. "Audio" fails the case-sensitive
            // match and is silently dropped.
            if (Parse(value) is { } ability) result.Add(ability);
        }

        return result;
    }

    // Role presets, stored as raw strings.
    public static string Raw(this ProducerRole r) => r switch
    {
        ProducerRole.Senior => "senior",
        ProducerRole.Junior => "junior",
        _ => "custom"
    };

    /// <summary>
    /// Exact, case-sensitive match against the three ids that Raw writes. Any other string returns
    /// null rather than falling back to a role.
    /// </summary>
    public static ProducerRole? ParseRole(string raw) => raw switch
    {
        "senior" => ProducerRole.Senior,
        "junior" => ProducerRole.Junior,
        "custom" => ProducerRole.Custom,
        _ => null
    };

    /// <summary>
    /// Localized label for the role preset, with Custom also serving as the fallback arm.
    /// </summary>
    public static string Title(this ProducerRole r) => r switch
    {
        ProducerRole.Senior => L10n.Get("Sr. Producer"),
        ProducerRole.Junior => L10n.Get("Jr. Producer"),
        _ => L10n.Get("Custom")
    };

    // The abilities a role starts with: Senior gets every ability, Junior the Graphics,
    // Scorekeeper and Replays subset, Custom none.
    public static HashSet<ProducerAbility> Preset(this ProducerRole r) => r switch
    {
        ProducerRole.Senior => new HashSet<ProducerAbility>(All),
        ProducerRole.Junior => new HashSet<ProducerAbility>
        {
            ProducerAbility.Graphics, ProducerAbility.Scorekeeper, ProducerAbility.Replays
        },
        _ => new HashSet<ProducerAbility>()
    };

    // A lead is a Senior producer that also holds every ability.
    public static bool IsLead(ProducerRole role, IReadOnlySet<ProducerAbility> abilities)
        => role == ProducerRole.Senior && All.All(abilities.Contains);
}
