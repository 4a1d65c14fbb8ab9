/*
 * Builds the OSC messages that drive OBSBOT cameras, each one an address plus integer arguments,
 * for ObsbotOscClient to send. Most builders add the shared WebCam General prefix through G.
 * Out-of-range numbers are clamped to the allowed range rather than rejected. Limits can depend on
 * the model: Tail Air gets a wider zoom-speed range and a narrower gimbal envelope. The AI-mode
 * builder returns null for any tracking mode it has no code for, and a null mode sends 0.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The OBSBOT OSC endpoints and command builders.</summary>
public static class ObsbotOsc
{
    /// <summary>
    /// Default destination port for UdpOscTransport when its constructor is given none.
    /// </summary>
    public const int Port = 57110;
    public const int ReplyPort = 57120;

    /// <summary>
    /// Shutter values the client accepts before sending SetShutterSpeed. The client only checks
    /// membership, so the order here does not matter to it.
    /// </summary>
    public static readonly IReadOnlyList<int> ShutterDenominators =
    [
        6400, 5000, 3200, 2500, 2000, 1600, 1250, 1000, 800, 640, 500, 400,
        320, 250, 200, 160, 125, 100, 80, 60, 50, 40, 30,
    ];

    /// <summary>
    /// Shared prefix for the WebCam General commands. The Tail Air and Tail2 builders below write
    /// their full addresses instead.
    /// </summary>
    const string General = "/OBSBOT/WebCam/General/";

    /// <summary>
    /// Max applies the floor and Min the ceiling, so Clamp(-5, 0, 100) gives 0 and Clamp(150, 0,
    /// 100) gives 100.
    /// </summary>
    static int Clamp(int v, int low, int high) => Math.Min(Math.Max(v, low), high);
    /// <summary>
    /// G("SetZoom", 50) yields address "/OBSBOT/WebCam/General/SetZoom" with one int argument 50.
    /// </summary>
    static OscMessage G(string name, params int[] ints) => OscMessage.OfInts(General + name, ints);

    /// <summary>
    /// Connected and Disconnected both carry 1, so only the address tells them apart.
    /// </summary>
    public static OscMessage Connected() => G("Connected", 1);
    public static OscMessage Disconnected() => G("Disconnected", 1);
    public static OscMessage ResetGimbal() => G("ResetGimbal", 1);
    /// <summary>
    /// The boolean goes on the wire as 1 or 0, the same pattern every toggle builder below uses.
    /// </summary>
    public static OscMessage WakeSleep(bool awake) => G("WakeSleep", awake ? 1 : 0);

    public static OscMessage GetDeviceInfo() => G("GetDeviceInfo", 1);
    /// <summary>Zoom/FOV request — answers on the reply port.</summary>
    public static OscMessage GetZoomInfo() => G("GetZoomInfo", 1);

    /// <summary>Gimbal pan/pitch request.</summary>
    public static OscMessage GetGimbalPosInfo() => G("GetGimbalPosInfo", 1);

    /// <summary>
    /// SetZoom(130) sends 100 and SetZoom(-10) sends 0.
    /// </summary>
    public static OscMessage SetZoom(int percent) => G("SetZoom", Clamp(percent, 0, 100));

    /// <param name="speed">0–10 (TailAir 0–11).</param>
    public static OscMessage SetZoomSpeed(int percent, int speed, ObsbotModel model) =>
        G("SetZoomSpeed", Clamp(percent, 0, 100),
          Clamp(speed, 0, model == ObsbotModel.TailAir ? 11 : 10));

    /// <summary>Step gimbal; <c>direction</c> is Up/Down/Left/Right, speed 0–100.</summary>
    public static OscMessage SetGimbalStep(string direction, int speed) =>
        G("SetGimbal" + direction, Clamp(speed, 0, 100));

    /// <summary>Gimbal ±degree envelope for pan and pitch.</summary>
    public static (int PanLimit, int PitchLimit) GimbalLimits(ObsbotModel model) =>
        model == ObsbotModel.TailAir ? (129, 59) : (159, 62);

    /// <summary>
    /// Keeps pan and pitch inside the symmetric envelope that GimbalLimits gives for the model.
    /// </summary>
    public static OscMessage SetGimMotorDegree(int speed, int pan, int pitch, ObsbotModel model)
    {
        var (panLimit, pitchLimit) = GimbalLimits(model);
        // For TailAir, SetGimMotorDegree(120, 200, -80) sends speed 90, pan 129 and pitch -59.
        return G("SetGimMotorDegree", Clamp(speed, 0, 90),
                 Clamp(pan, -panLimit, panLimit), Clamp(pitch, -pitchLimit, pitchLimit));
    }

    /// <summary>Mirrored image.</summary>
    public static OscMessage SetMirror(bool on) => G("SetMirror", on ? 1 : 0);

    public static OscMessage SetAutoFocus(bool on) => G("SetAutoFocus", on ? 1 : 0);
    /// <param name="value">0–100.</param>
    public static OscMessage SetManualFocus(int value) => G("SetManualFocus", Clamp(value, 0, 100));
    public static OscMessage SetAutoExposure(bool on) => G("SetAutoExposure", on ? 1 : 0);
    /// <param name="tenths">-3.0 to +3.0 in 0.1 steps.</param>
    public static OscMessage SetExposureCompensate(int tenths) =>
        G("SetExposureCompensate", Clamp(tenths, -30, 30));

    /// <summary>
    /// Unlike the other setters, the denominator is not clamped. ObsbotOscClient.SetShutterSpeed
    /// checks it against ShutterDenominators before calling this.
    /// </summary>
    public static OscMessage SetShutterSpeed(int denominator) =>
        G("SetShutterSpeed", denominator);

    /// <param name="iso">100–6400.</param>
    public static OscMessage SetIso(int iso) => G("SetISO", Clamp(iso, 100, 6400));

    public static OscMessage SetAutoWhiteBalance(bool on) => G("SetAutoWhiteBalance", on ? 1 : 0);
    /// <param name="kelvin">2000–10000.</param>
    public static OscMessage SetColorTemperature(int kelvin) =>
        G("SetColorTemperature", Clamp(kelvin, 2000, 10000));

    /// <summary>Tail Air AI subject mode — "/OBSBOT/Camera/TailAir/SetAiMode".</summary>
    public static OscMessage? TailAirSetAiMode(ObsbotTrackMode? mode) => mode switch
    {
        null => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 0),
        ObsbotTrackMode.Normal => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 1),
        ObsbotTrackMode.UpperBody => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 2),
        ObsbotTrackMode.CloseUp => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 3),
        ObsbotTrackMode.Animal => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 6),
        ObsbotTrackMode.Group => OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetAiMode", 7),
        _ => null,
    };

    /// <summary>
    /// The Tail Air commands use their own Camera path instead of the General prefix.
    /// </summary>
    public static OscMessage TailAirSetRecording(bool on) =>
        OscMessage.OfInts("/OBSBOT/Camera/TailAir/SetRecording", on ? 1 : 0);

    public static OscMessage TailAirSnapshot() =>
        OscMessage.OfInts("/OBSBOT/Camera/TailAir/Snapshot", 1);

    public static OscMessage Tail2Snapshot() =>
        OscMessage.OfInts("/OBSBOT/Camera/Tail2/Snapshot", 1);
}
