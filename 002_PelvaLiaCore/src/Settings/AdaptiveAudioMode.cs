namespace PelvaLia.Core.Settings;

/// <summary>
/// How far Adaptive Audio may move a setting from its analysed baseline; the limits are in
/// <c>AdaptiveAudioModeInfo</c>.
/// </summary>
public enum AdaptiveAudioMode
{
    Off,
    Conservative,
    Normal,
    Strong,
}
