namespace PelvaLia.Core.Cameras;

/// <summary>
/// Costs a few of the heavier optional subsystems into one number each, in pixels of
/// upkeep per second.
///
/// It is a *model* of the load, not a measurement. Near enough is the whole aim: the
/// ranking only has to put things in the right ORDER.
/// </summary>
public static class ThermalCosts
{
    /// <summary>
    /// Frame intelligence: each analyzed source works through a programme-sized frame
    /// once per sample interval.
    /// </summary>
    public static ThermalCandidate FrameIntelligence(double analyzedSources, double programPixels, double sampleSeconds, double minSeconds = 0.1) =>
        new(ThermalMitigation.FrameIntelligence,
            // Clamped: a sample interval near zero would otherwise blow up to an
            // infinite cost that then OUTRANKS every other candidate and gets shed first.
            analyzedSources * programPixels / Math.Max(minSeconds, sampleSeconds),
            IsRunning: analyzedSources > 0);

    /// <summary>
    /// The camera previews: the sources times the pixels per second of the preview mode
    /// (<see cref="PreviewPowerModes.PixelsPerSecond"/>). Not worth offering once the
    /// mode is off or can step down no further.
    /// </summary>
    public static ThermalCandidate CameraPreviews(int cameraCount, PreviewPowerMode mode) =>
        new(ThermalMitigation.CameraPreviews,
            cameraCount * PreviewPowerModes.PixelsPerSecond(mode),
            IsRunning: cameraCount > 0 &&
                        mode != PreviewPowerMode.Off &&
                        PreviewPowerModes.SteppedDown(mode) != mode);

    /// <summary>
    /// The program preview: the pixels per second of its preview mode. Not worth
    /// offering once the mode is off or can step down no further.
    /// </summary>
    public static ThermalCandidate ProgramPreview(PreviewPowerMode mode) =>
        new(ThermalMitigation.ProgramPreview,
            PreviewPowerModes.PixelsPerSecond(mode),
            IsRunning: mode != PreviewPowerMode.Off &&
                        PreviewPowerModes.SteppedDown(mode) != mode);

    /// <summary>
    /// The automatic switcher's pixel work: one programme-sized frame per camera per
    /// engine tick. Not offered in Performance mode.
    /// </summary>
    public static ThermalCandidate AutoSwitcherAnalysis(int cameraCount, double programPixels,
        int engineRateHz, bool performanceMode) =>
        new(ThermalMitigation.AutoSwitcherAnalysis,
            cameraCount * programPixels * Math.Max(1, engineRateHz),
            IsRunning: cameraCount > 0 && !performanceMode);
}
