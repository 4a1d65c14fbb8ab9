using System;
using System.Text.Json;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.Creators
{
    /// <summary>What a freeze brings with it: a title card over the stilled
    /// frame, and the desaturate/tint settings that make the stilled layer read
    /// as a deliberate broadcast graphic rather than a technical fault.</summary>
    public sealed class FreezeLook : ITolerant
    {
        public string Name { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string Style { get; set; } = "lowerLeft";

        /// <summary>0 leaves colour untouched; 1 is a straight greyscale desaturate.</summary>
        public double Desaturate { get; set; } = 0;

        /// <summary>Tint strength toward <see cref="TintHue"/>, 0..1.</summary>
        public double Tint { get; set; } = 0;

        /// <summary>The package brand hue (0..1) used when <see cref="Tint"/>
        /// is above zero. Defaults to a cool blue ("standing by"); a host runs
        /// it warmer by setting this, without restyling the card itself.</summary>
        public double TintHue { get; set; } = 0.58;

        /// <summary>
        /// Any other style, including a different casing of "centered", is treated as lower-left.
        /// </summary>
        public bool IsCentered => Style == "centered";

        public static FreezeLook From(JsonElement? cinematicStage)
        {
            FreezeLook look;
            // With no stage object or no "freeze" key, the defaults apply: no desaturation and no
            // tint.
            if (cinematicStage is JsonElement stage && stage.ValueKind == JsonValueKind.Object &&
                stage.TryGetProperty("freeze", out var freeze))
            {
                look = TolerantJson.Read<FreezeLook>(freeze);
            }
            else
            {
                look = new FreezeLook();
            }

            // The clamps run on both paths, so every look leaves here with values in 0..1.
            look.Desaturate = Math.Clamp(look.Desaturate, 0, 1);
            look.Tint = Math.Clamp(look.Tint, 0, 1);
            look.TintHue = Math.Clamp(look.TintHue, 0, 1);
            return look;
        }
    }
}
