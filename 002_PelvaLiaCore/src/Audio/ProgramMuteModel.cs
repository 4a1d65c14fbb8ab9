namespace PelvaLia.Core.Audio;

/// <summary>
/// Decision core for the broadcast-mute and master-fader controls, kept here
/// (next to MainInputMute) so both are unit-testable without a UI.
///
/// Muting the broadcast sets the broadcast gain to exact zero; it has no
/// effect on the local monitor path. The menu bar Mute owns OUTPUT muting;
/// this class also covers the fader control, which drives the broadcast
/// stage only.
/// </summary>
public sealed class ProgramMuteModel
{
    /// <summary>
    /// Below this gain a pre-mute level is treated as silence on restore, and
    /// un-muting restores unity (0.02 ≈ -34 dBFS).
    /// </summary>
    public const float LiftBelow = 0.02f;

    /// <summary>Fader dB scale floor/ceiling: the floor reads as -∞ and mutes;
    /// values above the ceiling saturate.</summary>
    public const float FaderFloorDb = -60f;
    public const float FaderMaxDb = 12f;

    public bool BroadcastMuted { get; private set; }

    /// <summary>The broadcast master before OUTPUT mute took it to zero,
    /// held so un-muting restores the pre-mute broadcast master level. A
    /// model state, not the persisted fader.</summary>
    public float PreBroadcastMuteMasterVolume { get; private set; } = 1f;

    /// <summary>
    /// Returns the destination broadcast-stage gain rather than writing it —
    /// the caller applies it (and fades, when it has a master to ramp), which
    /// keeps this class free of any mixer/clock reference and unit-testable.
    /// </summary>
    public float SetBroadcastMuted(bool muted, float masterVolume)
    {
        if (muted)
        {
            // The pre-mute level is captured only on the first mute and only from a positive
            // master. Repeat mutes, or muting at zero, keep the earlier level.
            if (!BroadcastMuted)
                PreBroadcastMuteMasterVolume = masterVolume > 0 ? masterVolume : PreBroadcastMuteMasterVolume;
            BroadcastMuted = true;
            return 0f;
        }

        BroadcastMuted = false;
        return PreBroadcastMuteMasterVolume;
    }

    /// <summary>The full OUTPUT-mute policy for the menu bar and report
    /// surface: store the pre-mute level and silence exactly. Unmuting to a
    /// pre-mute level under LiftBelow restores unity instead, so a Mute press
    /// always lands audibly rather than returning to a sub-audible master.</summary>
    public float SetOutputMuted(bool muted, float masterVolume)
    {
        var restored = SetBroadcastMuted(muted, masterVolume);
        // Example: pre-mute master 0.01 is below LiftBelow, so unmuting returns 1 instead of 0.01.
        return muted || restored >= LiftBelow ? restored : 1f;
    }

    /// <summary>Menu Mute: the same exact-zero output mute, on or off.</summary>
    public float ToggleMenuMute(float masterVolume) => SetOutputMuted(masterVolume > 0, masterVolume);

    /// <summary>
    /// Map a fader drag in dB to (behaviorally muted, destination master).
    /// -∞ (the floor) mutes; moving up out of a mute clears it; values
    /// saturate at <see cref="FaderMaxDb"/>.
    /// </summary>
    public (bool Muted, float Master) FromFaderDb(float db, float currentMaster)
    {
        // Anything at or below -59.99 dB counts as the floor.
        if (db <= FaderFloorDb + 0.01f)
            return (true, SetBroadcastMuted(true, currentMaster));

        if (BroadcastMuted)
            SetBroadcastMuted(false, currentMaster);
        // Example: -6 dB gives 10^(-0.3) ≈ 0.501. Anything above 12 dB is treated as 12.
        return (false, MathF.Pow(10f, Math.Min(db, FaderMaxDb) / 20f));
    }

    /// <summary>Fader readout: "−∞ dB" at the floor, "+0.8 dB" above unity.</summary>
    public static string FaderText(float db)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        if (db <= FaderFloorDb + 0.01f) return "−∞ dB";
        // The 0.049 cut keeps values that print as "0.0" from gaining a plus sign.
        if (db > 0.049f) return "+" + db.ToString("0.0", ci) + " dB";
        return db.ToString("0.0", ci) + " dB";
    }
}

/// <summary>
/// Mute state for the main input: remembers the input gain before muting and
/// returns it on unmute.
/// </summary>
public sealed class MainInputMute
{
    public bool Muted { get; private set; }

    public float PreMuteInputGain { get; set; } = 1f;

    /// <summary>Returns the input gain to apply.</summary>
    public float SetMuted(bool muted, float inputGain)
    {
        if (muted)
        {
            // Captured only on the first mute, so muting twice keeps the original gain.
            if (!Muted)
                PreMuteInputGain = inputGain;
            Muted = true;
            return 0f;
        }

        Muted = false;
        return PreMuteInputGain;
    }

    /// <summary>Whether the gain restored on unmute is effectively silent.</summary>
    public static bool UnmuteWillBeSilent(float restoredGain) => restoredGain <= 0.02f;
}
