using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// One source in the mix, as the audio panel shows it.
/// </summary>
public sealed class AudioRowViewModel
{
    public string Subtitle { get; set; } = "";
    public float Gain { get; set; } = 1f;

    public AudioRowViewModel(string key, AudioRowKind kind, string name)
    {
        Key = key;
        Kind = kind;
        Name = name;
    }
    public string Key { get; }
    public AudioRowKind Kind { get; }
    public string Name { get; set; }
    public Guid? SourceId { get; init; }

    /// <summary>
    /// True for the desk-feed inputs (hardware and named inputs).
    /// </summary>
    public bool IsPrimary => Kind is AudioRowKind.HardwareInput or AudioRowKind.NamedInput;
    /// <summary>
    /// State reflects a change here only from the next SetLevels call, since State is computed
    /// nowhere else.
    /// </summary>
    public bool IsMuted { get; set; }

    /// <summary>
    /// App audio and the video overlay offer no mute control of their own.
    /// </summary>
    public bool CanMute => Kind is not AudioRowKind.AppAudio
        && Kind is not AudioRowKind.VideoOverlay;
    // ----- per-frame -----

    /// <summary>Level from the render thread, read where the frame was drawn.</summary>
    public float Level { get; private set; }
    /// <summary>Peak hold, same.</summary>
    public float Peak { get; private set; }

    /// <summary>
    /// Whether sound is flowing through this row; a muted row, or an app-audio
    /// row with no app chosen, reads as muted.
    /// </summary>
    public RowFlowState State { get; private set; }
    /// <summary>
    /// Whether this row turns away to the muted-rows strip — only a
    /// non-primary source, and only when muted.
    /// </summary>
    public bool CondensesWhenMuted => IsMuted && !IsPrimary;
    // ----- per-source audio settings -----

    /// <summary>Role of this hardware-style input row's audio track.</summary>
    public AudioSourceRole? Role { get; set; }
    /// <summary>App-audio rows only.</summary>
    public bool  NoAppChosen { get; set; }
    // ----- updated per frame -----

    /// <summary>
    /// Called by the UI's frame pump with the level/peak pair the render
    /// thread's meter handed over.
    /// </summary>
    public void SetLevels(float level, float peak,
                          bool engineRunning)
    {
        Level = level;
        Peak  = peak;
        // Muted wins over everything, and an app-audio row with no app chosen reads as muted even
        // when IsMuted is false; otherwise Flowing only while the engine runs, else Idle.
        State = IsMuted || (Kind == AudioRowKind.AppAudio && NoAppChosen)
            ? RowFlowState.Muted
            : engineRunning ? RowFlowState.Flowing : RowFlowState.Idle;
    }
    // ----- pure presentation -----

    /// <summary>
    /// The row's glyph — a pure function of its Kind.
    /// </summary>
    public string Icon => Kind switch
    {
        AudioRowKind.HardwareInput or AudioRowKind.NamedInput => "\uE720",
        AudioRowKind.NdiCamera        => "\uE714",
        AudioRowKind.CompanionCamera  => "\uE8EA",
        AudioRowKind.LocalCamera      => "\uE722",
        AudioRowKind.AppAudio         => "\uE7F4",
        _                            => "\uE8B2",
    };

    /// <summary>
    /// Names the action the button takes, not the current state: a muted row shows "Unmute".
    /// </summary>
    public string MuteWord => L10n.Get(IsMuted ? "Unmute" : "Mute");

    public string MuteTooltip => IsMuted
        ? L10n.Get("Let this source back into the mix. It will start being heard in the recording, the stream and the captions again as soon as you click.")
        : L10n.Get("Stop this source reaching the mix. Nothing from it will be in the recording, the stream or the captions until you unmute it — its level control is left exactly where it is.");

    public string NodeTooltip
    {
        get
        {
            // The muted text takes priority over every kind-specific text below.
            if (IsMuted)
                return L10n.Get(
                    "%@ is muted: nothing from it is reaching the recording, the stream or the captions. Press Unmute to let it through again. Click to change its level and see the rest of its settings.",
                    Name);

            // The default arm covers the camera kinds and any other kind not listed here.
            return Kind switch
            {
                AudioRowKind.HardwareInput or AudioRowKind.NamedInput => L10n.Get(
                    "The sound coming in from your desk or microphone. This is usually the one that matters most — if this is silent, the service is silent. Click it to change its level, choose the device, and say what should happen if it is unplugged mid-service."),
                AudioRowKind.AppAudio => L10n.Get(
                    "Another app on this Mac, mixed in alongside the desk feed — a video you are playing, a backing track, a call. Choose the app here; its sound then joins the mix like any other source. Click the row to change its level and see the rest of its settings."),
                AudioRowKind.VideoOverlay => L10n.Get(
                    "The soundtrack of whatever video overlay is playing. It follows the main mix level."),
                _ => L10n.Get(
                    "Sound arriving with this camera's picture. Cameras often carry room noise you do not want under the desk feed, so this has its own level and its own mute. Click to change its level and see the rest of its settings."),
            };
        }
    }

    /// <summary>
    /// For example, a Level of 0.42 reads "Level 42 percent". Math.Round rounds midpoints to even,
    /// so 0.125 gives 12, and a Level above 1 reads over 100.
    /// </summary>
    public string MeterAccessibility => IsMuted
        ? L10n.Get("Muted")
        : L10n.Get("Level %lld percent", (int)Math.Round(Level * 100));
}
