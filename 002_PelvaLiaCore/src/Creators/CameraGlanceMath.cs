using System;

namespace PelvaLia.Core.Creators
{
    /// <summary>
    /// Where one camera sits relative to where the presenter is facing, as a
    /// plain sentence — the same glance a camera-operator gives when the
    /// presenter calls for one off-screen.
    ///
    /// Pure math: angles in, a word out, and the whole of it is reachable
    /// without the API server or the presenter panel.
    /// </summary>
    public static class CameraGlanceMath
    {
        /// <summary>Up to 15° off dead-ahead still counts as straight ahead — a
        /// glance, not a critique, and a presenter standing still never hears
        /// "slightly left" about a camera they are pointing at.</summary>
        public const double StraightAheadDegrees = 15;

        /// <summary>15° to 45° reads as "slightly". From there the direction is
        /// plainly off to one side, up to the point anyone points.</summary>
        public const double SlightDegrees = 45;

        /// <summary>Side of dead ahead up to this, "right-left" still works;
        /// beyond it the ordinary words stop naming a real direction — the
        /// camera is to the side and behind.</summary>
        public const double NormalDegrees = 100;

        /// <summary>Side of dead ahead up to this gets the "hard" word; past it
        /// the camera is dead behind.</summary>
        public const double HardDegrees = 150;

        /// <summary>How far above the presenter's eyes a camera has to be before
        /// the glance says "above" rather than just low. A camera on a tripod at
        /// waist height next to the desk is "level" — naming it above every eye
        /// sphere in the Studio would make the cue meaningless.</summary>
        public const double ElevationDegrees = 12;

        /// <summary>
        /// Compass bearing from one spot to another, 0..360 the way people give
        /// one: 0 is the Studio's front (+y away from the camera), 90 is the
        /// presenter's right, 180 behind, 270 their left. The parameters are
        /// plain coordinates rather than the placement records, so the glance
        /// stays drivable without a presenter and a camera in hand.
        /// </summary>
        public static double Bearing(double fromX, double fromY, double toX, double toY)
        {
            var dx = toX - fromX;
            var dy = toY - fromY;
            // A camera on the presenter's own spot has no direction, so it reads as bearing 0, the
            // Studio's front.
            if (dx == 0 && dy == 0) return 0;
            // Atan2 takes (dx, dy) rather than (dy, dx), so the angle runs clockwise from +y. For
            // example, dx=1, dy=0 gives 90 (right) and dx=0, dy=-1 gives 180.
            return Normalised(Math.Atan2(dx, dy) * 180.0 / Math.PI);
        }

        /// <summary>Wrapped into [0, 360) — 360 reads as 0 and never escapes.</summary>
        public static double Normalised(double degrees)
        {
            // C# % keeps the dividend's sign, so -90 % 360 is -90 and needs the +360 below to
            // become 270. 720 wraps to 0.
            var wrapped = degrees % 360;
            return wrapped < 0 ? wrapped + 360 : wrapped;
        }

        /// <summary>The signed turn from <paramref name="heading"/> to
        /// <paramref name="target"/>: positive is a turn to the right, negative
        /// left, and the result never leaves [-180, 180], so ±179° both mean
        /// "basically behind" instead of one of them reading as the other.</summary>
        public static double RelativeAngle(double heading, double target)
        {
            // Both sides are wrapped first, so the raw delta stays inside (-360, 360) and one
            // correction is enough. With heading 350 and target 10, delta is -340, which becomes
            // +20 (right). The reverse, heading 10 and target 350, gives -20 (left).
            var delta = Normalised(target) - Normalised(heading);
            if (delta > 180) delta -= 360;
            if (delta < -180) delta += 360;
            return delta;
        }

        /// <summary>
        /// Every band's upper edge is exclusive: exactly 15° reads slight, 45° plain, 100° hard,
        /// and 150° or more is Behind. A negative angle is left and anything else is right.
        /// </summary>
        public static GlanceDirection Direction(double relativeAngle)
        {
            var magnitude = Math.Abs(relativeAngle);
            var left = relativeAngle < 0;
            if (magnitude < StraightAheadDegrees) return GlanceDirection.StraightAhead;
            if (magnitude < SlightDegrees) return left ? GlanceDirection.SlightLeft : GlanceDirection.SlightRight;
            if (magnitude < NormalDegrees) return left ? GlanceDirection.Left : GlanceDirection.Right;
            if (magnitude < HardDegrees) return left ? GlanceDirection.HardLeft : GlanceDirection.HardRight;
            return GlanceDirection.Behind;
        }

        /// <summary>
        /// "above" / "level" / "below" the presenter's own sight line: the
        /// elevation angle of the lens as seen from the eyes over the ground
        /// distance between them, past the ±12° band that separates level from
        /// up (or down).
        /// </summary>
        public static GlanceElevation Elevation(double cameraHeight, double eyeHeight, double distance)
        {
            // Without this guard, a height difference over zero distance makes Atan2 give ±90°,
            // which would read as above or below. Within 0.01 ground units the camera reads level
            // instead.
            if (distance <= 0.01) return GlanceElevation.Level;
            // For a lens 0.5 above the eyes at distance 2, atan(0.25) ≈ 14°, which is past the 12°
            // band, so it reads Above. The band edge itself (exactly 12°) is still level.
            var angle = Math.Atan2(cameraHeight - eyeHeight, distance) * 180.0 / Math.PI;
            if (angle > ElevationDegrees) return GlanceElevation.Above;
            if (angle < -ElevationDegrees) return GlanceElevation.Below;
            return GlanceElevation.Level;
        }

        /// <summary>
        /// The whole glance: where <paramref name="camera"/> sits against
        /// wherever <paramref name="presenter"/> is facing and where their eyes
        /// are.
        /// </summary>
        public static CameraGlance Glance(PresenterPlacement presenter, CameraPlacement camera)
        {
            var bearing = Bearing(presenter.X, presenter.Y, camera.X, camera.Y);
            // The presenter's FacingDegrees is used as the heading in the same compass frame as
            // Bearing: 0 is the Studio's front and 90 is the right.
            var relative = RelativeAngle(presenter.FacingDegrees, bearing);
            // The distance is ground distance in x/y only; heights go to Elevation separately.
            var dx = camera.X - presenter.X;
            var dy = camera.Y - presenter.Y;
            return new CameraGlance(
                Direction(relative),
                Elevation(camera.Height, presenter.EyeHeight, Math.Sqrt(dx * dx + dy * dy)));
        }
    }
}
