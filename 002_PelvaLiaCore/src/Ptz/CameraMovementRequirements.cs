using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

public sealed partial record CameraMovement
{
    /// <summary>
    /// Whether arming moves the camera first: only a movement with a preparation preset does, and
    /// the audience would see that move if the camera is on air.
    /// </summary>
    [JsonIgnore]
    public bool NeedsOffAirPreparation => PreparationPresetIndex is not null;

    /// <summary>
    /// What this movement asks of a camera's head, for the capability gate. A crawl or traverse is
    /// a motor move made on air, so it must be quiet; its speed is both its slowest and fastest
    /// leg, and a breathing crawl eases. A recall or traverse, or any move with a start or end
    /// preset, needs presets. Focus, white-balance and exposure settings use the lens.
    /// </summary>
    [JsonIgnore]
    public MovementRequirements Requirements
    {
        get
        {
            var moves = Shape is MovementShape.Crawl or MovementShape.Traverse or MovementShape.Recall;
            var speed = Math.Abs(Speed);
            return new MovementRequirements
            {
                Axis = Shape == MovementShape.Crawl
                    ? Axis switch { MovementAxis.Pan => PtzAxis.Pan, MovementAxis.Tilt => PtzAxis.Tilt, _ => PtzAxis.Zoom }
                    : PtzAxis.Pan,
                MinSpeed = Shape == MovementShape.Crawl ? speed : 0,
                MaxSpeed = moves ? speed : 1.0,
                NeedsRamp = ResolvedBreathes,
                NeedsSimultaneousPanTilt = false,
                NeedsSimultaneousZoomWithPanTilt = false,
                NeedsPresets = Shape is MovementShape.Recall or MovementShape.Traverse
                    || PreparationPresetIndex is not null || EndPresetIndex is not null,
                MustBeQuiet = Shape is MovementShape.Crawl or MovementShape.Traverse,
                UsesLens = FocusMode is not null || WhiteBalance is not null || Exposure is not null,
            };
        }
    }
}
