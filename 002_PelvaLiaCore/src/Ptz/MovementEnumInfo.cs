/*
 * Turns movement enum values into the captions, hints and field lists that a movement editor
 * shows. Each method is an extension that switches on one enum and ends with a discard arm, so the
 * last choice also covers any value not named above it. EditableFields chooses which fields a
 * shape exposes and in what order, and Label and Hint then supply the caption and explanation for
 * each of those fields. CameraFields is the shared tail of focus, white balance and exposure that
 * four shapes append.
 */
namespace PelvaLia.Core.Ptz;

public static class MovementEnumInfo
{
    /// <summary>
    /// Only five shapes are named; any other MovementShape value falls to the discard arm and reads
    /// as "Crash zoom".
    /// </summary>
    public static string DisplayName(this MovementShape s) => s switch
    {
        MovementShape.Recall => "Go to preset",
        MovementShape.Crawl => "Move and stop",
        MovementShape.Traverse => "Preset to preset",
        MovementShape.Hold => "Hold still",
        MovementShape.DollyZoom => "Dolly zoom",
        _ => "Crash zoom",
    };

    /// <summary>
    /// The order of each list is the order the fields are returned in. Recall, Crawl, Traverse and
    /// Hold end with the three CameraFields entries through a spread. DollyZoom lists only its four
    /// dolly fields and has no camera fields. Every other shape gets an empty list, so there is
    /// nothing to edit for it.
    /// </summary>
    public static IReadOnlyList<MovementField> EditableFields(this MovementShape s) => s switch
    {
        MovementShape.Recall => [MovementField.TargetPreset, MovementField.PunchAmount, MovementField.PunchSeconds, MovementField.Speed, .. CameraFields],
        MovementShape.Crawl => [MovementField.StartPreset, MovementField.Axis, MovementField.Direction, MovementField.Speed, MovementField.Seconds, MovementField.EndPreset, MovementField.RunsWith, .. CameraFields],
        MovementShape.Traverse => [MovementField.FromPreset, MovementField.ToPreset, MovementField.Speed, MovementField.PreRollSeconds, MovementField.DwellSeconds, MovementField.Returns, .. CameraFields],
        MovementShape.Hold => [MovementField.StartPreset, MovementField.Seconds, MovementField.EndPreset, .. CameraFields],
        MovementShape.DollyZoom => new[] { MovementField.DollyMode, MovementField.DollyDirection, MovementField.DollyStrength, MovementField.Seconds },
        _ => Array.Empty<MovementField>(),
    };

    /// <summary>
    /// FromPreset and StartPreset both read "Start preset", and ToPreset and EndPreset both read
    /// "End preset", so the caption alone does not tell those pairs apart. The discard arm gives
    /// "Runs with" to RunsWith and to any field not listed.
    /// </summary>
    public static string Label(this MovementField f) => f switch
    {
        MovementField.TargetPreset => "Preset",
        MovementField.FromPreset => "Start preset",
        MovementField.ToPreset => "End preset",
        MovementField.StartPreset => "Start preset",
        MovementField.EndPreset => "End preset",
        MovementField.FocusMode => "Focus",
        MovementField.WhiteBalance => "White balance",
        MovementField.Exposure => "Exposure",
        MovementField.Axis => "Axis",
        MovementField.Direction => "Direction",
        MovementField.Speed => "Speed",
        MovementField.Seconds => "Duration",
        MovementField.PreRollSeconds => "Hold before moving",
        MovementField.DwellSeconds => "Hold at the end",
        MovementField.Returns => "Return to start",
        MovementField.DollyMode => "Camera",
        MovementField.DollyDirection => "Background",
        MovementField.DollyStrength => "Strength",
        MovementField.PunchAmount => "How far",
        MovementField.PunchSeconds => "Zoom time",
        _ => "Runs with",
    };

    /// <summary>
    /// FromPreset and StartPreset share one hint. ToPreset and EndPreset get different ones:
    /// ToPreset is where the move travels and holds, while EndPreset is an optional park after the
    /// move. The discard arm is the RunsWith text, which refers to the Motor, Digital and Auto
    /// choices named by the DigitalActionMode DisplayName below.
    /// </summary>
    public static string Hint(this MovementField f) => f switch
    {
        MovementField.TargetPreset => "Which saved position to go to.",
        MovementField.FromPreset or MovementField.StartPreset =>
            "Send the camera here before the move, so it always begins from the same framing. Off means it starts from wherever it is pointing.",
        MovementField.ToPreset =>
            "Where the move ends. The camera travels here and holds, so every run of this movement finishes on the same framing.",
        MovementField.EndPreset =>
            "Park the camera here when the move finishes. Off means it stays where the move left it.",
        MovementField.FocusMode =>
            "Hold focus and the lens stops hunting during the move, which is what ruins a slow push. Auto hands focus back to the camera.",
        MovementField.WhiteBalance =>
            "Lock holds the color the camera is showing now, so it cannot drift away from the others mid-service.",
        MovementField.Exposure => "Put the camera back on auto exposure as the action runs.",
        MovementField.Axis => "Pan moves sideways, tilt moves up and down, zoom moves in and out.",
        MovementField.Direction => "Which way along that axis.",
        MovementField.Speed => "Slower is less noticeable on air. Below this camera's slowest usable speed it will not move at all.",
        MovementField.Seconds => "How long the move runs before it stops itself.",
        MovementField.PreRollSeconds => "Dead air before the move starts, so a cut to this camera lands on a still frame.",
        MovementField.DwellSeconds => "How long to sit at the end before anything else happens.",
        MovementField.Returns => "Go back to the start position when the move finishes.",
        MovementField.DollyMode =>
            "Camera moves: walk or slide the camera toward or away from the person, and PelvaLia holds their size by zooming the phone's lens, or by widening or tightening the shot on a camera with a Virtual PTZ window. Camera stays: PelvaLia cuts the person out and changes the room behind them. Works on any camera. Automatic uses Camera moves on a companion phone and Camera stays on everything else.",
        MovementField.DollyDirection =>
            "Camera stays only. Rushes in grows the room behind the person and works on any shot. Stretches away shrinks the room, so more of it comes into view, and needs a shot tighter than the whole picture.",
        MovementField.DollyStrength =>
            "Camera stays only. How much the background changes size. A camera that moves sets this by how far it travels.",
        MovementField.PunchAmount =>
            "How much tighter the shot gets on a camera with a Virtual PTZ window. 2× shows half the width.",
        MovementField.PunchSeconds =>
            "On a motorized camera: how long it zooms in at this action's speed. How far that gets depends on the camera.",
        _ => "On a PTZ head: drive the zoom motor, or move a crop of the picture instead, which is silent and exact at any speed. Camera default follows the Motor | Digital | Auto switch at the top of Camera Actions.",
    };

    /// <summary>
    /// Pan and Tilt are named explicitly; every other axis value reads as "Zoom".
    /// </summary>
    public static string DisplayName(this MovementAxis a) => a switch
    {
        MovementAxis.Pan => "Pan",
        MovementAxis.Tilt => "Tilt",
        _ => "Zoom",
    };

    /// <summary>
    /// A positive direction is Left for pan, Up for tilt and In for zoom. This matches
    /// HttpCgiEncoder, where Pan &gt; 0 sends "left", Tilt &gt; 0 sends "up" and Zoom Speed &gt; 0
    /// sends "zoomin". A pan of +0.5 therefore shows as Left here and is encoded as left.
    /// </summary>
    public static string DirectionName(this MovementAxis a, bool positive) => a switch
    {
        MovementAxis.Pan => positive ? "Left" : "Right",
        MovementAxis.Tilt => positive ? "Up" : "Down",
        _ => positive ? "In" : "Out",
    };

    /// <summary>
    /// Now and Armed are named; any other timing value reads as "Wait for Cue".
    /// </summary>
    public static string DisplayName(this MovementTiming t) => t switch
    {
        MovementTiming.Now => "Do It Now",
        MovementTiming.Armed => "Arm for Cut",
        _ => "Wait for Cue",
    };

    /// <summary>
    /// These are the compact forms of the DisplayName values above, with the same arm order and the
    /// same discard case, so the two stay paired.
    /// </summary>
    public static string ShortName(this MovementTiming t) => t switch
    {
        MovementTiming.Now => "Now",
        MovementTiming.Armed => "Arm",
        _ => "Wait",
    };

    /// <summary>
    /// The Armed text explains that a movement with no start position of its own runs from wherever
    /// the camera points. The discard text is for the waiting mode, which moves to the start
    /// position first.
    /// </summary>
    public static string Hint(this MovementTiming t) => t switch
    {
        MovementTiming.Now => "Starts immediately from where the camera is pointing now.",
        MovementTiming.Armed => "Sets the camera up now, off air, then runs the move the moment this camera goes live. A movement with no start position of its own simply runs from where the camera is.",
        _ => "Moves to the start position now, then waits. You fire it when you want it.",
    };

    /// <summary>
    /// Motor and Digital are named; any other mode reads as "Auto", the same three choices the
    /// RunsWith hint mentions.
    /// </summary>
    public static string DisplayName(this DigitalActionMode m) => m switch
    {
        DigitalActionMode.Motor => "Motor",
        DigitalActionMode.Digital => "Digital",
        _ => "Auto",
    };

    /// <summary>
    /// Only Motor is named, so every other RunsWith value reads as "Digital".
    /// </summary>
    public static string DisplayName(this MovementRunsWith m) => m switch
    {
        MovementRunsWith.Motor => "Motor",
        _ => "Digital",
    };

    /// <summary>
    /// Hold is named and any other focus mode reads as "Auto focus"; the white balance names below
    /// use the same split, with Lock named and everything else shown as auto.
    /// </summary>
    public static string DisplayName(this MovementFocusMode m) => m switch
    {
        MovementFocusMode.Hold => "Hold focus",
        _ => "Auto focus",
    };

    public static string DisplayName(this MovementWhiteBalanceMode m) => m switch
    {
        MovementWhiteBalanceMode.Lock => "Lock white balance",
        _ => "Auto white balance",
    };

    /// <summary>
    /// These three fields are spread onto the end of the Recall, Crawl, Traverse and Hold lists in
    /// EditableFields, so editing this array changes all four shapes together.
    /// </summary>
    private static readonly MovementField[] CameraFields =
    {
        MovementField.FocusMode, MovementField.WhiteBalance, MovementField.Exposure,
    };
}
