namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One Panasonic camera command. Aw_PTZ commands go to the PTZ path with a
/// leading '#', Aw_CAM commands go to the CAM path.
/// </summary>
public readonly record struct PanasonicCommand(bool IsPtz, string Text)
{
    /// <summary>An Aw_PTZ command.</summary>
    public static PanasonicCommand Ptz(string cmd) => new(IsPtz: true, cmd);

    /// <summary>An Aw_CAM command.</summary>
    public static PanasonicCommand Cam(string cmd) => new(IsPtz: false, cmd);

    /// <summary>
    /// The '#' goes out as %23, because a bare '#' would start the URL fragment and never reach the
    /// camera.
    /// </summary>
    public string Path => IsPtz
        ? $"/cgi-bin/aw_ptz?cmd=%23{Text}&res=1"
        : $"/cgi-bin/aw_cam?cmd={Text}&res=1";
}
