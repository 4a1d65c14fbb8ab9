using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// A volume knob: a rotary control whose ring shows whether its bus is muted, with a notch
/// showing the level.
///
/// It knows nothing about the desk. It holds a way to read the value, a way to set it, and a
/// way to ask whether its bus is muted; the view binds the notch's angle to <see cref="NotchAngle"/>
/// and the ring's colour to <see cref="ArcColor"/>, and forwards the gestures (drag, double-click).
///
/// The gestures come in begin/step/end form: the drag is measured from the level at which it began,
/// and a step with no begun drag does nothing.
/// </summary>
public sealed class VolumeKnobViewModel : ObservableObject
{
    /// <summary>Linear volume gained per vertical point dragged upward.</summary>
    public const double DragPerPoint = 0.008;

    /// <summary>The dead zone a click is allowed to wander before it stops being a click, in points.</summary>
    public const double DragMinimumDistance = 1;

    /// <summary>The level under which an unmuted knob shows the warning colour.</summary>
    public const double LowVolume = 0.3;

    /// <summary>The notch sweeps from this angle through <see cref="NotchSweepDegrees"/> at the maximum.</summary>
    public const double NotchStartDegrees = -135;
    public const double NotchSweepDegrees = 270;

    private readonly Func<float> _get;
    private readonly Action<float> _set;
    private float _dragStart;
    private bool _dragging;

    /// <param name="maxValue">The highest level the knob can reach.</param>
    public VolumeKnobViewModel(float maxValue, Func<float> get, Action<float> set, Func<bool>? muted = null)
    {
        MaxValue = maxValue;
        _get = get;
        _set = set;
        // Without a mute callback the knob reads as never muted, so the ring only shows warning or
        // success.
        IsMuted = muted ?? (() => false);
    }

    public float MaxValue { get; }

    /// <summary>Asks the bus's own mute flag. <c>Func</c> rather than a captured value, so it is asked afresh each time.</summary>
    public Func<bool> IsMuted { get; }

    /// <summary>
    /// Clamped on read, so a stored level above MaxValue draws as fully open and a negative one as
    /// silent.
    /// </summary>
    public float Volume => Math.Clamp(_get(), 0f, MaxValue);

    /// <summary>How far the notch has swept, 0 = off to the left, 1 = fully open.</summary>
    public float Fraction => Volume / MaxValue;

    /// <summary>
    /// A fraction of 0 gives -135°, 0.5 gives 0° (straight up), and 1 gives 135°.
    /// </summary>
    public double NotchAngle => NotchStartDegrees + Fraction * NotchSweepDegrees;

    /// <summary>
    /// The ring's colour, as a semantic palette key rather than a colour — the view
    /// decides which literal colour to resolve it through.
    /// </summary>
    public KnobArcColor ArcColor
    {
        get
        {
            // Mute wins over level, so a muted knob shows Live whatever its level. Unmuted,
            // exactly 0.3 already counts as Success.
            if (IsMuted()) return KnobArcColor.Live;
            if (Volume < LowVolume) return KnobArcColor.Warning;
            return KnobArcColor.Success;
        }
    }

    public bool RingIsRed => IsMuted();

    public string Tooltip => L10n.Get("Drag to adjust volume. Double-click to mute.");

    /// <summary>The level when the pointer came down — the zero of the drag.</summary>
    public void BeginDrag()
    {
        // Captures the clamped level, so the drag always starts from what the notch shows.
        _dragStart = Volume;
        _dragging = true;
    }

    /// <summary>
    /// How far the pointer has gone from <see cref="BeginDrag"/>, in points — Y increasing down,
    /// so dragging UP by 120 points adds 0.96.
    /// A call with no begun drag, and a wobble of less than a point, are no-ops.
    /// </summary>
    public void DragTo(double deltaY)
    {
        if (!_dragging) return;
        if (Math.Abs(deltaY) < DragMinimumDistance) return;

        // Measured from the start, not the last step. Starting at 0.5 and dragging up 50 points
        // (deltaY -50) sets 0.9, capped at MaxValue.
        _set((float)Math.Clamp(_dragStart + -deltaY * DragPerPoint, 0, MaxValue));
        // RingIsRed is not raised because a drag does not change mute.
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(ArcColor));
        OnPropertyChanged(nameof(NotchAngle));
    }

    public void EndDrag()
    {
        // Later DragTo calls do nothing until the next BeginDrag.
        _dragging = false;
    }

    /// <summary>Zeroes the level, or brings a silent knob back to 1 (or the maximum when that is lower).</summary>
    public void DoubleClick()
    {
        // Any level above zero goes to 0. At zero it returns to 1, or to MaxValue when that is
        // below 1, e.g. 0.8.
        _set(Volume > 0 ? 0 : Math.Min(1, MaxValue));
        Refresh();
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Fraction));
        OnPropertyChanged(nameof(ArcColor));
        OnPropertyChanged(nameof(NotchAngle));
        // Refresh is the only place RingIsRed is raised, so a mute change made elsewhere shows
        // only after it is called.
        OnPropertyChanged(nameof(RingIsRed));
    }
}
