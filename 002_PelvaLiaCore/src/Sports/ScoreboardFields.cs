using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports
{
    public static class BoardFieldInfo
    {
        /// <summary>
        /// Only the two lamp fields count as lamps.
        /// </summary>
        public static bool IsLamp(this BoardField f) => f is BoardField.FirstLamp or BoardField.SecondLamp;

        /// <summary>
        /// Period and ShotClock appear only when the sport has them; every other field is always
        /// listed, in enum order.
        /// </summary>
        public static List<BoardField> FieldsFor(SportDefinition d)
            => Enum.GetValues<BoardField>().Where(f => f switch
            {
                BoardField.Period => d.HasPeriods,
                BoardField.ShotClock => d.HasShotClock,
                _ => true,
            }).ToList();

        /// <summary>
        /// Editor display names for the region list — the field's default label with the
        /// configured team names.
        /// </summary>
        public static string DisplayName(this BoardField f, string firstShortName, string secondShortName) => f switch
        {
            BoardField.FirstScore => firstShortName.Length == 0 ? L10n.Get("Left Score") : L10n.Get("%@ Score", firstShortName),
            BoardField.SecondScore => secondShortName.Length == 0 ? L10n.Get("Right Score") : L10n.Get("%@ Score", secondShortName),
            BoardField.Clock => L10n.Get("Clock"),
            BoardField.Period => L10n.Get("Period"),
            BoardField.ShotClock => L10n.Get("Shot Clock"),
            BoardField.FirstLamp => L10n.Get("Red Lamp (Left)"),
            _ => L10n.Get("Green Lamp (Right)"),
        };
    }

    /// <summary>One field anchored to the designer's template. Shape-side rects, normalized 0…1.</summary>
    public sealed class BoardRegion
    {
        public BoardField Field { get; set; }
        public RectD Rect { get; set; }

        /// <summary>
        /// Clamps the moved rect inside 0…1 while keeping its size. Example: MinX 0.9, width 0.2,
        /// dx 0 gives MinX 0.8.
        /// </summary>
        public static RectD Shifted(RectD rect, double dx, double dy) => new(
            Math.Min(Math.Max(0, rect.MinX + dx), 1 - rect.Width),
            Math.Min(Math.Max(0, rect.MinY + dy), 1 - rect.Height),
            rect.Width,
            rect.Height);
    }

    /// <summary>A template's pixels over its region — the check that the sign still shows your board.</summary>
    public sealed class BoardAnchor
    {
        public RectD Rect { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Starts empty, so a new anchor never has null pixels.
        /// </summary>
        public List<byte> Pixels { get; set; } = new();
    }
}
