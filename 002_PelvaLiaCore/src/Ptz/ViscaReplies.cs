namespace PelvaLia.Core.Ptz;

/// <summary>
/// Read a ViscaOverIP zoom reply. VISCA reports zoom as four nibbles, most significant
/// first, and the scale differs by model: the TailAir reports thousandths of x, the others
/// hundredths (108 -> 1.08). Decoding with the wrong scale reads a range ten times off, so
/// the model decides the arithmetic, not a table of lookups.
/// </summary>
public static class ViscaReplies
{
    /// <summary>The reported ratio, or null when the bytes are not a zoom answer. An unzoomed
    /// lens reads 1.00 and the VISCA floor is 1, so anything below that is noise, not a reading.</summary>
    public static double? ZoomRatio(byte[] reply, ObsbotModel model)
    {
        var b = ViscaFraming.StripReplyHeader(reply);
        // Exactly 7 bytes are expected: 9x 50, four nibbles, FF.
        if (b.Length != 7 || (b[0] & 0xF0) != 0x90 || b[1] != 0x50 || b[6] != 0xFF) return null;

        var code = 0;
        for (var i = 2; i <= 5; i++)
        {
            if (b[i] > 0x0F) return null; // request byte or garbage, not a reply nibble
            // For example, 00 01 00 0C makes 268. That reads as 2.68 in hundredths, or 0.268 for
            // TailAir, which is then rejected.
            code = (code << 4) | b[i];
        }

        var scale = model == ObsbotModel.TailAir ? 1000.0 : 100.0;
        var ratio = code / scale;
        return ratio >= 1 ? ratio : null;
    }

    /// <summary>What a reply means before anything tries to read it as a value.</summary>
    public static ViscaReplyKind Classify(byte[] reply, out byte[] payload)
    {
        // A VISCA/IP reply carries an 8-byte header; a field capture did not, starting at
        // the 0x90 completion byte. Accept both so a test fixture need not fake the frame.
        payload = ViscaFraming.StripReplyHeader(reply);
        // Three bytes is the shortest form: address, type and terminator.
        if (payload.Length < 3 || (payload[0] & 0xF0) != 0x90 || payload[^1] != 0xFF)
            return ViscaReplyKind.Other;

        // 9x 5y is a completion; 9x 6y is an error (syntax error, command not executable).
        // Reading it on type alone treats "cannot run it" as proof it ran.
        var kind = payload[1] & 0xF0;
        // A bare completion such as 90 50 FF carries no data, so it falls to Other.
        if (kind == 0x50 && payload.Length > 3) return ViscaReplyKind.Answer;
        if (kind == 0x60) return ViscaReplyKind.Error;
        // 0x41: command received, not yet executed - a live lens still owes a completion.
        return ViscaReplyKind.Other;
    }
}

public enum ViscaReplyKind { Answer, Error, Other }
