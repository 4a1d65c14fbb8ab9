using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// <summary>How a device's settings, a voice boost, and the chain switch turn into running processor parameters.</summary>
public static class ChainResolver
{
    /// <summary>The chain's parameters for a device under the current chain switch and voice boost.</summary>
    public static ChainParams Resolve(DeviceAudioProfile baseProfile, VoiceAdjustment? voice, bool chainOn, double headBoostDb = 0)
    {
        // A null voice leaves the stored profile as it is; only a present voice adjustment
        // reshapes it.
        var profile = voice is null ? baseProfile : baseProfile.Applying(voice);
        // The head boost and the voice's own gain are added in dB before the chain parameters are
        // built.
        return ChainParams.From(profile, chainOn, headBoostDb + ProfileVoiceExtensions.VoiceGainDb(voice));
    }

    /// <summary>The main input's effective gain, and the chain parameters resolved under its head boost.</summary>
    public static (float Effective, ChainParams Params) MainInput(DeviceAudioProfile baseProfile,
        VoiceAdjustment? voice, bool chainOn, float inputGain, bool backupCarriesAudio)
    {
        var (effective, headBoostDb) = GainStaging.MainInput(inputGain, backupCarriesAudio);
        return (effective, Resolve(baseProfile, voice, chainOn, headBoostDb));
    }

    /// <summary>A channel's level: full unless it is the configured backup camera and the backup is not engaged,
    /// in which case it runs at the standby level.</summary>
    public static float BackupStandbyGain(bool isConfiguredBackupCamera, bool backupEngaged, float standbyLevel)
    {
        // Channels that are not the configured backup camera, and an engaged backup, always run at
        // full level.
        if (!isConfiguredBackupCamera || backupEngaged) return 1f;
        // Clamped so standby can only attenuate or mute, never boost: 1.5 becomes 1 and -0.2
        // becomes 0.
        return Math.Clamp(standbyLevel, 0f, 1f);
    }

    /// <summary>The raw (uncompressed) recording track's gain: master output attenuation times its own input gain.</summary>
    public static float RawRecordingScale(float masterVolume, float inputGain)
        => GainStaging.MasterAttenuation(masterVolume) * Math.Clamp(inputGain, 0f, 4f);
}
