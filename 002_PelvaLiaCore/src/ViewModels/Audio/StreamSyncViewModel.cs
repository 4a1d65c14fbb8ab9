using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>Stream sync — the on/off switch plus the two dials behind it under "Fine Tune": how far behind live the picture may be held, and how far the sound moves to meet it.</summary>
public sealed class StreamSyncViewModel : ObservableObject
{
    /// <summary>The hold dial's range and step, in seconds.</summary>
    public const double MaxHoldMin = 0.1, MaxHoldMax = 3, MaxHoldStep = 0.1;
    /// <summary>The sound-offset dial's range and step, in milliseconds — from −200 ms to +500 ms in 10 ms steps.</summary>
    public const double SoundOffsetMin = -200, SoundOffsetMax = 500, SoundOffsetStep = 10;

    private readonly Studio _studio;
    private readonly Func<(double holdSeconds, string? leader)?> _currentHold;

    public StreamSyncViewModel(Studio studio, Func<(double holdSeconds, string? leader)?>? currentHold = null) { _studio = studio; _currentHold = currentHold ?? (() => null); }

    public bool Enabled
    {
        get => _studio.Settings.StreamSyncEnabled;
        // ShowsFineTune is raised too because it is derived from Enabled.
        set { _studio.Settings.StreamSyncEnabled = value; _studio.SettingsChanged(); OnPropertyChanged(nameof(Enabled)); OnPropertyChanged(nameof(ShowsFineTune)); }
    }

    /// <summary>Fine Tune is shown while stream sync is enabled.</summary>
    public bool ShowsFineTune => Enabled;

    public double MaxHoldSeconds
    {
        get => _studio.Settings.StreamSyncMaxHoldSeconds;
        set
        {
            // Clamped first, then rounded to one decimal, so 1.26 is saved as 1.3 and 0.04 as 0.1.
            _studio.Settings.StreamSyncMaxHoldSeconds = Math.Max(MaxHoldMin, Math.Round(Math.Clamp(value, MaxHoldMin, MaxHoldMax), 1));
            _studio.SettingsChanged();
            OnPropertyChanged(nameof(MaxHoldSeconds));
            OnPropertyChanged(nameof(MaxHoldReadout));
        }
    }

    public double SoundOffsetMs
    {
        get => _studio.Settings.StreamSyncSoundOffsetMs;
        // For example, 123 is saved as 120 and 700 as 500. Math.Round rounds midpoints to even, so
        // 125 is saved as 120.
        set
        {
            // Snapped to the slider's own step, so whatever lands in the settings file is always exactly one of the 71 values the dial can show.
            _studio.Settings.StreamSyncSoundOffsetMs = Math.Round(Math.Clamp(value, SoundOffsetMin, SoundOffsetMax) / SoundOffsetStep) * SoundOffsetStep;
            _studio.SettingsChanged();
            OnPropertyChanged(nameof(SoundOffsetMs));
            OnPropertyChanged(nameof(SoundOffsetReadout));
        }
    }

    public string MaxHoldReadout => L10n.Get("%.1f sec", MaxHoldSeconds);

    /// <summary>
    /// The format puts a plus sign on positive numbers and zero, for example "+30 ms", "+0 ms" and
    /// "-20 ms". Invariant culture keeps the signs and digits the same in every locale.
    /// </summary>
    public string SoundOffsetReadout => $"{SoundOffsetMs.ToString("+0;-0;+0", System.Globalization.CultureInfo.InvariantCulture)} ms";

    /// <summary>"Now holding the stream 20.00 sec behind live (slowest camera: …)." — live while the engine is holding. Null when no hold is reported; a view-model built with no hold source always reports none.</summary>
    public string? HoldLine
    {
        get
        {
            // The hold source is asked on every read, so the line is only as fresh as the last
            // time the view read it.
            var hold = _currentHold();
            if (hold is not { } h) return null;
            return string.IsNullOrEmpty(h.leader) ? L10n.Get("Now holding the stream %.2f sec behind live.", h.holdSeconds) : L10n.Get("Now holding the stream %.2f sec behind live (slowest camera: %@).", h.holdSeconds, h.leader!);
        }
    }
}
