/*
 * Wraps a PtzController for one camera source and turns its calibration state and capability
 * profile into the labels, messages and progress values that a calibration menu and dialog show.
 * The controller owns the running probe and its step list. This class only reads them, and it
 * raises change notices when the controller signals that the steps changed. RunAsync is the one
 * path that starts a probe: it may take the outputs down through a caller-supplied delegate,
 * awaits the controller's probe, puts the outputs back in a finally block, and then sets the
 * result flags. Stop asks the controller to cancel, and Close clears the result flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Drives the guided camera calibration: warns first, stops the camera
/// outputs, runs every test, and reports which engine settings the camera
/// actually uses.
/// </summary>
public sealed partial class PtzCalibrationViewModel : ObservableObject
{
    private readonly PtzController _ptz;
    private readonly Func<string> _cameraName;

    public PtzCalibrationViewModel(PtzController ptz, Guid sourceId, Func<string>? cameraName = null)
    {
        _ptz = ptz;
        SourceId = sourceId;
        // The fallback lambda runs on every read of CameraName, so the name is looked up each time
        // rather than cached. It tries the capability source name first and falls back to the id's
        // string.
        _cameraName = cameraName ?? (() => ptz.CapabilitySourceName(sourceId) ?? sourceId.ToString());
        // Steps, Progress and StepLine are all derived from the controller's step list, so they
        // are renotified together whenever that list changes.
        ptz.CalibrationStepsChanged += () =>
        {
            OnPropertyChanged(nameof(Steps));
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(StepLine));
        };
    }

    public Guid SourceId { get; }

    /// <summary>Bring the outputs down before calibrating automatically (confirmed).</summary>
    public Func<Task>? TurnOutputsOff { get; set; }

    /// <summary>Put the outputs back when calibration ends, stops or fails.</summary>
    public Func<Task>? RestoreOutputs { get; set; }

    public string CameraName => _cameraName();
    /// <summary>
    /// Whether this camera has PTZ controls and a known capability source,
    /// so there is something to calibrate.
    /// </summary>
    public bool CanCalibrate =>
        _ptz.HasPtzControls(SourceId) && _ptz.CapabilitySourceName(SourceId) != null;
    /// <summary>True while this camera's calibration is being measured.</summary>
    public bool IsRunning => _ptz.ProbingSourceId == SourceId;

    /// <summary>
    /// Read live from the controller on each access. IsCalibrated needs a non-null profile whose
    /// IsUsable is true.
    /// </summary>
    public PtzCapabilityProfile? Profile => _ptz.Capability(SourceId);
    public bool IsCalibrated => Profile is { IsUsable: true };

    public string MenuLabel => IsRunning ? PtzText.Get("Stop Calibration") : PtzText.Get("Calibrate Camera…");

    public string MenuTooltip => IsRunning
        ? PtzText.Get("Stops the calibration. The camera returns to the framing it started from.")
        : !_ptz.HasPtzControls(SourceId)
            ? PtzText.Get("Only a PTZ camera can be calibrated — this camera can't pan or tilt.")
            : IsCalibrated
                ? PtzText.Get("This camera is already calibrated, for every profile. Asks before calibrating it again; the camera comes off program while it moves.")
                : PtzText.Get("Measures how this camera moves so Camera Actions can plan its moves. Asks first; the camera comes off program while it moves.");

    /// <summary>
    /// Whether the output engines must leave the program for this to work.
    /// Each is named on its own in the warning rather than blamed as a group.
    /// </summary>
    public bool NeedsNdiOff => _ptz.Studio.IsNdiOutputEnabled;
    public bool NeedsVirtualCameraOff => _ptz.Studio.IsVirtualCameraEnabled;
    public bool NeedsOutputsOff => NeedsNdiOff || NeedsVirtualCameraOff;

    /// <summary>
    /// Uses the profile's measured preset recall time when one exists, and otherwise the
    /// settle-timeout setting.
    /// </summary>
    public double EstimatedSeconds => PtzCapability.EstimatedSeconds(
        _ptz.Settings.Timing.CalibrationSlowTestSeconds,
        Profile?.PresetRecallSeconds ?? _ptz.Settings.Timing.ZoneSettleTimeoutSeconds);

    public string OfferTitle => IsCalibrated
        ? PtzText.Get("Calibrate this camera again?")
        : PtzText.Get("Calibrate this camera?");

    public string AcceptLabel
    {
        get
        {
            var verb = IsCalibrated ? PtzText.Get("Calibrate Again") : PtzText.Get("Calibrate");
            // For example, an already calibrated camera with NDI output on gets "Turn Off &
            // Calibrate Again".
            return NeedsOutputsOff ? PtzText.Get("Turn Off & %@", verb) : verb;
        }
    }

    public static string CancelLabel => PtzText.Get("Cancel");

    public string DeclinedMessage => PtzText.Get("%@ left uncalibrated. Calibrate it any time from its right-click menu.", CameraName);

    /// <summary>"about 3 minutes" / "about 45 seconds"</summary>
    private static string About(double seconds) => seconds >= 90
        ? PtzText.Get("about %lld minutes", Math.Max(2, (int)Math.Round(seconds / 60d)))
        : PtzText.Get("about %lld seconds", (int)Math.Round(seconds));

    public string OfferMessage
    {
        get
        {
            var parts = new List<string>();
            // A usable profile gets its date, verdict and one line per step. A null or unusable
            // profile gets the introductory explanation instead.
            switch (Profile)
            {
                case { IsUsable: true } p:
                    parts.Add(PtzText.Get("%@ was calibrated on %@, and every profile uses that calibration.",
                        CameraName, p.ProbedAt.LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture)));
                    var steps = PtzCapability.CalibrationReport(p);
                    parts.Add(PtzText.Get("Last report: %@", PtzText.Get(PtzCapability.CalibrationVerdict(steps))));
                    // Each line is the outcome glyph, the translated step name, and the step's
                    // detail as stored.
                    parts.AddRange(steps.Select(s => $"{Mark(s.Outcome)} {PtzText.Get(s.Name)}: {s.Detail}"));
                    parts.Add(PtzText.Get("Calibrating again measures it afresh and replaces it — worth doing if the camera has been moved, swapped or re-cabled. It comes off program while it moves."));
                    break;
                default:
                    parts.Add(PtzText.Get("Calibrating measures how %@ moves — how quickly it answers, the slowest speeds that still move it, and whether its presets land where they should — so Camera Actions can plan its moves. It comes off program while it moves.", CameraName));
                    break;
            }
            if (!NeedsOutputsOff)
            {
                // About switches to whole minutes from 90 seconds up and never goes below 2. For
                // example, 90 s gives 1.5, which rounds to 2 minutes; 200 s gives 3 minutes; 45 s
                // stays 45 seconds.
                parts.Add(PtzText.Get("It takes %@, and you can stop it at any point.", About(EstimatedSeconds)));
            }
            else
            {
                // This branch is reached only when at least one flag is set, so the last choice
                // means only the Virtual Camera is on.
                var which = NeedsNdiOff && NeedsVirtualCameraOff ? PtzText.Get("NDI Output and the Virtual Camera")
                    : NeedsNdiOff ? PtzText.Get("NDI Output") : PtzText.Get("the Virtual Camera");
                parts.Add(PtzText.Get("The camera only moves for this with PelvaLia's outputs off, so %@ must come down for %@. PelvaLia turns them/it back on the moment the scan finishes, and you can stop it at any point.", which, About(EstimatedSeconds)));
            }
            return string.Join("\n\n", parts);
        }
    }

    /// <summary>
    /// Any other outcome, such as Pending or Running, shows a dash.
    /// </summary>
    public static string Mark(CalibrationOutcome o) => o switch
    {
        CalibrationOutcome.Passed => "✓",
        CalibrationOutcome.Limited => "⚠",
        CalibrationOutcome.Failed => "✗",
        _ => "–",
    };

    public IReadOnlyList<CalibrationStep> Steps => _ptz.CalibrationSteps;

    public string Title => DidFail ? PtzText.Get("%@ not calibrated", CameraName)
        : IsFinished ? PtzText.Get("%@ calibrated", CameraName) : PtzText.Get("Calibrating %@", CameraName);

    /// <summary>0–1 across the whole report, for the progress bar.</summary>
    public double Progress
    {
        get
        {
            var steps = Steps;
            // Counts the steps that are neither pending nor running. For example, 8 steps with 3
            // done and 1 running gives 3/8 = 0.375. An empty list returns 0 rather than dividing
            // by zero.
            return steps.Count == 0 ? 0 : steps.Count(s => s.Outcome is not (CalibrationOutcome.Pending or CalibrationOutcome.Running)) / (double)steps.Count;
        }
    }

    public string StepLine
    {
        get
        {
            var steps = Steps;
            var current = steps.FirstOrDefault(s => s.Outcome == CalibrationOutcome.Running);
            // Id is shown plus one, so a running step with Id 2 out of 8 reads "Test 3 of 8". When
            // no step is running, for example before the first test starts, the line is empty.
            return current is null ? "" : PtzText.Get("Test %lld of %lld · %@", current.Id + 1, steps.Count, PtzText.Get(current.Name));
        }
    }

    public string Verdict => Steps.Count == 0 ? "" : PtzText.Get(PtzCapability.CalibrationVerdict(Steps));

    /// <summary>
    /// Pending steps show "Not run" in place of their detail.
    /// </summary>
    public string StepDetail(CalibrationStep s) => s.Outcome == CalibrationOutcome.Pending ? PtzText.Get("Not run") : s.Detail;

    public static string StopTooltip => PtzText.Get("Stops the camera, returns it to where it started, and puts the outputs back.");

    /// <summary>
    /// The toolkit generates IsFinished, DidFail and StatusLine properties from these fields, and
    /// each one raises its own change notice.
    /// </summary>
    [ObservableProperty] private bool _isFinished;
    [ObservableProperty] private bool _didFail;
    [ObservableProperty] private string _statusLine = "";

    /// <summary>Run the calibration; returns the finished profile, or null if it did not finish.</summary>
    public async Task<PtzCapabilityProfile?> RunAsync(CancellationToken ct = default)
    {
        // Refuses to start when there is nothing to calibrate or this camera is already probing.
        // It returns null without touching the flags.
        if (!CanCalibrate || IsRunning) return null;
        IsFinished = false;
        DidFail = false;
        // Records whether this run itself took the outputs down, so only that case restores them.
        // Without a TurnOutputsOff delegate, the probe runs with the outputs left as they are.
        bool brought = NeedsOutputsOff && TurnOutputsOff is not null;
        if (brought) await TurnOutputsOff!().ConfigureAwait(false);
        PtzCapabilityProfile? profile = null;
        try
        {
            profile = await _ptz.ProbeCapabilityAsync(SourceId, operatorRequested: true, ct).ConfigureAwait(false);
        }
        finally
        {
            // However it ends - finished, stopped, or thrown - the outputs come
            // back exactly as they were.
            if (brought && RestoreOutputs is not null) await RestoreOutputs().ConfigureAwait(false);
        }
        // A null profile counts as a failure. If the probe throws, the exception leaves after the
        // finally block, and IsFinished and DidFail keep the false values set above.
        DidFail = profile is null;
        IsFinished = true;
        StatusLine = brought ? PtzText.Get("NDI Output back on.") : DidFail ? PtzText.Get("It did not finish — see the message.") : PtzText.Get("Done.");
        // Title and Verdict are computed rather than generated, so they are notified by hand after
        // the flags change.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Verdict));
        return profile;
    }

    /// <summary>
    /// Stop only signals the controller. The outputs are restored by RunAsync's finally block once
    /// the probe returns.
    /// </summary>
    public void Stop() => _ptz.CancelCapabilityProbe();

    /// <summary>
    /// Close resets only the result state, so the next opening starts clean. It does not cancel a
    /// probe that is still running.
    /// </summary>
    public void Close()
    {
        IsFinished = false;
        DidFail = false;
        StatusLine = "";
    }
}
