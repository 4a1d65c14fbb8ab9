using PelvaLia.Core.Localization;
using PelvaLia.Core.Updates;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// Settings > General > Updates, where the direct-download copy checks for updates.
///
/// The window: How Often (Every launch / Daily / Weekly), Check Now, a
/// status line, and — when a newer build is out — the version and its notes with
/// Download and Skip This Version.
/// </summary>
public sealed class DirectUpdateSettingsViewModel
{
    public DirectUpdateSettingsViewModel(DirectUpdateService updates)
    {
        Updates = updates;
    }

    public DirectUpdateService Updates { get; }

    public string Title => L10n.Get("Updates");

    /// <summary>This copy's own version, so a report and the manifest can be lined up.</summary>
    public string ThisCopy => $"{Updates.CurrentVersion} ({Updates.CurrentBuild})";

    /// <summary>
    /// Hours between checks: 0 checks on every launch, 24 daily, 168 weekly.
    /// </summary>
    public static readonly IReadOnlyList<double> Intervals = [0, 24, 168];

    /// <summary>
    /// Any value other than 0 or 168 is named Daily.
    /// </summary>
    public static string IntervalName(double hours) => hours switch
    {
        0 => L10n.Get("Every launch"),
        168 => L10n.Get("Weekly"),
        _ => L10n.Get("Daily"),
    };

    public double Interval
    {
        // Shows the option nearest the stored hours, and ties go to the earlier option because
        // OrderBy is stable. So 30 and 96 show Daily, and 120 shows Weekly. The setter stores the
        // raw value.
        get => Intervals.OrderBy(i => Math.Abs(i - Updates.CheckIntervalHours)).First();
        set => Updates.CheckIntervalHours = value;
    }

    public bool IsChecking { get; private set; }
    /// <summary>
    /// No check can start while one is running or when no feed is configured.
    /// </summary>
    public bool CanCheck => !IsChecking && Updates.IsConfigured;

    /// <summary>
    /// Asks the feed now. Awaits the check so IsChecking clears when it finishes.
    /// </summary>
    public async Task CheckNowAsync()
    {
        // Set before awaiting, and the finally block clears it even when the check throws. With
        // ConfigureAwait(false), the clearing may run off the caller's thread.
        IsChecking = true;
        try { await Updates.CheckNowAsync().ConfigureAwait(false); }
        finally { IsChecking = false; }
    }

    /// <summary>What the window shows under the button, and how to colour it.</summary>
    public (string Text, Tone Tone) Status => Updates.State.Kind switch
    {
        DirectUpdateStateKind.Checking => (L10n.Get("Looking…"), Tone.Secondary),
        DirectUpdateStateKind.UpToDate => (L10n.Get("This is the newest version."), Tone.Good),
        DirectUpdateStateKind.NeedsNewerSystem => (L10n.Get("A newer PelvaLia is available, but it needs Windows %@ or later.", Updates.State.Detail ?? ""), Tone.Warning),
        DirectUpdateStateKind.Available => (L10n.Get("Version %@ is available.", Updates.State.Manifest?.Version ?? ""), Tone.Accent),
        DirectUpdateStateKind.Failed => (Updates.State.Detail ?? "", Tone.Warning),
        _ => ("", Tone.None),
    };

    /// <summary>Release notes of a newer, offered build; null when there is nothing to show.</summary>
    public string? ReleaseNotes => Updates.State.Kind == DirectUpdateStateKind.Available
        ? Updates.State.Manifest?.ReleaseNotes is { Length: > 0 } notes ? notes : null
        : null;

    /// <summary>Whether the Download / Skip pair is showing.</summary>
    public bool ShowsDownload => Updates.State.Kind == DirectUpdateStateKind.Available;

    public void Download()
    {
        // Acts on any manifest in the state, whatever its kind, and does nothing without one. Skip
        // behaves the same way.
        if (Updates.State.Manifest is { } m) Updates.OpenDownload(m);
    }

    public void Skip()
    {
        if (Updates.State.Manifest is { } m) Updates.Skip(m);
    }

    public string NotConfiguredText => L10n.Get(
        "No update address is set, so this copy will not look for updates.");

    public string AddressLabel => L10n.Get("Update address");

    public string Address
    {
        get => Updates.EnteredFeedUrl;
        set => Updates.FeedUrl = value;
    }

    public string AddressPlaceholder => "https://downloads.example/pelvalia/windows/latest.json";

    public string AddressHelp => L10n.Get(
        "The https address of the update manifest. Set by whoever publishes the "
        + "direct download; leave it blank to use the PelvaLia feed.");

    /// <summary>One line to show at launch when a newer build is available, or null to stay quiet.</summary>
    public static string? LaunchNotice(DirectUpdateState state) =>
        state.Kind == DirectUpdateStateKind.Available && state.Manifest is { } m
            ? L10n.Get("PelvaLia %@ is available. Settings > General > Updates.", m.Version)
            : null;

    /// <summary>
    /// Tells the view how to colour the status line; the view maps each tone to a colour.
    /// </summary>
    public enum Tone { None, Secondary, Good, Warning, Accent }
}
