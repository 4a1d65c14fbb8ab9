/*
 * Maps each camera tile action to a stored string id, a localized title, an icon glyph and an
 * availability rule, then builds the speed dial from these. Resolve filters DefaultOrder by the
 * SpeedDialContext, puts the user's pinned ids first, fills the rest by usage count and cuts to
 * the clamped slot count. RecordUse and SetPinned update the AppSettings data that Resolve reads.
 * FanOffsets, Radius and FitsHeight place the resolved buttons on a half circle.
 */
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.ViewModels.Cameras
{
    public static class CameraSpeedDial
    {
        /// <summary>
        /// Resolve clamps any requested slot count into MinSlots..MaxSlots, so 0 yields 2 slots and
        /// 10 yields 6.
        /// </summary>
        public const int MinSlots = 2;
        public const int MaxSlots = 6;
        public const int DefaultSlots = 4;

        /// <summary>
        /// These strings are the keys used in pinned lists and usage counts, so changing one
        /// orphans saved settings. Every action not listed here, including ScoreboardBoxes, maps to
        /// "scoreboardBoxes".
        /// </summary>
        public static string Raw(this CameraTileAction a) => a switch
        {
            CameraTileAction.OnAir => "onAir",
            CameraTileAction.CameraActions => "cameraActions",
            CameraTileAction.Capture => "capture",
            CameraTileAction.Mute => "mute",
            CameraTileAction.PtzPad => "ptzPad",
            CameraTileAction.CameraSettings => "cameraSettings",
            CameraTileAction.NextZone => "nextZone",
            CameraTileAction.StageZone => "stageZone",
            CameraTileAction.GraphicContent => "graphicContent",
            CameraTileAction.PortraitMode => "portraitMode",
            CameraTileAction.LowBandwidth => "lowBandwidth",
            CameraTileAction.AlwaysAvailable => "alwaysAvailable",
            _ => "scoreboardBoxes",
        };

        /// <summary>
        /// Casting to nullable makes FirstOrDefault return null for an unknown string rather than
        /// the enum's zero value.
        /// </summary>
        public static CameraTileAction? FromRaw(string raw)
            => DefaultOrder.Cast<CameraTileAction?>().FirstOrDefault(a => a!.Value.Raw() == raw);

        /// <summary>
        /// The English text is passed to L10n.Get as the lookup key; ScoreboardBoxes falls through
        /// to the discard arm.
        /// </summary>
        public static string Title(this CameraTileAction a) => a switch
        {
            CameraTileAction.OnAir => L10n.Get("Put Camera On Air"),
            CameraTileAction.CameraActions => L10n.Get("Camera Actions"),
            CameraTileAction.Capture => L10n.Get("Capture Still"),
            CameraTileAction.Mute => L10n.Get("Mute Camera"),
            CameraTileAction.PtzPad => L10n.Get("PTZ Controls"),
            CameraTileAction.CameraSettings => L10n.Get("Camera Settings"),
            CameraTileAction.NextZone => L10n.Get("Move to Next Zone"),
            CameraTileAction.StageZone => L10n.Get("Draw or Edit Stage Zone"),
            CameraTileAction.GraphicContent => L10n.Get("Graphic Content"),
            CameraTileAction.PortraitMode => L10n.Get("Portrait Mode"),
            CameraTileAction.LowBandwidth => L10n.Get("Low Bandwidth Mode"),
            CameraTileAction.AlwaysAvailable => L10n.Get("Always Available Camera"),
            _ => L10n.Get("Scoreboard Boxes"),
        };

        // Segoe Fluent Icons codepoints.
        public static string Glyph(this CameraTileAction a) => a switch
        {
            CameraTileAction.OnAir => "\uE7F4",
            CameraTileAction.CameraActions => "\uE768",
            CameraTileAction.Capture => "\uE722",
            CameraTileAction.Mute => "\uE74F",
            CameraTileAction.PtzPad => "\uE7C9",
            CameraTileAction.CameraSettings => "\uE713",
            CameraTileAction.NextZone => "\uE893",
            CameraTileAction.StageZone => "\uE7B3",
            CameraTileAction.GraphicContent => "\uEB9F",
            CameraTileAction.PortraitMode => "\uE70F",
            CameraTileAction.LowBandwidth => "\uE839",
            CameraTileAction.AlwaysAvailable => "\uE73E",
            _ => "\uE80F",    // ScoreboardBoxes
        };

        /// <summary>
        /// OnAir, Mute and CameraSettings fall to the default arm and are always available.
        /// </summary>
        public static bool IsAvailable(this CameraTileAction a, SpeedDialContext c) => a switch
        {
            CameraTileAction.CameraActions or CameraTileAction.PtzPad or CameraTileAction.StageZone
                => c.HasPtzOrVirtualPtz,
            CameraTileAction.NextZone => c.HasPtzOrVirtualPtz && c.PositionedZones >= 2,
            CameraTileAction.Capture => c.HasFrame && !c.IsGraphicContent,
            CameraTileAction.LowBandwidth => c.IsNdi && c.HasReceiver,
            CameraTileAction.ScoreboardBoxes => c.IsBoardReaderCamera,
            CameraTileAction.AlwaysAvailable => c.IsCompanion,
            CameraTileAction.GraphicContent or CameraTileAction.PortraitMode => true,
            _ => true,
        };

        /// <summary>
        /// Pinned actions first (in user order), then the most-used remaining actions,
        /// truncated to the slot count. Unavailable actions never appear.
        /// </summary>
        public static IReadOnlyList<CameraTileAction> Resolve(
            SpeedDialContext context, IReadOnlyList<string> pinned, IReadOnlyDictionary<string, int> usage, int slots)
        {
            // Keeps DefaultOrder so ties in usage below resolve in canonical order.
            var available = DefaultOrder.Where(a => a.IsAvailable(context)).ToList();
            // OfType drops ids FromRaw could not parse, Distinct keeps the first of any repeated
            // pin, and pins for unavailable actions are skipped but stay in settings.
            var pins = pinned.Select(FromRaw).OfType<CameraTileAction>().Distinct().Where(available.Contains).ToList();
            // The index i is taken after pins are removed and breaks usage ties. For example, two
            // unused actions keep their DefaultOrder positions, and missing keys count as zero.
            var rest = available.Where(a => !pins.Contains(a))
                .Select((a, i) => (a, i, n: usage.GetValueOrDefault(a.Raw())))
                .OrderByDescending(x => x.n).ThenBy(x => x.i)
                .Select(x => x.a);
            // Pins come first even if they fill every slot. If fewer actions are available than
            // slots, the list is shorter.
            return pins.Concat(rest).Take(Math.Clamp(slots, MinSlots, MaxSlots)).ToList();
        }

        // Settings-backed conveniences.
        public static IReadOnlyList<CameraTileAction> Resolve(AppSettings settings, SpeedDialContext context)
            => Resolve(context, settings.PinnedCameraTileActionIds, settings.CameraTileActionUsage, settings.CameraSpeedDialSlots);

        /// <summary>
        /// A missing key starts from zero, so the first use stores 1.
        /// </summary>
        public static void RecordUse(AppSettings settings, CameraTileAction action)
            => settings.CameraTileActionUsage[action.Raw()] = settings.CameraTileActionUsage.GetValueOrDefault(action.Raw()) + 1;

        public static void SetPinned(AppSettings settings, CameraTileAction action, bool pinned)
        {
            // Works on a copy and assigns it back, so the settings property setter sees the
            // change.
            var pins = settings.PinnedCameraTileActionIds.ToList();
            // Removing an id that is not pinned changes nothing, so unpinning twice is harmless.
            pins.Remove(action.Raw());              // re-pinning moves the action to the end
            if (pinned) pins.Add(action.Raw());
            settings.PinnedCameraTileActionIds = pins;
        }

        /// <summary>
        /// Offsets of <paramref name="count"/> buttons along a half circle whose radius
        /// is given by <see cref="Radius"/>. Item 0 is at one end of the arc and the
        /// last item at the other.
        /// </summary>
        public static IReadOnlyList<(double X, double Y)> FanOffsets(int count, double buttonSize, double spacing)
        {
            if (count <= 0) return [];
            var radius = Radius(count, buttonSize, spacing);
            // A single button sits where the middle of a longer arc would be.
            if (count == 1) return [(-radius, 0)];                         // apex
            return Enumerable.Range(0, count)
                .Select(i =>
                {
                    // For count 3 the angles are -90°, 0° and 90°, giving (0,-r), (-r,0) and
                    // (0,r): the arc bulges toward negative X and its ends sit at Y = ±r.
                    var angle = -Math.PI / 2 + i * Math.PI / (count - 1);  // -90° → 90°
                    return (-radius * Math.Cos(angle), radius * Math.Sin(angle));
                })
                .ToList();
        }

        /// <summary>
        /// The half-arc length π·r is set to (count-1) button pitches, so adjacent centers sit one
        /// pitch apart along the arc. The pitch is the minimum radius. With size 40 and spacing 8,
        /// count 6 gives 48·5/π ≈ 76.4, while count 3 gives ≈ 30.6 and is raised to 48.
        /// </summary>
        public static double Radius(int count, double buttonSize, double spacing)
            => count > 1 ? Math.Max(buttonSize + spacing, (buttonSize + spacing) * (count - 1) / Math.PI)
                         : buttonSize + spacing;

        /// <summary>True when an arc of <paramref name="count"/> buttons fits in a tile this tall.</summary>
        public static bool FitsHeight(double tileHeight, int count, double buttonSize, double spacing)
            => tileHeight >= 2 * Radius(count, buttonSize, spacing) + buttonSize;

        /// <summary>Canonical order.</summary>
        public static IReadOnlyList<CameraTileAction> DefaultOrder { get; } =
            Enum.GetValues<CameraTileAction>();
    }
}
