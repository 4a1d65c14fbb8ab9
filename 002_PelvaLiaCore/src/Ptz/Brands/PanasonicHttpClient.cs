namespace PelvaLia.Core.Ptz.Brands;

/// <summary>One picklist entry: the wire code the camera expects, and the label
/// the manual shows for it.</summary>
public sealed record PanasonicOption(int Code, string Label);

/// <summary>Live state read back from the camera.
/// A null property means the camera didn't report that field.</summary>
public sealed record PanasonicState
{
    /// <summary>Power state.</summary>
    public bool? IsOn { get; init; }

    /// <summary>
    /// Each tally is nullable. Null means the camera did not report it, and false means it reported
    /// the tally off.
    /// </summary>
    public bool? RedTally { get; init; }

    public bool? GreenTally { get; init; }

    /// <summary>
    /// Null means the focus mode was not reported. It does not mean manual focus.
    /// </summary>
    public bool? FocusAuto { get; init; }

    public bool? IrisAuto { get; init; }

    /// <summary>White-balance code; decode against the model's picklist.</summary>
    public int? WhiteBalance { get; init; }

    public int? Gain { get; init; }

    /// <summary>Shutter code; decode against the model's picklist.</summary>
    public int? Shutter { get; init; }

    public int? ShutterStep { get; init; }

    public int? ColorTemperature { get; init; }

    public int? PresetScope { get; init; }

    public int? PresetSpeed { get; init; }

    public int? LastPreset { get; init; }

    public int? Scene { get; init; }

    /// <summary>The model's own name.</summary>
    public string? Model { get; init; }

    /// <summary>
    /// Pan, tilt, zoom, focus and iris are stored as plain ints. Null for any of them means the
    /// camera did not report that field.
    /// </summary>
    public int? Pan { get; init; }

    public int? Tilt { get; init; }

    public int? Zoom { get; init; }

    public int? Focus { get; init; }

    public int? Iris { get; init; }
}

/// <summary>A camera answer that says the change didn't take.</summary>
public sealed class PanasonicRefusedException(PanasonicRefusal refusal) : Exception(refusal.ToString())
{
    public PanasonicRefusal Refusal { get; } = refusal;
}
