/*
 * Holds a fixed table of adjustable effect settings (mostly lengths in seconds, but also frame
 * rates, zoom factors, loudness and shares), one EffectTimingRow per setting. A row ties the
 * setting to a pack id and a store and field pair. It also gives the control its title,
 * printf-style format, scale, range, step, default, an optional floor and a caption.
 * EffectTimingCatalog builds the whole table once in a static initializer and exposes it as a
 * read-only list, so callers read rows but cannot add them. The record does not check its values,
 * so each range holds only because of the numbers written into the table.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.SettingsViews
{
    /// <summary>
    /// Every length PelvaLia applies live to a program or recording frame, gathered in one place
    /// so nothing fires at a length nobody can change. Each row names the framework store and field
    /// the length lives in, and the pack that provides it.
    /// </summary>
    public sealed record EffectTimingRow(
        string Group,
        string Pack,
        string Store,
        string Field,
        string Title,
        string Format,
        double Scale,
        double Min,
        double Max,
        double Step,
        double Default,
        double? Floor,
        string Caption,
        bool FullOnly = true);

    /// <summary>
    /// Has no state beyond Rows, so a new setting means a new row with all thirteen positional
    /// values in the record's order. Swapping two of Scale, Min, Max, Step or Default still
    /// compiles, because all five are double.
    /// </summary>
    public static class EffectTimingCatalog
    {
        /// <summary>
        /// Rows of the same Group sit together in the order listed. Pack does not decide Store: the
        /// Crash Zoom rows name pack creatorEffects but store cinematicLookTuning. In every row
        /// Default lies between Min and Max, and Floor is null or no higher than Min; Shutter
        /// floor, for example, has Min 4 and Floor 1. No row passes FullOnly, so every row keeps
        /// its default of true. Percent rows pair Scale 100 with a stored share: Ramp slow speed
        /// stores 0.25, which its caption calls 25%.
        /// </summary>
        public static readonly IReadOnlyList<EffectTimingRow> Rows =
        [
            new EffectTimingRow(
                "Camera Shake", "cinematicMotion", "cameraShakeRampSeconds", "cameraShakeRampSeconds",
                "Shake ease", "%.1f sec", 1.0, 0.0, 3.0, 0.1, 0.6, 0,
                "How long Camera Shake takes to build when switched on, and to settle when switched off. 0 starts and stops at once. Switch it on per camera from the camera's Movement tab. Movie Pack."),
            new EffectTimingRow(
                "Crash Zoom", "creatorEffects", "cinematicLookTuning", "crashZoomInSeconds",
                "Crash zoom in", "%.2f sec", 1.0, 0.0, 1.0, 0.01, 0.15, 0,
                "How long the Crash Zoom push-in takes. Very short is the point; 0 jumps straight in. Creators Pack."),
            new EffectTimingRow(
                "Crash Zoom", "creatorEffects", "cinematicLookTuning", "crashZoomHoldSeconds",
                "Crash zoom hold", "%.2f sec", 1.0, 0.0, 10.0, 0.1, 1.5, 0,
                "How long Crash Zoom stays zoomed in. 0 holds until you fire it again. Creators Pack."),
            new EffectTimingRow(
                "Crash Zoom", "creatorEffects", "cinematicLookTuning", "crashZoomOutSeconds",
                "Crash zoom out", "%.2f sec", 1.0, 0.0, 3.0, 0.05, 0.5, 0,
                "How long Crash Zoom takes to ease back to the whole picture. 0 snaps back. Creators Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "aspectChangeSeconds",
                "Aspect change", "%.1f sec", 1.0, 0.0, 5.0, 0.1, 1.2, 0,
                "How long the black bars take to open or close when the Aspect Mask ratio changes or is switched on or off. 0 changes at once. Set the look per camera in the Cinematic pane. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "lightLeakRampSeconds",
                "Leak ramp", "%.2f sec", 1.0, 0.0, 5.0, 0.05, 0.6, 0,
                "How long a Light Leaks burst takes to build from nothing to full strength. 0 is instant. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "lightLeakHoldSeconds",
                "Leak hold", "%.2f sec", 1.0, 0.0, 10.0, 0.1, 1.0, 0,
                "How long a Light Leaks burst stays at full strength before it fades. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "lightLeakFadeSeconds",
                "Leak fade", "%.2f sec", 1.0, 0.0, 10.0, 0.1, 1.5, 0,
                "How long a Light Leaks burst takes to fade away. 0 ends it at once. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "heroPushSeconds",
                "Hero push", "%.2f sec", 1.0, 0.0, 15.0, 0.1, 3.0, 0,
                "How long the Product Hero Shot push-in, vignette and glow take to build. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "heroHoldSeconds",
                "Hero hold", "%.2f sec", 1.0, 0.0, 15.0, 0.1, 2.0, 0,
                "How long the Product Hero Shot holds at full push before it releases. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "heroReleaseSeconds",
                "Hero release", "%.2f sec", 1.0, 0.0, 15.0, 0.1, 1.5, 0,
                "How long the Product Hero Shot takes to ease back out. 0 snaps back. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicLookTuning", "shutterMinOutputFps",
                "Shutter floor", "%.0f fps", 1.0, 4.0, 30.0, 1.0, 12.0, 1,
                "The slowest Shutter Angle may hold a camera's picture when the angle is under 180 degrees. Higher keeps motion smoother; lower strobes harder. A slow camera is never held further. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampClipSeconds",
                "Ramp clip", "%.1f sec", 1.0, 1.0, 30.0, 0.5, 6.0, 1,
                "How many of the last seconds Speed Ramp cuts from the camera. Limited to what the replay buffer has kept. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampSlowRate",
                "Ramp slow speed", "%.0f%%", 100.0, 0.05, 1.0, 0.05, 0.25, 0.05,
                "How fast the slow part of a Speed Ramp plays, as a share of real time: 25% is a quarter speed. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampInAtSeconds",
                "Ramp slows at", "%.1f sec", 1.0, 0.0, 30.0, 0.1, 2.0, 0,
                "How far into the clip the Speed Ramp starts to slow down. Before that it plays in real time. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampInSeconds",
                "Ramp slows over", "%.1f sec", 1.0, 0.0, 10.0, 0.1, 0.6, 0,
                "How long the Speed Ramp takes to ease from real time into slow motion. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampOutSeconds",
                "Ramp recovers over", "%.1f sec", 1.0, 0.0, 10.0, 0.1, 0.8, 0,
                "How long the end of the clip takes to ease from slow motion back to real time. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "speedRampSmoothFps",
                "Smooth from", "%.0f fps", 1.0, 10.0, 120.0, 1.0, 50.0, 10,
                "A camera measured below this frame rate gets a warning on the Speed Ramp card, because its slow motion will look steppy. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "freezeHoldSeconds",
                "Freeze hold", "%.1f sec", 1.0, 0.0, 30.0, 0.5, 0.0, 0,
                "How long Freeze Frame holds before it lets go. 0 holds until you press it again. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "freezeSlideSeconds",
                "Name card slide", "%.2f sec", 1.0, 0.0, 3.0, 0.05, 0.4, 0,
                "How long the Freeze Frame name card takes to slide in. 0 puts it up at once. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "slateHoldSeconds",
                "Slate hold", "%.1f sec", 1.0, 0.5, 15.0, 0.5, 3.0, 0.5,
                "How long the clapper slate shows at the start of a recording before the clap. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "slateTailHoldSeconds",
                "Tail slate hold", "%.1f sec", 1.0, 0.5, 15.0, 0.5, 2.0, 0.5,
                "How long the upside-down tail slate shows before Stop Recording takes effect. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "slateClapFlashSeconds",
                "Clap flash", "%.2f sec", 1.0, 0.02, 0.5, 0.01, 0.08, 0.02,
                "How long the white clap flash lasts at the end of a slate. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "slateBeepVolume",
                "Beep volume", "%.0f%%", 100.0, 0.0, 1.0, 0.05, 0.6, 0,
                "How loud the slate's clap beep is. It stays silent while streaming or sending NDI, so it never goes out live; the white clap flash still marks sync. Movie Pack."),
            new EffectTimingRow(
                "Cinematic", "cinematicMotion", "cinematicStageTuning", "slateBeepSeconds",
                "Beep length", "%.2f sec", 1.0, 0.02, 1.0, 0.01, 0.12, 0.02,
                "How long the slate's clap beep sounds. Movie Pack."),

            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "matteSampleSeconds",
                "Matte refresh", "%.2f sec", 1.0, 0.1, 2.0, 0.05, 0.2, null,
                "How often each camera finds the person for background effects and text behind them. Shorter follows movement more tightly and uses more of the Mac. Set the effects per camera in the camera's Effects tab."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInZoom",
                "Punch In zoom", "%.1f×", 1.0, 1.1, 3.0, 0.05, 1.6, null,
                "How far Punch In zooms toward the face."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInEaseInSeconds",
                "Punch In speed", "%.2f sec", 1.0, 0.0, 1.0, 0.01, 0.12, 0,
                "How long the snap in takes. 0 cuts straight in."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInHoldSeconds",
                "Punch In hold", "%.2f sec", 1.0, 0.0, 10.0, 0.1, 1.5, 0,
                "How long it stays in before easing back. Press ⌃⌥P again to come back early."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInEaseOutSeconds",
                "Punch In return", "%.2f sec", 1.0, 0.0, 2.0, 0.05, 0.4, 0,
                "How long the ease back to the whole picture takes. 0 cuts straight back."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInLoudnessThreshold",
                "Loud enough at", "%.0f LUFS", 1.0, -40.0, 0.0, 1.0, -12.0, null,
                "Punches in on the live camera when the program's momentary loudness rises past this. Normal speech is around −23; a shout or a big laugh is above −14."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "punchInLoudCooldownSeconds",
                "Loud moment cooldown", "%.2f sec", 1.0, 0.5, 30.0, 0.5, 5.0, 0,
                "The least time between two automatic punch-ins."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "freezeSeconds",
                "Freeze length", "%.2f sec", 1.0, 0.2, 10.0, 0.1, 1.5, 0.1,
                "How long ⌃⌥Z holds the program on one frame. Press again to let go early."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "shakeSeconds",
                "Shake length", "%.2f sec", 1.0, 0.1, 3.0, 0.05, 0.5, 0.05,
                "How long the ⌃⌥K camera hit takes to settle."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "shakeStrength",
                "Shake strength", "%.0f%%", 100.0, 0.05, 1.0, 0.01, 0.6, null,
                "How hard the hit is. The picture zooms in a touch so no edge ever shows."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "shakeSpeed",
                "Shake speed", "%.1f×", 1.0, 0.25, 4.0, 0.05, 1.0, null,
                "How fast the hit jitters."),
            new EffectTimingRow(
                "Camera Effects", "creatorEffects", "creatorEffectsTuning", "flashSeconds",
                "Flash length", "%.2f sec", 1.0, 0.05, 2.0, 0.05, 0.35, 0.05,
                "How long the ⌃⌥F white flash takes to fade."),
        ];
    }
}
