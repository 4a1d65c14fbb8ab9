using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Captions;

/// <summary>
/// Shared wording for the Live Captions status: its title, the reason behind it,
/// the action label, and whether it needs attention.
/// </summary>
public static class CaptionsStatus
{
    /// <summary>
    /// Any state not named here reads as stopped. The chosen text is looked up through L10n.
    /// </summary>
    public static string Title(CaptionsRunState s) => L10n.Get(s switch
    {
        CaptionsRunState.PermissionDenied => "Live Captions: permissions needed",
        CaptionsRunState.Error => "Live Captions: error",
        CaptionsRunState.Running => "Live Captions: listening",
        CaptionsRunState.Starting => "Live Captions: starting",
        _ => "Live Captions: stopped",
    });

    /// <summary><paramref name="error"/> is only meaningful for <see cref="CaptionsRunState.Error"/>.</summary>
    public static string Reason(CaptionsRunState s, string? error = null) => s switch
    {
        CaptionsRunState.PermissionDenied => L10n.Get("Speech-recognition permission is denied. Grant it in System Settings → Privacy & Security → Speech Recognition."),
        CaptionsRunState.Error => L10n.Get("The captions engine reported an error: %@", error ?? ""),
        CaptionsRunState.Running => L10n.Get("Live Captions is running."),
        CaptionsRunState.Starting => L10n.Get("Live Captions is starting up."),
        _ => L10n.Get("Live Captions is stopped — either the engine hasn't been started, or it stopped on its own."),
    };

    /// <summary>
    /// Running and Starting share "Restart", and any state not named here offers "Turn On". Unlike
    /// Title and Reason, these labels are returned without an L10n lookup.
    /// </summary>
    public static string Action(CaptionsRunState s) => s switch
    {
        CaptionsRunState.PermissionDenied => "Open System Settings",
        CaptionsRunState.Error => "Try Restarting",
        CaptionsRunState.Running or CaptionsRunState.Starting => "Restart",
        _ => "Turn On",
    };

    /// <summary>Anything but Running/Starting is an action-needed state worth flagging.</summary>
    public static bool IsUnhealthy(CaptionsRunState s) => s is not (CaptionsRunState.Running or CaptionsRunState.Starting);
}
