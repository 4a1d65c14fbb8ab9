namespace PelvaLia.Core.ViewModels.Audio;

using PelvaLia.Core.Audio;

/// <summary>One line of HOW WE HELPED: a named processing stage, its settings summary, and what it did to the audio.</summary>
/// <remarks><paramref name="Changed"/> drives the  ☐/☑ label.</remarks>
/// <param name="Label">The fixed stage label (“Chain: {n}”, “Opener”, “Normalization”, “Sub”, “Original”).</param>
/// <param name="Name">The bold name line (e.g. “Vocal Image”, “EBU R128″).</param>
/// <param name="Value">The value/setting summary line.</param>
/// <param name="Severity">Colours the outcome text via the shared β-2 vocabulary (Ok/Warn/…).</param>
/// <param name="Effect">The chain effect this line is about, or null for the non-chain lines.</param>
/// <param name="Outcome">The “AUDIO OUTCOME:” text.</param>
/// <param name="Changed">True = applied and audible (☑ + effect hue); false = bypassed/off/n-a (☐ + grey name).</param>
/// <param name="Action">How this stage was applied (§3) — drives the icon now, and the honest commit verb when sending to Resolve later.</param>
public sealed record ChangeLine(string Label, string Name, string Value, Severity Severity, ChainEffect? Effect, string Outcome, bool Changed, ChangeAction Action);
