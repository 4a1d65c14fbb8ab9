/*
 * Translates a PtzCommand into the VISCA bytes to send, or null when the command has no encoding
 * or the given camera model does not support it. Pan, tilt, zoom and focus rates are scaled to the
 * speed ranges the bytes carry, and a zero rate becomes the matching stop sequence. The AI
 * tracking, auto-zoom, recording and tracking-speed commands are model-specific and need a model
 * argument. The static sequences and Hex are there for callers that send inquiries or log traffic.
 */
namespace PelvaLia.Core.Ptz;

public static class ViscaEncoder
{
    public static byte[] Bytes(PtzCommand command, ObsbotModel? model = null)
    {
        switch (command)
        {
            case PtzCommand.PanTilt pt when pt.Pan == 0 && pt.Tilt == 0:
                return PanTiltStop;
            case PtzCommand.PanTilt pt:
            {
                // Magnitudes map to 1..24 for pan and 1..23 for tilt: Pan 0.5 gives 12, while 0.01
                // truncates to 0 and is raised to 1.
                var pan = (byte)Math.Max(1, Math.Min(24, (int)(Math.Abs(pt.Pan) * 24)));
                var tilt = (byte)Math.Max(1, Math.Min(23, (int)(Math.Abs(pt.Tilt) * 23)));
                // The direction byte is 0x01 for positive, 0x02 for negative and 0x03 when that
                // axis is zero, so one axis can move while the other holds.
                var pd = pt.Pan == 0 ? (byte)0x03 : pt.Pan > 0 ? (byte)0x01 : (byte)0x02;
                var td = pt.Tilt == 0 ? (byte)0x03 : pt.Tilt > 0 ? (byte)0x01 : (byte)0x02;
                return [0x81, 0x01, 0x06, 0x01, pan, tilt, pd, td, 0xFF];
            }
            case PtzCommand.Zoom z when z.Speed == 0:
                return ZoomStop;
            case PtzCommand.Zoom z:
            {
                // Speed 0..7 goes in the low nibble and the high nibble is chosen by sign: 0.5
                // gives 3, so a positive zoom sends 0x23.
                var speed = (byte)Math.Max(0, Math.Min(7, (int)(Math.Abs(z.Speed) * 7)));
                return [0x81, 0x01, 0x04, 0x07, z.Speed > 0 ? (byte)(0x20 | speed) : (byte)(0x30 | speed), 0xFF];
            }
            case PtzCommand.Focus f when f.Speed == 0:
                return FocusStop;
            case PtzCommand.Focus f:
            {
                // Focus uses the same nibble layout as zoom but with a speed floor of 1.
                var speed = (byte)Math.Max(1, Math.Min(7, (int)(Math.Abs(f.Speed) * 7)));
                return [0x81, 0x01, 0x04, 0x08, f.Speed > 0 ? (byte)(0x20 | speed) : (byte)(0x30 | speed), 0xFF];
            }
            case PtzCommand.AutoFocus: return [0x81, 0x01, 0x04, 0x38, 0x02, 0xFF];
            case PtzCommand.ManualFocus: return [0x81, 0x01, 0x04, 0x38, 0x03, 0xFF];
            // Only the low byte of the preset index is sent, so 256 encodes as 0.
            case PtzCommand.StorePreset p: return [0x81, 0x01, 0x04, 0x3F, 0x01, (byte)(p.Index & 0xFF), 0xFF];
            case PtzCommand.RecallPreset p: return [0x81, 0x01, 0x04, 0x3F, 0x02, (byte)(p.Index & 0xFF), 0xFF];
            // Encodes exactly like a zero pan-tilt, returning the shared PanTiltStop array.
            case PtzCommand.Stop: return PanTiltStop;
            case PtzCommand.ExposureAuto: return [0x81, 0x01, 0x04, 0x39, 0x00, 0xFF];
            case PtzCommand.WhiteBalanceAuto: return [0x81, 0x01, 0x04, 0x35, 0x00, 0xFF];
            case PtzCommand.WhiteBalanceLock: return [0x81, 0x01, 0x04, 0x35, 0x05, 0xFF];
            case PtzCommand.AiTrackingEnabled a:
                return model switch
                {
                    ObsbotModel.Tail2 => [0x81, 0x01, 0x8E, 0x00, (byte)(a.On ? 0x02 : 0x03), 0xFF],
                    ObsbotModel.TailAir => [0x81, 0x01, 0x8E, 0x01, (byte)(a.On ? 0x01 : 0x00), 0xFF],
                    _ => null,
                };
            case PtzCommand.AiTrackingMode m:
                // Returns null unless a model is given and ObsbotInfo reports that same model for
                // the requested mode.
                if (model is not { } trackingModel || ObsbotInfo.SupportedModel(m.Mode) != trackingModel) return null;
                return m.Mode switch
                {
                    ObsbotTrackMode.SinglePerson => [0x81, 0x01, 0x8E, 0x01, 0x00, 0xFF],
                    ObsbotTrackMode.MultiPerson => [0x81, 0x01, 0x8E, 0x01, 0x01, 0xFF],
                    ObsbotTrackMode.Normal => [0x81, 0x01, 0x8E, 0x01, 0x01, 0xFF],
                    ObsbotTrackMode.UpperBody => [0x81, 0x01, 0x8E, 0x01, 0x02, 0xFF],
                    ObsbotTrackMode.CloseUp => [0x81, 0x01, 0x8E, 0x01, 0x03, 0xFF],
                    _ => null,
                };
            case PtzCommand.AiAutoZoom z:
                return model == ObsbotModel.Tail2 ? [0x81, 0x01, 0x8E, 0x03, (byte)(int)z.Framing, 0xFF] : null;
            case PtzCommand.AiOnlyMe o:
                return model == ObsbotModel.Tail2 ? [0x81, 0x01, 0x8E, 0x04, (byte)(o.On ? 1 : 0), 0xFF] : null;
            case PtzCommand.CameraRecording rec:
                return model == ObsbotModel.Tail2 ? [0x81, 0x01, 0x04, 0x66, (byte)(rec.On ? 1 : 0), 0xFF] : null;
            // Without a model this case does not match and falls through to the default null.
            case PtzCommand.AiTrackingSpeed s when model is { } m:
            {
                if (ObsbotInfo.Value(s.Speed, m) is not { } v) return null;
                // TailAir gets four extra bytes after the speed value, and other models get the
                // short form.
                return m != ObsbotModel.TailAir
                    ? [0x81, 0x01, 0x8E, 0x02, v, 0xFF]
                    : [0x81, 0x01, 0x8E, 0x02, v, 0x01, 0x05, 0x01, 0x05, 0xFF];
            }
            default:
                return null;
        }
    }

    public static byte[] RedGainDirect(byte hi, byte lo) => [0x81, 0x01, 0x04, 0x43, 0x00, 0x00, hi, lo, 0xFF];
    public static byte[] BlueGainDirect(byte hi, byte lo) => [0x81, 0x01, 0x04, 0x44, 0x00, 0x00, hi, lo, 0xFF];

    /// <summary>
    /// These arrays are shared: Bytes returns the same instances for stop commands, so writing into
    /// one changes every later result.
    /// </summary>
    public static readonly byte[] PanTiltStop = [0x81, 0x01, 0x06, 0x01, 0x00, 0x00, 0x03, 0x03, 0xFF];
    public static readonly byte[] ZoomStop = [0x81, 0x01, 0x04, 0x07, 0x00, 0xFF];
    public static readonly byte[] FocusStop = [0x81, 0x01, 0x04, 0x08, 0x00, 0xFF];
    public static readonly byte[] InquireZoomPosition = [0x81, 0x09, 0x04, 0x47, 0xFF];
    public static readonly byte[] InquireWhiteBalanceMode = [0x81, 0x09, 0x04, 0x35, 0xFF];
    public static readonly byte[] InquireRedGain = [0x81, 0x09, 0x04, 0x43, 0xFF];
    public static readonly byte[] InquireBlueGain = [0x81, 0x09, 0x04, 0x44, 0xFF];

    /// <summary>
    /// Uppercase two-digit hex separated by spaces, for example "81 01 06 01".
    /// </summary>
    public static string Hex(byte[] bytes) => string.Join(' ', bytes.Select(b => b.ToString("X2")));
}
