namespace PelvaLia.Core.Ptz;

// The seam the mapper drives, so tests can prove the call pattern without an
// SDK attached; the same shape as Cameras.INdiPtzChannel.
public interface INdiPtzChannel
{
    /// <summary>
    /// Apply never reads this; checking support is left to the caller.
    /// </summary>
    bool IsSupported { get; }
    void PanTiltSpeed(float pan, float tilt);
    void ZoomSpeed(float speed);
    void FocusSpeed(float speed);
    void AutoFocus();
    void StorePreset(int index);
    void RecallPreset(int index, float speed);

    // These are parsed and must reach the channel, so that using one is not a silent no-op.
    void ExposureAuto();
    void WhiteBalanceAuto();
}

public static class NdiPtzMapper
{
    // Returns false for commands that have no NDI equivalent, so callers can
    // treat it as "nothing to do" rather than guess. `WhiteBalanceAuto` counts
    // as handled, so no surface reports it as a command that could not reach
    // the camera.
    public static bool Apply(INdiPtzChannel ndi, PtzCommand command)
    {
        switch (command)
        {
            case PtzCommand.PanTilt pt:
                ndi.PanTiltSpeed(pt.Pan, pt.Tilt);
                return true;
            case PtzCommand.Zoom z:
                ndi.ZoomSpeed(z.Speed);
                return true;
            case PtzCommand.Focus f:
                ndi.FocusSpeed(f.Speed);
                return true;
            case PtzCommand.AutoFocus:
                ndi.AutoFocus();
                return true;
            case PtzCommand.StorePreset sp:
                ndi.StorePreset(sp.Index);
                return true;
            case PtzCommand.RecallPreset rp:
                ndi.RecallPreset(rp.Index, rp.Speed);
                return true;
            // Stop halts pan, tilt and zoom only; a running focus speed is left as it is.
            case PtzCommand.Stop:
                ndi.PanTiltSpeed(0, 0);
                ndi.ZoomSpeed(0);
                return true;
            case PtzCommand.ExposureAuto:
                ndi.ExposureAuto();
                return true;
            case PtzCommand.WhiteBalanceAuto:
                ndi.WhiteBalanceAuto();
                return true;
            default:
                // Nothing is sent to the channel for an unmapped command.
                return false;
        }
    }

    // Kept short on purpose: false positives here only add discovery noise,
    // and real PTZ devices embed these tokens in their NDI source names.
    public static readonly string[] NameKeywords =
    {
        "ptz", "jalrilia", "birddog", "lumens", "avonic", "marshall",
        "panasonic aw-", "sony srg-", "sony brc-", "vaddio", "datavideo",
        "minrray", "zowietek", "obsbot", "tail 2", "tail air",
    };

    public static bool NameSuggestsPtz(string sourceName)
    {
        // Lower-casing the name makes the match case-insensitive, so every keyword must stay
        // lower-case. "Stage PTZ 2" matches through "ptz".
        var lower = sourceName.ToLowerInvariant();
        return NameKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal));
    }
}
