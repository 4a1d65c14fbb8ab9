using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>The sentences the booth reports when one of its devices cannot be used.</summary>
public static class BoothProblems
{
    public static string OutputMissing(string name) =>
        L10n.Get("The booth output \"%@\" is not connected.", name);

    public static string OutputCannotOpen(string name) =>
        L10n.Get("The booth output \"%@\" could not be opened.", name);

    public static string OutputCannotStart(string error) =>
        L10n.Get("The booth output could not start: %@", error);

    public static string TalkbackMissing(string name) =>
        L10n.Get("The talkback microphone \"%@\" is not connected.", name);

    public static string TalkbackCannotOpen(string name) =>
        L10n.Get("The talkback microphone \"%@\" could not be opened.", name);

    public static string TalkbackCannotStart(string error) =>
        L10n.Get("The talkback microphone could not start: %@", error);
}

/// <summary>The booth side of the commentator: one switch, a level per channel, and what the
/// remote's buttons and the windows do with them.</summary>
public sealed class CommentaryController
{
    private readonly IBoothAudio _booth;
    private readonly Func<SportsCommentarySettings> _settings;

    public CommentaryController(IBoothAudio booth, Func<SportsCommentarySettings> settings)
    {
        _booth = booth;
        _settings = settings;
    }

    /// <summary>Whether the switch is on.</summary>
    public bool IsTalking { get; private set; }

    /// <summary>What the commentator is told when the booth's programme could not be fed out. Null while
    /// it is on, and while there is no output chosen at all.</summary>
    public string? BoothProblem { get; private set; }

    public bool BoothIsOn => _booth.IsRunning;

    /// <summary>Fired only when the switch changes.</summary>
    public event Action<bool>? TalkingChanged;

    /// <summary>Opens or closes the booth output to what is wanted now, restarting it when a device
    /// changed or it is not running.</summary>
    public void Sync(bool sportsScoreboardUnlocked)
    {
        var current = _settings();
        // The booth runs only while unlocked and with an output named. A missing talkback input is
        // passed on as null and does not stop it.
        if (sportsScoreboardUnlocked && current.BoothOutputName is { } booth)
        {
            // A running booth on the same devices is left alone, and BoothProblem keeps whatever
            // the last start reported.
            if (_booth.OutputName != booth
                || _booth.InputName != current.TalkbackInputName
                || !_booth.IsRunning)
            {
                // Whatever Start returns is what the commentator is shown.
                BoothProblem = _booth.Start(
                    booth,
                    current.TalkbackInputName,
                    current.BoothMaxPendingBuffers);
            }
        }
        else
        {
            // This is called even when nothing runs. The problem is cleared because having no
            // output is not reported as one.
            _booth.Stop();
            BoothProblem = null;
        }

        // Levels are pushed on every sync, so a level edit takes effect without toggling the
        // switch.
        ApplyLevels();
    }

    /// <summary>What turns the talking microphone on and off. The programme follows it through
    /// <see cref="ApplyLevels"/>, and only when it changes.</summary>
    public void SetTalking(bool on)
    {
        // Repeating the current state fires no event and pushes no levels.
        if (IsTalking == on)
        {
            return;
        }

        IsTalking = on;
        // The booth's gate flips before listeners hear of it, and the duck follows in ApplyLevels.
        _booth.SetTalking(on);
        TalkingChanged?.Invoke(on);
        ApplyLevels();
    }

    /// <summary>Applies the booth's two levels; the switch decides how much the programme is ducked.</summary>
    private void ApplyLevels()
    {
        var current = _settings();
        _booth.SetLevels(
            SportsCommentarySettings.BoothProgramGain(
                current.BoothProgramLevel,
                IsTalking,
                current.TalkbackDuckDB),
            (float)Math.Max(0, Math.Min(1, current.TalkbackLevel)));
    }
}
