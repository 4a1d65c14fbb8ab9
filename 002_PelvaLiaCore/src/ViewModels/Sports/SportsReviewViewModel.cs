using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

// Plain rows and buttons for the review view.
public sealed record ReviewerRow(Guid DeviceId, string Name, string Detail, bool Mirrored);
public sealed record ReviewLogRow(string Caller, string Result, string Seconds, string? FramePath, string? FrameLabel);
public sealed record ReviewRulingButton(string Id, string Title, string Help);

// The review view's texts, buttons and actions, read from the studio's play review
// controller.
public sealed class SportsReviewViewModel
{
    private readonly Studio _studio;

    public SportsReviewViewModel(Studio studio) => _studio = studio;

    private PlayReviewController? Review => _studio.SportsReview;
    /// <summary>
    /// A monotonic clock, so review countdowns do not jump when the wall clock is changed.
    /// </summary>
    private double Now => _studio.Clock.Monotonic.TotalSeconds;

    // Whether this scorebug's sport can call reviews at all.
    public bool IsAttached => Review is not null;

    public bool IsActive => Review?.IsActive is true;

    // Whether anything here changes on its own: the running clock, the countdown before
    // a review ends itself.
    public bool NeedsTick => Review?.NeedsTick is true;

    public void Housekeep() => Review?.Housekeep();

    // "Referee 1 · 1:12", the ruling shown, the challenges left, or the official-only line.
    public string Summary
    {
        get
        {
            var r = Review;
            if (r is null) return L10n.Get("Official reviews only");
            // A running review outranks a shown ruling. The ruling title only appears once no
            // review is current.
            if (r.Current is { } active)
            {
                var text = active.CallerName + " · " + PlayReviewClock.Text(active.ClockRemaining(Now));
                return r.IsOnProgram ? text + L10n.Get(" · on program") : text;
            }
            if (r.CurrentRuling is { } shown) return Capitalized(shown.Title);
            if (!r.Rules().HasTeamChallenges) return L10n.Get("Official reviews only");
            var board = _studio.SportsScoreboardSettings;
            // A side with no known count shows 0 challenges.
            return L10n.Get("Challenges: %@ %lld · %@ %lld",
                board.FirstShortName, r.Remaining(ScoreSide.First) ?? 0,
                board.SecondShortName, r.Remaining(ScoreSide.Second) ?? 0);
        }
    }

    // A title with its first letter capital and the rest lower case.
    private static string Capitalized(string text)
        => text.Length == 0
            ? text
            : char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..].ToLower(CultureInfo.CurrentCulture);

    // The two challenge buttons, in home-then-away order, with what each says when refused.
    public IReadOnlyList<ReviewChallengeButton> Challenges
    {
        get
        {
            var r = Review;
            // Boards without team challenges get no challenge buttons at all, only the official
            // review.
            if (r is null || !r.Rules().HasTeamChallenges) return Array.Empty<ReviewChallengeButton>();
            var list = new List<ReviewChallengeButton>();
            foreach (var side in new[] { ScoreSide.First, ScoreSide.Second })
            {
                // A refused side gets a disabled button whose help line is the refusal text.
                // Otherwise the button is enabled unless a start is under way.
                var why = r.RefusalText(side);
                list.Add(new ReviewChallengeButton(
                    side,
                    L10n.Get("%@ Challenge", r.CallerName(PlayReviewCaller.Team(side))),
                    L10n.Get("%lld left", r.Remaining(side) ?? 0),
                    why is null && !IsStarting,
                    why ?? L10n.Get("Send this play to the Review Stations")));
            }
            return list;
        }
    }

    // Every board offers an official review.
    public string OfficialLabel => L10n.Get("Official Review");
    public string OfficialHelp => L10n.Get("The officials review the play; no challenge is counted");

    public bool CanStart => IsAttached && !IsActive && !IsStarting;

    // A start can take a while, so the buttons stay off until it finishes; a second tap
    // would otherwise call the same play twice.
    public bool IsStarting { get; private set; }

    public async Task<string?> StartAsync(PlayReviewCaller caller)
    {
        var r = Review;
        if (r is null || IsStarting) return null;
        IsStarting = true;
        // The finally clears the flag even when the start throws, so a failed start does not leave
        // the buttons off for good.
        try { return await r.StartAsync(caller); }
        finally { IsStarting = false; }
    }

    // The controller's last problem line, if any.
    public string? ProblemLine => Review?.LastProblem;

    // The controller's review log as rows.
    public IReadOnlyList<ReviewLogRow> Log => Review?.Log
        .Select(e => new ReviewLogRow(
            e.CallerName,
            e.Ruling?.Title ?? L10n.Get("Called off"),
            L10n.Get("%lld s", (int)Math.Round(e.Seconds)),
            e.FramePath,
            e.FramePath is null
                ? null
                : L10n.Get("Open the final frame%@", e.FinalAngleName is { } name ? " (" + name + ")" : "")))
        .ToList() ?? new List<ReviewLogRow>();

    public string? CallerName => Review?.Current?.CallerName;

    // The review's countdown, or empty when no review is running.
    public string ClockText
    {
        get
        {
            var active = Review?.Current;
            return active is null ? "" : PlayReviewClock.Text(active.ClockRemaining(Now));
        }
    }

    public bool ClockExpired => Review?.Current?.ClockExpired(Now) is true;

    public string ClockHelp
    {
        get
        {
            var active = Review?.Current;
            // With no running review the help line is empty, like the clock text.
            if (active is null) return "";
            return active.ClockStarted
                ? active.ClockExpired(Now)
                    ? L10n.Get("The review clock has run out")
                    : L10n.Get("Time left for the officials")
                : L10n.Get("The clock starts when the officials have every angle");
        }
    }

    // What the review is doing before its clock starts, or null once the clock runs.
    // Angle `n of m` while writing; otherwise the proxies' progress or the sending line.
    public string? StepLine
    {
        get
        {
            var active = Review?.Current;
            if (active is null) return null;
            // The writing stage is checked before the clock, so while angles are still being
            // written this line always wins.
            if (active.CurrentStage is PlayReviewController.Stage.Writing writing)
            {
                // The angle being written is shown 1-based, capped at the total, so Done 2 of 3
                // reads "3 of 3" and so does Done 3 of 3.
                var n = Math.Min(writing.Done + 1, writing.Total);
                return L10n.Get("Writing angle %lld of %lld — the clock starts when the officials have every angle", n, writing.Total);
            }
            if (active.ClockStarted) return null;
            return active.ProxiesStarted
                ? L10n.Get("Preparing for the tablets: %lld of %lld angles — the clock starts when a Review Station has every angle",
                    active.ProxiesMade, active.Angles.Count)
                : L10n.Get("Sending to the Review Stations — the clock starts when one has every angle");
        }
    }

    // Whether the referees' view is on program.
    public bool IsOnProgram => Review?.IsOnProgram is true;

    public string PutOnProgramLabel
        => IsOnProgram ? L10n.Get("Take Off Program") : L10n.Get("Put on Program");

    // One help line serves both states: which way a tap sends the referees' view.
    public string PutOnProgramHelp
        => IsOnProgram ? L10n.Get("Return program to live") : L10n.Get("Show the referees' view full screen on program");

    public void ToggleProgram()
    {
        var r = Review;
        if (r is null) return;
        // The controller's state decides the direction, so a tap always flips whatever is on
        // program now.
        if (r.IsOnProgram) r.TakeOffProgram();
        else r.PutOnProgram();
    }

    // One row for each device that has joined the running review, sorted by name, marked
    // with whether it is the mirrored one, and with how far along it is. Rows are built
    // fresh each pass.
    public IReadOnlyList<ReviewerRow> Reviewers
    {
        get
        {
            var r = Review;
            // With no running review the list is empty, even if devices are still connected.
            if (r is not { Current: { } active }) return Array.Empty<ReviewerRow>();
            var rows = new List<ReviewerRow>();
            // Names are sorted by current culture with case ignored, so "alice" and "Alice" sit
            // together.
            foreach (var reviewer in r.Reviewers.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                rows.Add(new ReviewerRow(reviewer.DeviceId, reviewer.Name,
                    Detail(r, active, reviewer),
                    r.MirroredDeviceId == reviewer.DeviceId));
            return rows;
        }
    }

    private string Detail(PlayReviewController r, PlayReviewController.Active active, PlayReviewReviewer reviewer)
    {
        // Quiet is checked first, so a stalled device reads "not responding" even part-way through
        // receiving angles.
        if (r.IsQuiet(reviewer)) return L10n.Get("not responding");
        // A device still receiving angles shows a count such as "2/4 angles".
        if (reviewer.AnglesReceived.Count < active.Angles.Count)
            return $"{reviewer.AnglesReceived.Count}/{active.Angles.Count} {L10n.Get("Angles").ToLower(CultureInfo.CurrentCulture)}";
        // A device with every angle but no reported state yet reads "ready".
        if (reviewer.LastState is not { } state) return L10n.Get("ready");
        // A multi-angle layout shows its numeric enum value, as in "4-up". A single layout shows
        // the focused angle's camera name, or the 1-based index when no angle matches, so
        // FocusedAngle 0 reads "1".
        var view = state.Layout != PlayReviewLayout.Single
            ? $"{(int)state.Layout}-up"
            : active.Angles.FirstOrDefault(a => a.Index == state.FocusedAngle)?.CameraName ?? (state.FocusedAngle + 1).ToString(CultureInfo.InvariantCulture);
        // Zero or negative rates read "paused". Rates below 0.99 keep one decimal, so 0.5 reads
        // "0.5×". Any rate from 0.99 up reads "1×".
        var speed = state.Rate > 0
            ? (state.Rate < 0.99 ? state.Rate.ToString("0.#", CultureInfo.InvariantCulture) + "×" : "1×")
            : L10n.Get("paused");
        return $"{view} · {state.Time.ToString("0.0", CultureInfo.InvariantCulture)} s · {speed}";
    }

    public string NoStationText => L10n.Get("No Review Station is connected. Allow one from a tablet's tile › Sports › Allow Review Station.");

    public void Mirror(Guid deviceId) => Review?.Mirror(deviceId);

    // The ruling buttons, one per ruling the rules have, each saying whether it changes
    // the call or lets it hold.
    public IReadOnlyList<ReviewRulingButton> Rulings => Review?.Rules().Rulings
        .Select(r => new ReviewRulingButton(
            r.Id,
            r.Title,
            r.Outcome == PlayReviewOutcome.Overturned ? L10n.Get("Rule: the call is changed") : L10n.Get("Rule: the call holds")))
        .ToList() ?? new List<ReviewRulingButton>();

    public string? Rule(string id) => Review?.Rule(id);

    // Ends the review without a ruling.
    public string CallOffLabel => L10n.Get("Call Off Review");
    public string CallOffHelp => L10n.Get("End the review with no ruling; no challenge is counted");

    public void CallOff() => Review?.Cancel();

    // The mirror of the tablet view rendered at the given size, or null when there is
    // nothing to render.
    public byte[]? MirrorFrame(int width, int height) => Review?.PcMirror?.Render(width, height);

    public string OnProgramBadge => L10n.Get("ON PROGRAM");
}
