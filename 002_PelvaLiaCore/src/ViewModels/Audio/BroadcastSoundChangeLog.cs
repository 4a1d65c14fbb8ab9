/*
 * Turns an audio analysis and a before/after pair of device profiles into display lines for the
 * broadcast sound guide. Each finding's label is mapped to a kind, and each kind is paired with
 * the chain effects that could answer it; the line then reports the edits found between the
 * profiles or gives a reason nothing changed. Loudness is handled apart, because its advice points
 * to the input Gain instead of an effect. A shared set records which effects a finding line
 * already covered, so the closing "Starting point" line lists only the remaining changed effects.
 * All numbers are formatted with the invariant culture and a true minus sign.
 */
using System.Globalization;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// The broadcast sound guide's list of changes — what was heard, how serious it was, and what changed in the
/// effect chain because of it, in plain words.
/// </summary>
public static class BroadcastSoundChangeLog
{
    /// <summary>
    /// One line per heard finding, plus a closing "Starting point" line for any other effect that changed
    /// between the two profiles.
    /// </summary>
    public static IReadOnlyList<ChangeLine> Lines(
        AudioAnalysis analysis,
        DeviceAudioProfile before,
        DeviceAudioProfile after,
        AudioContentType? contentType = null,
        LoudnessAim? aim = null,
        bool gainAtMaximum = false)
    {
        // Lines come out in the order of analysis.Findings, followed by at most one Boxiness line
        // and at most one Starting point line.
        var lines = new List<ChangeLine>();
        // Filled by Show, including for effects that did not change, so an effect tied to a
        // finding never also appears in the Starting point list.
        var accounted = new HashSet<ChainEffect>();
        // When no aim is given, the default is a −14 LUFS target with a 6 LU warning width;
        // LoudnessLine measures against these numbers.
        aim ??= new LoudnessAim(-14, 6);
        // The same read the guide showed when it ran the corrections — so the out-of-words line names the very
        // problem that chose the entry it touched, instead of re-deriving it here.
        var use = BroadcastSoundRecommender.ParametricUseFor(analysis);
        // The kind that the De-Esser band was spent on, or null when the band went to no heard
        // problem. Only this kind gets the De-Esser edit credited to it; any other band kind gets
        // a BandNote instead.
        var bandOwner = use switch
        {
            ParametricUse.Resonance => Kind.Resonance,
            ParametricUse.Harshness => Kind.Harshness,
            ParametricUse.Sibilance => Kind.Sibilance,
            ParametricUse.LowMid => Kind.Boxiness,
            _ => (Kind?)null,
        };

        // Kinds come from the raw label text, so a label outside KindOf's list becomes Kind.Other
        // and falls through to the default case with no effects.
        foreach (var (label, finding, severity) in analysis.Findings)
        {
            var kind = KindOf(label);
            switch (kind)
            {
                case Kind.Loudness:
                    // Loudness doesn't come from an effect setting — it needs the Gain on the input.
                    lines.Add(LoudnessLine(label, analysis, aim, gainAtMaximum));
                    break;
                case Kind.Dynamics:
                    Show(label, kind, finding, severity, ChainEffect.Compressor); break;
                case Kind.Noise:
                    Show(label, kind, finding, severity, ChainEffect.NoiseGate); break;
                case Kind.Rumble:
                    Show(label, kind, finding, severity, ChainEffect.LowCut); break;
                case Kind.Peaks:
                    Show(label, kind, finding, severity, ChainEffect.Limiter); break;
                // Harshness is always tied to Presence, and is also tied to the De-Esser only when
                // the band went to harshness; that puts the De-Esser first, so it becomes the
                // line's effect and action when it changed.
                case Kind.Harshness:
                    Show(label, kind, finding, severity,
                        bandOwner == Kind.Harshness
                            ? new[] { ChainEffect.DeEsser, ChainEffect.Presence }
                            : new[] { ChainEffect.Presence });
                    break;
                // bandOwner is only ever one of the four band kinds, so Kind.Other and any band
                // kind that does not own the band reach Show with an empty effect list and get an
                // unchanged line.
                default:
                    // The other band findings: the De-Esser band only when it went to this one.
                    Show(label, kind, finding, severity,
                        bandOwner == kind ? new[] { ChainEffect.DeEsser } : Array.Empty<ChainEffect>());
                    break;
            }
        }

        // A boosted low-mid frequency that chose the band without a finding of its own gets a line too, unless the
        // De-Esser band was already shown.
        if (use is ParametricUse.LowMid low && !accounted.Contains(ChainEffect.DeEsser))
        {
            // Kind Boxiness equals bandOwner here, so BandNote stays null and the De-Esser edit,
            // if any, is described as thinning. The reading becomes "Around" followed by the
            // frequency, for example 250 → "Around 250 Hz".
            Show(L10n.Get("Boxiness"), Kind.Boxiness, Hz(low.Frequency), analysis.LowMid, ChainEffect.DeEsser);
        }

        // Every other effect that changed between the two profiles, listed as the usual starting settings.
        var startingPoint = Enum.GetValues<ChainEffect>()
            .Where(e => !accounted.Contains(e))
            .Select(e => EffectChange(e, before, after))
            .Where(s => s != null)
            .Select(s => s!)
            .ToList();
        // Leaving this line out when nothing else changed keeps the list from ending with an empty
        // "Also set" line.
        if (startingPoint.Count > 0)
        {
            // The content type only changes the wording, by naming the kind of sound; the list of
            // changes is the same either way.
            var detail = contentType is { } t
                ? L10n.Get("The usual starting settings for %@: %@.",
                    AudioContentTypeInfo.DisplayName(t), string.Join("; ", startingPoint))
                : L10n.Get("The usual starting settings for this kind of sound: %@.",
                    string.Join("; ", startingPoint));
            // Flagged as changed with Good severity, no effect and no action, because the line
            // only summarises and links nowhere.
            lines.Add(new ChangeLine(
                L10n.Get("Starting point"), L10n.Get("Also set"), "",
                Severity.Good, null, detail, true, ChangeAction.None));
        }

        return lines;

        // Local function that closes over lines, accounted, before, after, analysis and bandOwner,
        // so each call appends exactly one line.
        void Show(string label, Kind kind, string finding, Severity severity, params ChainEffect[] effects)
        {
            // Effects are marked as accounted before checking for edits, which keeps an unchanged
            // effect out of the Starting point line too.
            foreach (var effect in effects)
            {
                accounted.Add(effect);
            }

            // Edits keep the order of the effects argument, so the first listed effect that
            // actually changed decides the line's effect and its Show action.
            var edits = effects
                .Select(e => EditOf(e, before, after))
                .Where(e => e != null)
                .Select(e => e!)
                .ToList();
            var reading = Reading(kind, finding, severity, analysis);

            // When there are several edits, their sentences are joined with spaces. A BandNote can
            // still follow, for example when Harshness changed Presence but the band went to
            // sibilance.
            if (edits.Count > 0)
            {
                var details = edits.Select(e => Sentence(e, kind, severity)).ToList();
                var note = BandNote(kind, severity, bandOwner);
                if (note != null)
                {
                    details.Add(note);
                }

                // The true flag marks the line as a change, unlike the unchanged branch below.
                lines.Add(new ChangeLine(
                    label, NameOf(kind), reading, severity, edits[0].Effect,
                    string.Join(" ", details), true, ChangeAction.Show(edits[0].Effect)));
            }
            else
            {
                // Nothing changed: say why, and offer the effect only when it's on and the finding is worth fixing.
                var effect = effects.Length == 0 ? (ChainEffect?)null : effects[0];
                var detail = UnchangedSentence(kind, severity, effect, bandOwner, after, before);
                // For example, a Moderate Noise finding with the gate enabled in the after profile
                // offers the gate, while a Good finding or a disabled effect offers nothing.
                var offersAction = effect is { } e && Enabled(e, after) && severity.IsWorthFixing();
                lines.Add(new ChangeLine(
                    label, NameOf(kind), reading, severity, effect, detail, false,
                    offersAction ? ChangeAction.Show(effect!.Value) : ChangeAction.None));
            }
        }
    }

    /// <summary>
    /// Matches untranslated English labels exactly; a change in letter case or wording falls to
    /// Kind.Other.
    /// </summary>
    private static Kind KindOf(string label) => label switch
    {
        "Loudness" => Kind.Loudness,
        "Dynamic Range" => Kind.Dynamics,
        "Noise Floor" => Kind.Noise,
        "Low-End Rumble" => Kind.Rumble,
        "Resonance" => Kind.Resonance,
        "Harshness" => Kind.Harshness,
        "Sibilance" => Kind.Sibilance,
        "Boxiness" => Kind.Boxiness,
        "Peak Risk" => Kind.Peaks,
        _ => Kind.Other,
    };

    /// <summary>
    /// The display name is localized, whereas KindOf matches the raw label; BandNote lowercases
    /// this name when it puts it inside a sentence.
    /// </summary>
    private static string NameOf(Kind k) => L10n.Get(k switch
    {
        Kind.Loudness => "Loudness",
        Kind.Dynamics => "Loud and soft parts",
        Kind.Noise => "Background noise",
        Kind.Rumble => "Low-end rumble",
        Kind.Resonance => "Ringing tone",
        Kind.Harshness => "Harsh tone",
        Kind.Sibilance => "Sharp S sounds",
        Kind.Boxiness => "Boxy sound",
        Kind.Peaks => "Distortion risk",
        _ => "Other",
    });

    /// <summary>
    /// The four kinds that compete for the single De-Esser band, matching the four arms of the
    /// bandOwner switch.
    /// </summary>
    private static bool UsesTheBand(Kind k) =>
        k is Kind.Resonance or Kind.Harshness or Kind.Sibilance or Kind.Boxiness;

    // ——— How the heard sound reads, in the guest's own words —————————————

    /// <summary>The effect's name as written in-app — its title in effect-chain language.</summary>
    private static string EffectTitle(ChainEffect e) => EffectChainViewModel.Info(e).Title;

    /// <summary>What was done, in plain words — what changed, not why.</summary>
    private static string Sentence(Edit edit, Kind kind, Severity severity)
    {
        // Numbers is empty for an Off edit and for an On edit with no parameter values, so the
        // parentheses only appear when there is something to put in them.
        var numbers = edit.Numbers.Length == 0 ? "" : $" ({edit.Numbers})";
        if (edit.Kind == EditKind.Off)
        {
            // Turned-off effects get a fixed sentence with no numbers; LowCut, Limiter, Reverb and
            // echo cancellation use the generic title form.
            return edit.Effect switch
            {
                ChainEffect.NoiseGate => L10n.Get("Noise Gate turned off — nothing needs muting between words."),
                ChainEffect.Compressor => L10n.Get("Compressor turned off — the sound keeps its natural rise and fall."),
                ChainEffect.DeEsser => L10n.Get("De-Esser band turned off — nothing needs it."),
                ChainEffect.Presence => L10n.Get("Presence lift turned off, so it doesn't get any brighter."),
                _ => L10n.Get("%@ turned off.", EffectTitle(edit.Effect)),
            };
        }

        // The wording depends on the effect, then on severity or kind. The Limiter separates being
        // switched on from moved settings, and calls a Peaks trim a turn-down before the Limiter.
        return edit.Effect switch
        {
            ChainEffect.LowCut => L10n.Get("Low Cut now filters it out%@.", numbers),
            ChainEffect.NoiseGate => L10n.Get("The Noise Gate now mutes the gaps between words%@.", numbers),
            ChainEffect.Compressor => severity switch
            {
                Severity.Good => L10n.Get("Already even, so the Compressor works more gently%@.", numbers),
                Severity.High => L10n.Get("The Compressor now evens it out, so quiet parts still carry%@.", numbers),
                _ => L10n.Get("The Compressor was adjusted%@.", numbers),
            },
            ChainEffect.DeEsser => kind switch
            {
                Kind.Resonance => L10n.Get("Pulled down with the De-Esser band%@.", numbers),
                Kind.Boxiness => L10n.Get("Thinned with the De-Esser band%@.", numbers),
                _ => L10n.Get("Softened with the De-Esser band%@.", numbers),
            },
            ChainEffect.Presence => severity switch
            {
                Severity.Good => L10n.Get("Presence lifts the voice a little, since nothing sounds harsh%@.", numbers),
                _ => L10n.Get("Presence is set for this kind of sound%@.", numbers),
            },
            ChainEffect.Limiter => edit.Kind == EditKind.On
                ? L10n.Get("The Limiter now catches peaks, so the stream never distorts%@.", numbers)
                : kind == Kind.Peaks
                    ? L10n.Get("Turned down slightly before the Limiter, so it never distorts%@.", numbers)
                    : L10n.Get("The Limiter was adjusted%@.", numbers),
            _ => edit.Kind == EditKind.On
                ? L10n.Get("%@ turned on%@.", EffectTitle(edit.Effect), numbers)
                : L10n.Get("%@ adjusted%@.", EffectTitle(edit.Effect), numbers),
        };
    }

    /// <summary>Why a reading went unchanged — a named reason for each case.</summary>
    private static string UnchangedSentence(
        Kind kind, Severity severity, ChainEffect? effect, Kind? bandOwner,
        DeviceAudioProfile after, DeviceAudioProfile before)
    {
        // Reasons are checked in a fixed order: not worth fixing first, then the band going
        // elsewhere, then an effect that is already on; only what is left gets the "mild enough"
        // wording.
        if (!severity.IsWorthFixing())
        {
            return L10n.Get("Nothing to fix.");
        }

        // A worth-fixing band kind whose band went to another kind is explained by that choice,
        // even when an effect is tied to it.
        var bandNote = BandNote(kind, severity, bandOwner);
        if (bandNote != null)
        {
            return bandNote;
        }

        // Only the after profile decides whether the effect counts as already on.
        if (effect is { } e && Enabled(e, after))
        {
            return e switch
            {
                ChainEffect.LowCut => L10n.Get(
                    "Low Cut already removes it at %@, so nothing changed.",
                    Hz(after.LowCutFrequency ?? before.LowCutFrequency ?? 80f)),
                ChainEffect.NoiseGate => L10n.Get("The Noise Gate already mutes the gaps between words, so nothing changed."),
                ChainEffect.Compressor => L10n.Get("The Compressor already evens it out, so nothing changed."),
                ChainEffect.DeEsser => L10n.Get("The De-Esser band is already set for it, so nothing changed."),
                ChainEffect.Limiter => L10n.Get("The Limiter already catches the peaks, so nothing changed."),
                _ => L10n.Get("%@ is already set for it, so nothing changed.", EffectTitle(e)),
            };
        }

        // Reached when the finding is worth fixing but has no effect tied to it, or its effect is
        // off in the after profile.
        return L10n.Get("Mild enough to leave alone, so nothing changed.");
    }

    /// <summary>"Also heard, but the De-Esser band went to something else…" — null for findings the band fixed, or
    /// the band isn't what this adjustment was for.</summary>
    private static string? BandNote(Kind kind, Severity severity, Kind? bandOwner) =>
        severity.IsWorthFixing() && UsesTheBand(kind) && bandOwner is { } owner && owner != kind
            ? L10n.Get(
                "Also heard, but the De-Esser band fixes one problem at a time, and it went to %@, which was worse.",
                NameOf(owner).ToLowerInvariant())
            : null;

    /// <summary>The reading: the heard condition and how serious it is.</summary>
    private static string Reading(Kind kind, string finding, Severity severity, AudioAnalysis analysis) => kind switch
    {
        Kind.Dynamics => L10n.Get(severity switch { Severity.Good => "Already even", Severity.Moderate => "Some swings", _ => "Big swings" }),
        Kind.Noise => L10n.Get(severity switch { Severity.Good => "Quiet", Severity.Moderate => "Noticeable", _ => "Loud" }),
        Kind.Rumble or Kind.Sibilance => L10n.Get(severity switch { Severity.Good => "None", Severity.Moderate => "Some", _ => "High" }),
        Kind.Resonance or Kind.Boxiness => L10n.Get("Around %@", finding.Replace("-", "−")),
        Kind.Harshness => severity == Severity.Good ? L10n.Get("None") : L10n.Get("Around %@", finding),
        Kind.Peaks => L10n.Get(severity switch
        {
            Severity.Good => "Safe",
            Severity.Moderate => "Close to the top",
            _ => analysis.ClippedSamples > 0 ? "Clipping" : "At the very top",
        }),
        _ => finding,
    };

    /// <summary>
    /// The heard loudness against where it was told to sit, judged with the aim's warning width. The action is
    /// Gain: none of the effects changes the level itself.
    /// </summary>
    private static ChangeLine LoudnessLine(string label, AudioAnalysis analysis, LoudnessAim aim, bool gainAtMaximum)
    {
        // Both figures are rounded away from zero before formatting, so −14.5 LUFS shows as "−15".
        var heard = L10n.Get("%@ LUFS; aim for about %@.",
            Number(Math.Round(analysis.LoudnessLUFS, MidpointRounding.AwayFromZero)),
            Number(Math.Round(aim.TargetLUFS, MidpointRounding.AwayFromZero)));
        // Negative means quieter than the target. With the default aim, −28 heard gives −14, which
        // is below −12, so the line is "Too quiet"; −22 gives −8 and is "A little quiet"; −7 gives
        // +7 and is "Loud".
        var margin = analysis.LoudnessLUFS - aim.TargetLUFS;
        // The advice must not point at a Gain that's already at its maximum.
        var headroom = L10n.Get("The Gain on this input is already at its maximum, so turn up the level at the mixer, or move the microphone closer.");
        var name = NameOf(Kind.Loudness);
        // The bounds are strict, so a margin of exactly −12 with the default aim falls through to
        // "A little quiet", and exactly ±6 counts as "About right".
        if (margin < -2 * aim.WarningLU)
        {
            return new ChangeLine(
                label, name, L10n.Get("Too quiet"), Severity.High, null,
                heard + " " + (gainAtMaximum
                    ? headroom
                    : L10n.Get("Effects can't make up that much — turn up the Gain on this input.")),
                false, gainAtMaximum ? ChangeAction.None : ChangeAction.GoToGain);
        }

        if (margin < -aim.WarningLU)
        {
            return new ChangeLine(
                label, name, L10n.Get("A little quiet"), Severity.Moderate, null,
                heard + " " + (gainAtMaximum
                    ? headroom
                    : L10n.Get("Turning up the Gain on this input a little would help.")),
                false, gainAtMaximum ? ChangeAction.None : ChangeAction.GoToGain);
        }

        // The loud case does not look at gainAtMaximum, since it asks for the Gain to be turned
        // down.
        if (margin > aim.WarningLU)
        {
            return new ChangeLine(
                label, name, L10n.Get("Loud"), Severity.Moderate, null,
                heard + " " + L10n.Get("Turn the Gain on this input down a little, so loud moments have room."),
                false, ChangeAction.GoToGain);
        }

        // Any margin within ±WarningLU, ends included, lands here and offers no action.
        return new ChangeLine(
            label, name, L10n.Get("About right"), Severity.Good, null,
            heard + " " + L10n.Get("Nothing to change."), false, ChangeAction.None);
    }

    // ——— The edit, parameter by parameter ——————————————————

    /// <summary>How one effect differs between the two profiles — turned on, turned off, or with parameters
    /// moved; null when it is off in both or nothing moved.</summary>
    private static Edit? EditOf(ChainEffect effect, DeviceAudioProfile before, DeviceAudioProfile after)
    {
        // A missing setting counts as off, because Enabled compares the nullable flag with true.
        var wasOn = Enabled(effect, before);
        var isOn = Enabled(effect, after);
        // Parameter changes on an effect that is off in both profiles are ignored.
        if (!wasOn && !isOn)
        {
            return null;
        }

        var parameters = Parameters(effect);
        // A turned-off edit carries no values or moves; Sentence and EffectChange word it from the
        // effect alone.
        if (wasOn && !isOn)
        {
            return new Edit(effect, EditKind.Off, Array.Empty<string>(), Array.Empty<Move>());
        }

        if (!wasOn && isOn)
        {
            // For a newly enabled effect, each parameter is shown at its after value, then its
            // before value, then its fallback. A parameter with none of these is dropped, so a
            // De-Esser with no frequency lists only its reduction.
            var values = parameters
                .Select(p =>
                {
                    var value = p.Read(after) ?? p.Read(before) ?? p.Fallback;
                    if (value is not { } v)
                    {
                        return null;
                    }

                    // Only AlwaysNamed parameters are prefixed with their lowercased name, for
                    // example "reduces by 6 dB"; the others show only the formatted value.
                    return p.AlwaysNamed ? p.Name.ToLowerInvariant() + " " + p.Format(v) : p.Format(v);
                })
                .Where(s => s != null)
                .Select(s => s!)
                .ToList();
            return new Edit(effect, EditKind.On, values, Array.Empty<Move>());
        }

        var moves = new List<Move>();
        foreach (var parameter in parameters)
        {
            // A parameter unset in the after profile is not reported as moved, even if it had a
            // value before.
            if (parameter.Read(after) is not { } now)
            {
                continue;
            }

            // A missing before value takes the fallback. For example, an unset compressor ratio
            // compares as 4, so a new 4 is not a move, while a new 6 reads "4:1 → 6:1".
            var was = parameter.Read(before) ?? parameter.Fallback;
            // Differences under 0.05 are treated as unchanged, which matches the precision Number
            // prints.
            if (was is { } old && Math.Abs(old - now) < 0.05)
            {
                continue;
            }

            moves.Add(new Move(
                parameter.Name,
                was is { } from ? parameter.Format(from) : "—",
                parameter.Format(now),
                parameter.AlwaysNamed));
        }

        // An effect that is on in both profiles with no parameter moved, including echo
        // cancellation, which has no parameters, yields no edit.
        return moves.Count != 0
            ? new Edit(effect, EditKind.Moved, Array.Empty<string>(), moves)
            : null;
    }

    /// <summary>
    /// The default arm covers EchoCancellation and any ChainEffect value not listed above it.
    /// </summary>
    private static bool Enabled(ChainEffect effect, DeviceAudioProfile p) => effect switch
    {
        ChainEffect.LowCut => p.LowCutEnabled == true,
        ChainEffect.NoiseGate => p.NoiseGateEnabled == true,
        ChainEffect.Compressor => p.CompressorEnabled == true,
        ChainEffect.DeEsser => p.DeEsserEnabled == true,
        ChainEffect.Presence => p.PresenceEnabled == true,
        ChainEffect.Limiter => p.LimiterEnabled == true,
        ChainEffect.Reverb => p.ReverbEnabled == true,
        _ => p.EchoCancellationEnabled == true,
    };

    /// <summary>A profile's float setting as a double, null staying null.</summary>
    internal static double? AsDouble(float? v) => v is { } x ? x : null;

    /// <summary>
    /// Each parameter gives its label, its reader, its fallback used when a profile lacks the
    /// value, and its formatter. De-Esser and Reverb parameters have no fallback, so a missing
    /// before value shows as "—".
    /// </summary>
    private static IReadOnlyList<Parameter> Parameters(ChainEffect effect) => effect switch
    {
        ChainEffect.LowCut =>
        [
            new Parameter(L10n.Get("Cutoff"), p => AsDouble(p.LowCutFrequency), 80, Hz),
        ],
        ChainEffect.NoiseGate =>
        [
            new Parameter(L10n.Get("Opens at"), p => AsDouble(p.NoiseGateThreshold), -50, Db),
        ],
        ChainEffect.Compressor =>
        [
            new Parameter(L10n.Get("Strength"), p => AsDouble(p.CompressorRatio), 4, Ratio),
            new Parameter(L10n.Get("Starts at"), p => AsDouble(p.CompressorThreshold), -24, Db),
        ],
        ChainEffect.DeEsser =>
        [
            new Parameter(L10n.Get("At"), p => AsDouble(p.DeEsserFrequency), null, Hz),
            new Parameter(L10n.Get("Reduces by"), p => DeviceAudioProfile.NormalizedDeEsserCut(p.DeEsserReduction) is { } d ? Math.Abs(d) : null, null, Db, AlwaysNamed: true),
        ],
        ChainEffect.Presence =>
        [
            new Parameter(L10n.Get("Lift"), p => AsDouble(p.PresenceGain), 0, Db),
        ],
        ChainEffect.Limiter =>
        [
            new Parameter(L10n.Get("Trim"), p => AsDouble(p.LimiterPreGain), -1, Db),
        ],
        ChainEffect.Reverb =>
        [
            new Parameter(L10n.Get("Mix"), p => AsDouble(p.ReverbWetDryMix), null, Percent),
        ],
        _ => [],
    };

    /// <summary>
    /// Values within 0.05 of a whole number print as integers, and others print with one decimal:
    /// 79.98 → "80", 2.96 → "3", −3.4 → "−3.4". Hyphens become true minus signs after formatting.
    /// </summary>
    public static string Number(double v) =>
        (Math.Abs(v - Math.Round(v)) < 0.05
            ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.0", CultureInfo.InvariantCulture)).Replace("-", "−");

    /// <summary>
    /// At 1000 and above the value switches to kHz, so 6500 → "6.5 kHz" and 1000 → "1 kHz".
    /// </summary>
    public static string Hz(double v) => v >= 1000 ? $"{Number(v / 1000)} kHz" : $"{Number(v)} Hz";
    private static string Db(double v) => $"{Number(v)} dB";
    private static string Ratio(double v) => $"{Number(v)}:1";
    private static string Percent(double v) => $"{Number(v)}%";

    /// <summary>One effect's change between two profiles in a short line, or null when it didn't change.</summary>
    private static string? EffectChange(
        ChainEffect effect, DeviceAudioProfile before, DeviceAudioProfile after)
    {
        // Used only for the Starting point line, which shows effect titles and named moves rather
        // than the sentence wording that Sentence produces.
        var edit = EditOf(effect, before, after);
        if (edit == null)
        {
            return null;
        }

        var name = EffectTitle(effect);
        // Example results: "Low Cut turned on at 80 Hz", or for moved settings "Compressor:
        // Strength 4:1 → 6:1, Starts at −24 dB → −20 dB".
        return edit.Kind switch
        {
            EditKind.Off => L10n.Get("%@ turned off", name),
            EditKind.On => edit.Values.Count == 0 ? L10n.Get("%@ turned on", name) : L10n.Get("%@ turned on at %@", name, string.Join(", ", edit.Values)),
            _ => name + ": " + string.Join(", ", edit.Moves.Select(m => $"{m.Name} {m.From} → {m.To}")),
        };
    }

    /// <summary>
    /// Other covers any finding label that KindOf does not recognise.
    /// </summary>
    private enum Kind { Loudness, Dynamics, Noise, Rumble, Resonance, Harshness, Sibilance, Boxiness, Peaks, Other }
    private enum EditKind { On, Off, Moved }
    /// <summary>
    /// Read returns null when the profile lacks the setting. AlwaysNamed keeps the parameter's name
    /// in front of the value even when it is the only number shown.
    /// </summary>
    private sealed record Parameter(string Name, Func<DeviceAudioProfile, double?> Read, double? Fallback, Func<double, string> Format, bool AlwaysNamed = false);
    /// <summary>
    /// From and To are already formatted strings; From is "—" when the before value and fallback
    /// were both missing.
    /// </summary>
    private sealed record Move(string Name, string From, string To, bool AlwaysNamed);
    /// <summary>
    /// Values is filled only for On edits and Moves only for Moved edits; Off edits have both
    /// empty.
    /// </summary>
    private sealed record Edit(ChainEffect Effect, EditKind Kind, IReadOnlyList<string> Values, IReadOnlyList<Move> Moves)
    {
        /// <summary>The changed numbers alone, for sentences worded around them.</summary>
        public string Numbers => Kind switch
        {
            EditKind.On => Values.Count == 0 ? L10n.Get("off → on") : L10n.Get("off → on at %@", string.Join(", ", Values)),
            EditKind.Off => "",
            _ => Moves.Count == 1 && !Moves[0].AlwaysNamed
                ? Moves[0].From + " → " + Moves[0].To
                : string.Join(", ", Moves.Select(m => $"{m.Name} {m.From} → {m.To}")),
        };
    }
}
