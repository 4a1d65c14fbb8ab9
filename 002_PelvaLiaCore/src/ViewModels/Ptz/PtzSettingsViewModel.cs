/*
 * Builds the PTZ Settings dialog's state: each slider is a PtzSettingRow that reads and writes its
 * value through getter and setter delegates, so the row holds no value of its own.
 * PtzSettingsViewModel creates the rows and handles the restriction switches. Most rows are made
 * through Row, which adds a Studio.SettingsChanged call after every write. The lens-confirmation
 * row writes a plain preference instead. Changes made through a row's Value do not raise
 * PropertyChanged here, so the dialog has to reread Value or ValueText itself after a set.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// One row of the PTZ Settings dialog — a label, what it means, and a value the
/// user can change. A value that is set is clamped to the range and rounded to the step.
/// </summary>
public sealed class PtzSettingRow
{
    /// <summary>
    /// Min, Max and Step are kept twice: once as the public properties the slider binds to, and
    /// once as private fields that the Value setter uses for clamping and rounding.
    /// </summary>
    public PtzSettingRow(string key, string title, string caption,
        double min, double max, double step, Func<double, string> format,
        Func<double> get, Action<double> set)
    {
        _min = min;
        _max = max;
        _step = step;
        Key = key;
        Title = title;
        Caption = caption;
        Min = min;
        Max = max;
        Step = step;
        _format = format;
        _get = get;
        _set = set;
    }

    /// <summary>The preference this row reads, for the reset button.</summary>
    public string Key { get; }

    public string Title { get; }

    /// <summary>What the value governs, written for someone reading it — not the key it is stored under.</summary>
    public string Caption { get; }

    public double Min { get; }

    public double Max { get; }

    public double Step { get; }

    public double Value
    {
        // The getter reads through to the backing store with no clamping, so a stored value
        // outside the range comes back unchanged until it is set again.
        get => _get();
        // Clamps first, then snaps to the nearest multiple of the step, counted from zero rather
        // than from Min. For example, on the gap row (0.02 to 0.50, step 0.01), 0.537 clamps to
        // 0.50 and stays 0.50, while 0.123 becomes 12.3 steps, rounds to 12, and is stored as
        // about 0.12. Math.Round sends exact halves to the even step. The step must be nonzero.
        set => _set(Math.Round(Math.Clamp(value, _min, _max) / _step) * _step);
    }

    /// <summary>The value as the dialog words it: "135 ms", "0.50 sec".</summary>
    public string ValueText => _format(Value);

    /// <summary>
    /// These private copies are the bounds the setter enforces.
    /// </summary>
    private readonly double _min, _max, _step;
    /// <summary>
    /// Called with the current Value each time ValueText is read.
    /// </summary>
    private readonly Func<double, string> _format;
    private readonly Func<double> _get;
    private readonly Action<double> _set;
}

/// <summary>
/// The dials behind <c>PTZ Settings…</c>: the PTZ Restriction switch and the
/// timings that pace the camera hardware, each one a preference with a slider.
///
/// <para>Every change except the lens confirmation writes through
/// <see cref="Studio.SettingsChanged"/>, so a camera that is already open picks it up.</para>
/// </summary>
public sealed class PtzSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The rows are built once here, and their order in the array is the order the dialog shows
    /// them.
    /// </summary>
    public PtzSettingsViewModel(Studio studio)
    {
        _studio = studio;
        // Each lambda captures this Settings object as it is at construction, so the rows keep
        // reading and writing that instance.
        var s = studio.Settings;
        // Every row except the last goes through Row, so each of its writes is followed by
        // SettingsChanged. The lens row calls the constructor directly and stores a double
        // preference with a default of 1.5, so it triggers no SettingsChanged.
        Rows = new[]
        {
            Row("ptzCommandGapSeconds", PtzText.Get("Gap between commands"),
                PtzText.Get("The shortest gap between two moves sent to the same PTZ camera. Faster repeats are dropped; a stop is always sent."),
                0.02, 0.50, 0.01, v => $"{v * 1000:0} ms",
                () => s.PtzCommandGapSeconds, v => s.PtzCommandGapSeconds = v),

            Row("ptzSafetyStopSeconds", PtzText.Get("Safety stop"),
                PtzText.Get("A held move that goes this long without a fresh command stops, so a camera never runs away if a button release is lost. Held controls re-send at a third of this."),
                0.2, 3.0, 0.05, v => $"{v:0.00} {PtzText.Get("sec")}",
                () => s.PtzSafetyStopSeconds, v => s.PtzSafetyStopSeconds = v),

            Row("ptzArrowNudgeSeconds", PtzText.Get("Arrow-key nudge"),
                PtzText.Get("How long one arrow-key press moves the camera in its detail view."),
                0.05, 2.0, 0.05, v => $"{v:0.00} {PtzText.Get("sec")}",
                () => s.PtzArrowNudgeSeconds, v => s.PtzArrowNudgeSeconds = v),

            Row("ptzUnmeasuredCommandRate", PtzText.Get("Unmeasured camera rate"),
                PtzText.Get("Commands a second for a Camera Action on a camera whose safe rate has not been measured. A measured camera uses its own rate."),
                1, 20, 1, v => $"{v:0} {PtzText.Get("per sec")}",
                () => s.PtzUnmeasuredCommandRate, v => s.PtzUnmeasuredCommandRate = v),

            Row("ptzMotionCheckSeconds", PtzText.Get("Cinematic Motion check"),
                PtzText.Get("How often Cinematic Motion checks whether to start its next leg. Takes effect the next time it starts."),
                0.05, 1.0, 0.05, v => $"{v:0.00} {PtzText.Get("sec")}",
                () => s.PtzMotionCheckSeconds, v => s.PtzMotionCheckSeconds = v),

            Row("ptzCalibrationSlowTestSeconds", PtzText.Get("Slowest-speed test"),
                PtzText.Get("How long Calibrate Camera… holds each speed while it looks for the slowest pan, tilt and zoom that move the camera. Each speed ends as soon as the picture moves."),
                1, 15, 0.5, v => $"{v:0.0} {PtzText.Get("sec")}",
                () => s.PtzCalibrationSlowTestSeconds, v => s.PtzCalibrationSlowTestSeconds = v),

            Row("ptzInquiryReplySeconds", PtzText.Get("Camera reply wait"),
                PtzText.Get("How long to wait for a camera to report its color before Lock white balance holds it. A camera that does not answer in time is left as it is."),
                0.2, 5.0, 0.1, v => $"{v:0.0} {PtzText.Get("sec")}",
                () => s.PtzInquiryReplySeconds, v => s.PtzInquiryReplySeconds = v),

            Row("cameraRequestTimeoutSeconds", PtzText.Get("Camera web request wait"),
                PtzText.Get("How long the camera brand panels wait for a camera's web or network control to answer before giving up."),
                1, 15, 0.5, v => $"{v:0.0} {PtzText.Get("sec")}",
                () => s.CameraRequestTimeoutSeconds, v => s.CameraRequestTimeoutSeconds = v),

            Row("cameraStatusRefreshSeconds", PtzText.Get("Camera status refresh"),
                PtzText.Get("How often the camera brand panels reread a camera's settings while they are on screen."),
                0.5, 30, 0.5, v => $"{v:0.0} {PtzText.Get("sec")}",
                () => s.CameraStatusRefreshSeconds, v => s.CameraStatusRefreshSeconds = v),

            new PtzSettingRow("ptzLensConfirmSeconds", PtzText.Get("Lens confirmation"),
                PtzText.Get("How long Auto Focus, Auto Exposure and Auto WB show Focusing…, Adjusting… or Balancing… after you press them."),
                0.2, 10, 0.1, v => $"{v:0.0} {PtzText.Get("sec")}",
                () => studio.Preferences.GetDouble("ptzLensConfirmSeconds", 1.5),
                v => studio.Preferences.SetDouble("ptzLensConfirmSeconds", v)),
        };
    }

    // MARK: - The dialog's words

    public static string PtzControlTitle => PtzText.Get("PTZ Control");

    public IReadOnlyList<PtzSettingRow> Rows { get; }

    public static string RestrictionTitle => PtzText.Get("PTZ Restriction");

    public bool RestrictionEnabled
    {
        get => _studio.Settings.PtzRestrictionEnabled;
        set
        {
            _studio.Settings.PtzRestrictionEnabled = value;
            // The setting is written first and then broadcast, so a camera that is already open
            // sees the new value before the dialog is told to refresh.
            _studio.SettingsChanged();
            OnPropertyChanged();
            // ShowsAllowOverride is derived from RestrictionEnabled and has no setter of its own,
            // so its change has to be raised here or the override checkbox would not show or hide.
            OnPropertyChanged(nameof(ShowsAllowOverride));
        }
    }

    public static string RestrictionLabel => PtzText.Get("Block PTZ while camera is live on Program Output");

    public static string RestrictionCaption => PtzText.Get(
        "Stops a hand on the pad, the pendant or the remote from moving a camera the " +
        "AutoSwitcher is currently showing on Program Output (only applies when multiple " +
        "cameras are available). Camera Actions are not affected — a movement you built " +
        "is meant to run on air.");

    /// <summary>
    /// The override option only matters while the restriction is on, so the dialog shows it only in
    /// that case.
    /// </summary>
    public bool ShowsAllowOverride => RestrictionEnabled;

    public bool AllowOverride
    {
        get => _studio.Settings.PtzRestrictionAllowOverride;
        set
        {
            _studio.Settings.PtzRestrictionAllowOverride = value;
            // As with the restriction switch, the change is broadcast so open cameras apply the
            // override rule right away.
            _studio.SettingsChanged();
            OnPropertyChanged();
        }
    }

    public static string AllowOverrideLabel => PtzText.Get("Allow exception when camera is in Override");

    public static string AllowOverrideCaption => PtzText.Get(
        "When a camera manually overrides the AutoSwitcher, PTZ movement is allowed even if it is live.");

    private readonly Studio _studio;

    /// <summary>
    /// Wraps the caller's setter so the value is stored first and SettingsChanged fires afterward.
    /// The row has already clamped and rounded the value before this wrapper runs.
    /// </summary>
    private PtzSettingRow Row(string key, string title, string caption,
        double min, double max, double step, Func<double, string> fmt,
        Func<double> get, Action<double> set)
        => new(key, title, caption, min, max, step, fmt, get, v  =>
        {
            set(v);
            _studio.SettingsChanged();
        });
}
