using System;
using System.Text.Json;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.Creators
{
    /// <summary>Numeric tuning for the Creators' Studio cinematic stage moves —
    /// the speed ride and the freeze hold — zero-safe defaults so an omitted
    /// key never disables one.</summary>
    public sealed class CinematicStageTuning : ITolerant
    {
        /// <summary>Speed ride: a short room clip is drawn out at
        /// <see cref="SpeedRampSlowRate"/>; the played clip comes back to
        /// normal near its end after <see cref="SpeedRampInAtSeconds"/>, with
        /// smooth in/out ramps. A long clip plays at normal speed.</summary>
        public double SpeedRampClipSeconds { get; set; } = 6.0;
        public double SpeedRampSlowRate { get; set; } = 0.25;
        public double SpeedRampInAtSeconds { get; set; } = 2.0;
        public double SpeedRampInSeconds { get; set; } = 0.6;
        public double SpeedRampOutSeconds { get; set; } = 0.8;
        /// <summary>Frame rate the in-between frames are synthesised up to
        /// during the ride, so the held clip moves smoothly.</summary>
        public double SpeedRampSmoothFps { get; set; } = 50;

        /// <summary>Freeze hold, independent of slide duration.</summary>
        public double FreezeHoldSeconds { get; set; } = 0;
        /// <summary>Freeze slide-on duration; 0 cuts hard.</summary>
        public double FreezeSlideSeconds { get; set; } = 0.4;

        public static CinematicStageTuning From(JsonElement? tuning)
        {
            var t = TolerantJson.Read<CinematicStageTuning>(tuning);
            // The slow rate is kept within 0.05..1, so the ride never stalls at 0 and never speeds
            // up. At 0.25, one second of clip plays over four.
            t.SpeedRampClipSeconds = Math.Clamp(t.SpeedRampClipSeconds, 1, 30);
            t.SpeedRampSlowRate = Math.Clamp(t.SpeedRampSlowRate, 0.05, 1);
            t.SpeedRampInAtSeconds = Math.Max(0, t.SpeedRampInAtSeconds);
            t.SpeedRampInSeconds = Math.Max(0, t.SpeedRampInSeconds);
            t.SpeedRampOutSeconds = Math.Max(0, t.SpeedRampOutSeconds);
            // This is at least 1 fps, so the synthesised rate is never zero.
            t.SpeedRampSmoothFps = Math.Max(1, t.SpeedRampSmoothFps);
            // A hold of 0 is kept on purpose: FreezeMath treats 0 as a freeze that never ends on
            // its own.
            t.FreezeHoldSeconds = Math.Max(0, t.FreezeHoldSeconds);
            t.FreezeSlideSeconds = Math.Max(0, t.FreezeSlideSeconds);
            return t;
        }
    }
}
