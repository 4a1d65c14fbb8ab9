using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;
using System.Runtime.CompilerServices;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>Audio → Advanced — the meters and the silence watchdog, each number clamped to its accepted range and saved the moment it changes (no Apply).</summary>
public sealed class AudioAdvancedViewModel : ObservableObject
{
    private readonly Studio _studio;
    public AudioAdvancedViewModel(Studio studio) { _studio = studio; }

    // Uses the raw CallerMemberName the compiler hands back, so the check below compares
    // against the exact string each property passes.
    private void Save([CallerMemberName] string? name = null)
    {
        // The settings are persisted before the mixer is updated and before the change
        // notification goes out.
        _studio.SettingsChanged();
        // The peak meter settings are re-applied to the mixer right away so the change
        // takes effect immediately.
        if (name is "PeakHoldSeconds" or "PeakFallDbPerSecond") _studio.ApplyAudioSettingsToMixer();
        OnPropertyChanged(name);
    }

    /// <summary>
    /// Out-of-range input is clamped rather than rejected, so 0 becomes 1 second and 500 becomes
    /// 120.
    /// </summary>
    public double NoAudioWarningSeconds { get => _studio.Settings.NoAudioWarningSeconds; set { _studio.Settings.NoAudioWarningSeconds = Math.Clamp(value, 1, 120); Save(); } }
    /// <summary>
    /// Renaming this property or PeakFallDbPerSecond means updating the name check in Save, or else
    /// the mixer stops receiving the change.
    /// </summary>
    public double PeakHoldSeconds { get => _studio.Settings.MeterPeakHoldSeconds; set { _studio.Settings.MeterPeakHoldSeconds = Math.Clamp(value, 0, 10); Save(); } }
    public double PeakFallDbPerSecond { get => _studio.Settings.MeterPeakFallDBPerSecond; set { _studio.Settings.MeterPeakFallDBPerSecond = Math.Clamp(value, 1, 100); Save(); } }
    public double LoudnessTargetLufs { get => _studio.Settings.LoudnessTargetLUFS; set { _studio.Settings.LoudnessTargetLUFS = Math.Clamp(value, -30, -6); Save(); } }
    public double LoudnessToleranceLu { get => _studio.Settings.LoudnessToleranceLU; set { _studio.Settings.LoudnessToleranceLU = Math.Clamp(value, 0.5, 6); Save(); } }
    public double LowOutputWarningDb { get => _studio.Settings.LowOutputWarningDB; set { _studio.Settings.LowOutputWarningDB = Math.Clamp(value, -60, -6); Save(); } }
    public double LowLoudnessWarningLu { get => _studio.Settings.LowLoudnessWarningLU; set { _studio.Settings.LowLoudnessWarningLU = Math.Clamp(value, 1, 20); Save(); } }
}
