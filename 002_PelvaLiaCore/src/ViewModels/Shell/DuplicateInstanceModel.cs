/*
 * Supplies the localized title, message and button labels for the alert shown when another copy is
 * running. It also reads from preferences how long to wait for a quit.
 */
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Text and grace timeout for the duplicate-instance alert.</summary>
public static class DuplicateInstanceModel
{
    public const string GraceKey = "shell.duplicateQuitGraceSeconds";
    public const double DefaultGraceSeconds = 2.0;

    public static string Title => L10n.Get("Another copy of PelvaLia is already running");

    /// <summary>
    /// Other paths that differ only in letter case are listed once, one per line, in the first
    /// placeholder; this copy's path fills the second.
    /// </summary>
    public static string Message(IReadOnlyList<string> otherPaths, string thisPath) =>
        L10n.Get("Two copies can't share the companion-camera ports. Whichever copy starts second is invisible to the PelvaLia Companion App on your phones, and its NDI output won't register either.\n\nAlready running:\n%@\n\nThis copy:\n%@",
            string.Join("\n", otherPaths.Distinct(StringComparer.OrdinalIgnoreCase)), thisPath);

    public static string Label(DuplicateChoice c) => c switch
    {
        DuplicateChoice.QuitOther => L10n.Get("Quit the Other Copy"),
        DuplicateChoice.QuitThis => L10n.Get("Quit This Copy"),
        _ => L10n.Get("Run Both Anyway"),
    };

    /// <summary>
    /// A missing key yields two seconds, and stored values below 0.1 are raised to it, so 0 or -5
    /// give 100 ms.
    /// </summary>
    public static TimeSpan Grace(IPreferences prefs) =>
        TimeSpan.FromSeconds(Math.Max(0.1, prefs.GetDouble(GraceKey, DefaultGraceSeconds)));
}
