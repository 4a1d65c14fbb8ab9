using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Sports;

/// <summary>The commands a Cyrano frame can carry.</summary>
public enum CyranoCommand
{
    Hello,
    Disp,
    Ack,
    Nak,
    Info,
    Next,
    Prev,
}

public enum CyranoState
{
    Fencing,
    Halt,
    Pause,
    Waiting,
    Ending,
}

/// <summary>One competitor as the frame describes them.</summary>
public sealed class CyranoFencer
{
    public string Id = "";
    public string Name = "";
    public string Nation = "";
    /// <summary>Null when the score field is empty or not a number.</summary>
    public int? Score;
    public string Status = "";
    public int YellowCards;
    public int RedCards;
    /// <summary>The piste's hit lights.</summary>
    public bool LightOn;
    public bool WhiteLightOn;
}

/// <summary>What one frame of the Cyrano protocol says about a bout. Pure: text in, a message out.</summary>
public sealed class CyranoMessage
{
    public const int DefaultPort = 50100;

    private static readonly Dictionary<string, CyranoCommand> Commands = new()
    {
        ["HELLO"] = CyranoCommand.Hello,
        ["DISP"] = CyranoCommand.Disp,
        ["ACK"] = CyranoCommand.Ack,
        ["NAK"] = CyranoCommand.Nak,
        ["INFO"] = CyranoCommand.Info,
        ["NEXT"] = CyranoCommand.Next,
        ["PREV"] = CyranoCommand.Prev,
    };

    private static readonly Dictionary<string, CyranoState> States = new()
    {
        ["F"] = CyranoState.Fencing,
        ["H"] = CyranoState.Halt,
        ["P"] = CyranoState.Pause,
        ["W"] = CyranoState.Waiting,
        ["E"] = CyranoState.Ending,
    };

    public CyranoCommand Command;
    public string Piste = "";
    public string Competition = "";
    public string Phase = "";
    public string PouleOrTableau = "";
    public string Match = "";
    public int? Round;
    public string StartTime = "";
    /// <summary>The bout's clock, "seconds" or "minutes:seconds".</summary>
    public string Stopwatch = "";
    public string CompetitionType = "";
    public string Weapon = "";
    public string Priority = "";
    public CyranoFencer Right = new();
    public CyranoFencer Left = new();
    public CyranoState? State;

    /// <summary><see cref="Stopwatch"/> in seconds, or null for an empty or unreadable field.</summary>
    public double? StopwatchSeconds
    {
        get
        {
            // Empty pieces are dropped. "" gives no parts and so null, "2:30" gives 150, and "1:"
            // reads as 1 second.
            var parts = Stopwatch.Split(':', StringSplitOptions.RemoveEmptyEntries);
            switch (parts.Length)
            {
                case 1:
                    return ParseDouble(parts[0]);
                case 2:
                    if (ParseDouble(parts[0]) is not { } minutes || ParseDouble(parts[1]) is not { } seconds)
                    {
                        return null;
                    }

                    return minutes * 60 + seconds;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// The invariant culture makes "2.5" read the same in every locale. Infinity and NaN are
    /// refused.
    /// </summary>
    private static double? ParseDouble(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// Only a sign is allowed, so "3.0" or "3 " is null. Values arrive already trimmed.
    /// </summary>
    private static int? ParseInt(string text) =>
        int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>Null for a frame that is not an EFP1 frame with a known command.</summary>
    public static CyranoMessage? Parse(string text)
    {
        // A position past the end reads as "", so short frames still parse with blank fields.
        static string Field(List<string> list, int index) => index < list.Count ? list[index] : "";

        // Areas split on '%': the header first, then the right fencer, then the left.
        var areas = text.Trim().Split('%');
        var header = Values(areas[0]);
        // Split always returns at least one area, so areas[0] exists. Both the EFP1 tag and the
        // command are matched case-sensitively.
        if (header.Count < 2 || header[0] != "EFP1" || !Commands.TryGetValue(header[1], out var command))
        {
            return null;
        }

        var message = new CyranoMessage
        {
            Command = command,
            Piste = Field(header, 2),
            Competition = Field(header, 3),
            Phase = Field(header, 4),
            PouleOrTableau = Field(header, 5),
            Match = Field(header, 6),
            Round = ParseInt(Field(header, 7)),
            StartTime = Field(header, 8),
            Stopwatch = Field(header, 9),
            CompetitionType = Field(header, 10),
            Weapon = Field(header, 11),
            Priority = Field(header, 12),
        };
        // A missing or unknown state letter leaves State null.
        message.State = States.TryGetValue(Field(header, 13), out var state) ? state : null;
        // A frame without fencer areas keeps the blank default fencers.
        if (areas.Length > 1)
        {
            message.Right = Fencer(Values(areas[1]));
        }

        if (areas.Length > 2)
        {
            message.Left = Fencer(Values(areas[2]));
        }

        return message;
    }

    /// <summary>Frames are not guaranteed UTF‑8; UTF‑8 is tried first, strictly, and Latin‑1 decodes
    /// every byte, so the answer is total.</summary>
    public static string Decode(byte[] data)
    {
        try
        {
            // With throwOnInvalid set, a bad byte raises an exception instead of becoming a
            // replacement character, and that sends the frame to Latin‑1.
            return new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(data);
        }
    }

    /// <summary><c>"|A|B|"</c> is two values: only an empty value at either edge is dropped, and each
    /// value is trimmed.</summary>
    private static List<string> Values(string area)
    {
        // "|A|B|" splits to "", "A", "B", "". Only the two edge blanks go, so an inner blank in
        // "|A||B|" keeps later positions aligned. Trimming comes after, so " " at an edge is not
        // dropped.
        var values = area.Split('|').ToList();
        if (values.Count > 0 && values[0] == "")
        {
            values.RemoveAt(0);
        }

        if (values.Count > 0 && values[^1] == "")
        {
            values.RemoveAt(values.Count - 1);
        }

        return values.Select(v => v.Trim()).ToList();
    }

    private static CyranoFencer Fencer(List<string> v)
    {
        string Field(int i) => i < v.Count ? v[i] : "";

        // Positions are id, name, nation, score, status, yellow, red, light, white light. Blank
        // cards count 0, but a blank score stays null.
        return new CyranoFencer
        {
            Id = Field(0),
            Name = Field(1),
            Nation = Field(2),
            Score = ParseInt(Field(3)),
            Status = Field(4),
            YellowCards = ParseInt(Field(5)) ?? 0,
            RedCards = ParseInt(Field(6)) ?? 0,
            LightOn = Field(7) == "1",
            WhiteLightOn = Field(8) == "1",
        };
    }

    /// <summary>The HELLO frame for a piste and competition.</summary>
    public static string Hello(string piste, string competition) =>
        $"|EFP1|HELLO|{piste}|{competition}|%|";
}
