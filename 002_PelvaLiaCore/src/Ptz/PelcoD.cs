namespace PelvaLia.Core.Ptz;

/// <summary>
/// Pelco-D encoding — a pure function from <see cref="PtzCommand"/> to
/// 7-byte wire messages, nothing transport-shaped.
/// </summary>
public static class PelcoD
{
    public const byte Sync = 0xFF;
    /// <summary>
    /// 63 is both the highest speed byte and the scale SpeedByte multiplies by.
    /// </summary>
    public const int MaxSpeed = 0x3F;

    // cmd2 bits.
    private const byte Right = 0b0000_0010, Left = 0b0000_0100;
    private const byte Up = 0b0000_1000, Down = 0b0001_0000;
    private const byte ZoomTele = 0b0010_0000, ZoomWide = 0b0100_0000;
    private const byte FocusFar = 0b1000_0000;

    // cmd1 bits.
    private const byte FocusNear = 0b0000_0001;

    /// <summary>
    /// Byte-sum modulo 256 over everything between the sync byte and the
    /// checksum itself, i.e. address + cmd1 + cmd2 + data1 + data2.
    /// </summary>
    public static byte Checksum(ReadOnlySpan<byte> body)
    {
        var sum = 0;
        foreach (var b in body)
        {
            sum += b;
        }

        // Example: address 1, cmd2 0x02, data1 0x20 sum to 0x23; a sum of 0x101 wraps to 0x01.
        return (byte)(sum & 0xFF);
    }

    /// <summary>
    /// <paramref name="address"/> is a Pelco-D camera address, clamped to 1-255.
    /// <paramref name="cmd1"/> and <paramref name="cmd2"/> are bit masks OR'd
    /// together, so callers compose <see cref="PanTilt"/>'s way, field by field.
    /// </summary>
    public static byte[] Frame(int address, byte cmd1 = 0, byte cmd2 = 0, byte data1 = 0, byte data2 = 0)
    {
        // Address 0 or below becomes 1, above 255 becomes 255. The result is always 7 bytes: sync,
        // the five body bytes, checksum.
        var body = new[] { (byte)Math.Clamp(address, 1, 0xFF), cmd1, cmd2, data1, data2 };
        return new[] { Sync }.Concat(body).Append(Checksum(body)).ToArray();
    }

    /// <summary>Zero speed, no function bits.</summary>
    public static byte[] Stop(int address)
    {

        return Frame(address);
    }

    /// <summary>
    /// Positive pan sets the "left" bit, negative the "right" bit; tilt ±1 is
    /// "up"/"down". A zero on either axis just contributes no direction bit,
    /// its speed byte stays 0 — "stop" on that axis — so <c>(0, 0)</c> is
    /// exactly <see cref="Stop"/>.
    /// </summary>
    public static byte[] PanTilt(int address, float pan, float tilt)
    {
        byte cmd2 = 0;
        if (pan > 0)
        {
            cmd2 |= Left;
        }
        else if (pan < 0)
        {
            cmd2 |= Right;
        }

        if (tilt > 0)
        {
            cmd2 |= Up;
        }
        else if (tilt < 0)
        {
            cmd2 |= Down;
        }

        // Direction lives only in the cmd2 bits, so each speed byte carries just the magnitude of
        // its axis.
        return Frame(address, 0, cmd2, SpeedByte(pan), SpeedByte(tilt));
    }

    /// <summary>
    /// |value|·63 rounded (away from zero), clamped to 1..<see cref="MaxSpeed"/>;
    /// 0 stays 0, "stop on this axis".
    /// </summary>
    public static byte SpeedByte(float value)
    {
        // Zero is handled first because the clamp below would raise it to 1.
        if (value == 0)
        {
            return 0;
        }

        // Example: 0.5·63 = 31.5 rounds to 32; 0.005·63 = 0.315 rounds to 0 and is raised to 1, so
        // any nonzero value still moves; 2 gives 126, clamped to 63.
        var raw = (int)MathF.Round(MathF.Abs(value) * MaxSpeed, MidpointRounding.AwayFromZero);
        return (byte)Math.Clamp(raw, 1, MaxSpeed);
    }

    /// <summary>
    /// Positive is tele (zoom in), negative is wide. Zero is a single
    /// <see cref="Stop"/> frame. Nonzero is two frames: a zoom speed "set"
    /// frame (data2 is |speed|·3 rounded, 0-3), followed by the cmd2
    /// function bit that selects the direction.
    /// </summary>
    public static byte[][] Zoom(int address, float speed)
    {
        if (speed == 0)
        {
            return new[] { Stop(address) };
        }

        // Example: speed 0.5 gives 1.5, rounded to 2; 0.1 gives 0.3, rounded to 0, and the
        // direction frame is still sent.
        var data2 = (byte)Math.Clamp((int)MathF.Round(MathF.Abs(speed) * 3, MidpointRounding.AwayFromZero), 0, 3);
        // The speed frame is always first and the direction frame second.
        return new[]
        {
            Frame(address, 0x00, 0b0010_0101, 0, data2),
            Frame(address, 0x00, speed > 0 ? ZoomTele : ZoomWide, 0, 0),
        };
    }

    /// <summary>
    /// Near is <c>FocusNear</c> (cmd1 bit 0); far is <c>FocusFar</c> (cmd2
    /// bit 7). Zero mirrors <see cref="Stop"/>.
    /// </summary>
    public static byte[] Focus(int address, float speed)
    {
        if (speed == 0)
        {
            return Stop(address);
        }

        return speed > 0
            ? Frame(address, 0x00, FocusFar, 0, 0)
            : Frame(address, FocusNear, 0, 0, 0);
    }

    /// <summary>
    /// Preset <c>index</c> 0-based appears as Pelco-D preset number
    /// <c>index+1</c>, clamped to 1-255 — see <see cref="StorePreset"/>/<see cref="RecallPreset"/>.
    /// </summary>
    public static int PresetNumber(int index) => Math.Clamp(index + 1, 1, 0xFF);

    /// <summary>
    /// Because PresetNumber clamps, every index from 254 up stores to preset 255 and every negative
    /// index to preset 1.
    /// </summary>
    public static byte[] StorePreset(int address, int index) => Frame(address, 0x00, 0x03, 0x00, (byte)PresetNumber(index));

    public static byte[] RecallPreset(int address, int index) => Frame(address, 0x00, 0x07, 0x00, (byte)PresetNumber(index));

    /// <summary>Data2 <c>00</c> selects auto-focus, <c>01</c> manual.</summary>
    public static byte[] AutoFocus(int address, bool on) => Frame(address, 0x00, on ? (byte)0x2B : (byte)0x2B, 0x00, (byte)(on ? 0x00 : 0x01));

    /// <summary>Auto iris, data fields zero.</summary>
    public static byte[] AutoIris(int address) => Frame(address, 0x00, 0x2D, 0x00, 0x00);

    /// <summary>Data2 <c>01</c> selects auto white balance, <c>02</c> manual.</summary>
    public static byte[] AutoWhiteBalance(int address, bool on) => Frame(address, 0x00, 0x33, 0x00, (byte)(on ? 0x01 : 0x02));

    /// <summary>
    /// The messages for <paramref name="command"/>, or null for a command
    /// with no Pelco-D message.
    /// </summary>
    public static byte[][] Messages(PtzCommand command, int address) =>
        command switch
        {
            PtzCommand.PanTilt pt => new[] { PanTilt(address, pt.Pan, pt.Tilt) },
            PtzCommand.Zoom z => Zoom(address, z.Speed),
            PtzCommand.Focus f => new[] { Focus(address, f.Speed) },
            PtzCommand.AutoFocus => new[] { AutoFocus(address, true) },
            PtzCommand.ManualFocus => new[] { AutoFocus(address, false) },
            PtzCommand.StorePreset sp => new[] { StorePreset(address, sp.Index) },
            PtzCommand.RecallPreset rp => new[] { RecallPreset(address, rp.Index) },
            PtzCommand.Stop => new[] { Stop(address) },
            PtzCommand.ExposureAuto => new[] { AutoIris(address) },
            PtzCommand.WhiteBalanceAuto => new[] { AutoWhiteBalance(address, true) },
            PtzCommand.WhiteBalanceLock => new[] { AutoWhiteBalance(address, false) },
            _ => null,
        };
}
