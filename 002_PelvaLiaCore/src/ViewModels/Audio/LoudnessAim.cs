namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>The LUFS goal + the max distance the panel will warn on before it stops being a fix.</summary>
/// <remarks>Defaults live in core so the view-models carry no hardcoded literals: target −14 (common spec), warn beyond 6 LU (otherwise the limiter just hard-squashes the peaks).</remarks>
/// <param name="TargetLUFS">Desired loudness (LUFS).</param>
/// <param name="WarningLU">Warn when |measured − target| exceeds this.</param>
public sealed record LoudnessAim(double TargetLUFS = -14.0, double WarningLU = 6.0);
