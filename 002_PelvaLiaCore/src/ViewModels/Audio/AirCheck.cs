/*
 * Turns one snapshot of mix, engine, fader, loudness and input state into the AirCheck banner's
 * state, headline, detail, action and button texts. Evaluate gets the output state from
 * AudioClassifier and builds the texts and action for that state. SilenceReason is public and is
 * also reused inside the silent headline. Nothing is stored between calls.
 */
using System.Globalization;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Audio;

// Pure classification + verdicts for the AirCheck banner.
// Localised strings are reached via L10n.Get.


public sealed record AirCheckInputs(bool MixMuted, bool EngineStopped, float MasterVolume,
    double LowOutputWarningDb, bool RecordingOrBroadcasting, LoudnessReading Loudness,
    double TargetLufs, double LowLoudnessWarningLu, float InputGain, int MutedInputs, bool StreamMuted);

public static class AirCheck
{
    public static string SilenceReason(AirCheckInputs i)
    {
        // Mute is checked first, so a muted mix is reported as muted even when the engine has also
        // stopped.
        if (i.MixMuted) return L10n.Get("The Final Mix is muted");
        // The fader reason is the fallback when neither flag is set.
        return L10n.Get(i.EngineStopped ? "The audio engine has stopped" : "The Final Mix fader is all the way down");
    }

    public static AirCheckState Evaluate(AirCheckInputs i)
    {
        // The silence test runs first, and its result goes to the classifier together with the
        // fader level, the warning threshold, the recording flag and the integrated loudness
        // against target.
        var state = AudioClassifier.OutputState(
            AudioClassifier.IsOutputSilent(i.MixMuted, i.EngineStopped, i.MasterVolume),
            i.MasterVolume, i.LowOutputWarningDb, i.RecordingOrBroadcasting,
            i.Loudness.HasSignal, i.Loudness.Integrated, i.TargetLufs, i.LowLoudnessWarningLu);

        switch (state)
        {
            case AudioOutputState.Silent:
            {
                // The button label and the action follow the same order as SilenceReason: mute,
                // then stopped engine, then fader.
                var button = i.MixMuted ? L10n.Get("Unmute") : i.EngineStopped ? L10n.Get("Restart") : L10n.Get("Bring it up");
                return new AirCheckState(
                    state,
                    L10n.Get("SILENT — %@", SilenceReason(i)),
                    L10n.Get("Nothing is reaching the recording, the stream or the captions."),
                    i.MixMuted ? AirCheckAction.UnmuteMix : i.EngineStopped ? AirCheckAction.Restart : AirCheckAction.BringItUp,
                    button, "");
            }
            case AudioOutputState.Low:
            {
                // Converts the linear fader to dB. The 1e-6 floor keeps a zero fader at -120 dB
                // instead of negative infinity; for example, 0.5 gives about -6.0 dB.
                var db = 20 * Math.Log10(Math.Max(i.MasterVolume, 1e-6));
                // Blames the fader when it is under the warning level, otherwise the loudness
                // shortfall. For example, a target of -16 and an integrated reading of -23.4 give
                // 7 LU.
                var reason = db < i.LowOutputWarningDb
                    ? L10n.Get("The Final Mix fader is at %@ dB", db.ToString("0.0", CultureInfo.InvariantCulture))
                    : L10n.Get("The mix is %lld LU under target", (int)Math.Round(i.TargetLufs - i.Loudness.Integrated));
                var banner = L10n.Get("BARELY AUDIBLE — the stream is nearly silent");
                // Any fader more than half a dB below unity is fixed by the fader, and input gain
                // is offered only near 0 dB.
                if (db < -0.5)
                    return new AirCheckState(state, banner, reason, AirCheckAction.BringItUp, L10n.Get("Bring it up"),
                        L10n.Get("Puts the Final Mix fader back at 0.0 dB, where it was before somebody moved it."));
                var headroom = InputLift.HeadroomDb(i.InputGain);
                if (headroom > 0.1)
                {
                    // Each press lifts at most 6 dB: headroom of 9.2 gives 6, and 2.6 gives 3.
                    var lift = (int)Math.Round(Math.Min(6.0, headroom));
                    return new AirCheckState(state, banner, reason, AirCheckAction.RaiseInput, L10n.Get("Raise input"),
                        L10n.Get("The Final Mix fader is already at 0.0 dB, so this raises the input gain by %lld dB instead. Press it again if it is still low.", lift));
                }
                // With no input headroom left, no action or button is offered.
                return new AirCheckState(state, banner, L10n.Get("%@ — input gain is already at maximum, so it has to come up at the desk", reason), AirCheckAction.None, "", "");
            }
            // Every state other than Silent and Low is reported as on air.
            default:
            {
                var gainText = GainStagingText(i.MasterVolume);
                var inputs = i.MutedInputs == 0 ? L10n.Get("every input live")
                    : i.MutedInputs == 1 ? L10n.Get("1 input muted")
                    : L10n.Get("%lld inputs muted", i.MutedInputs);
                // The parts are joined with middle dots, and "stream muted" is appended only when
                // the stream is muted.
                var detail = L10n.Get("Final mix") + " " + gainText + " · " + inputs
                             + (i.StreamMuted ? " · " + L10n.Get("stream muted") : "");
                return new AirCheckState(
                    state, L10n.Get("ON AIR — audio is going out"), detail,
                    AirCheckAction.MuteAll, L10n.Get("Mute all"),
                    L10n.Get("Silences everything going out. The banner will say so."));
            }
        }
    }

    private static string GainStagingText(float master) => GainStaging.DbText(master);
}
