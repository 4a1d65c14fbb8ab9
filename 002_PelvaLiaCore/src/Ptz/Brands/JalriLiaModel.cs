namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The JalriLia models the app knows, and the ranges each of them accepts.
/// </summary>
public enum JalriLiaModel
{
    Move4K,

    Link4K,

    /// <summary>
    /// The original Move SE; its sharpness runs 0..16 and its iris and shutter tables differ.
    /// </summary>
    MoveSE,
}

/// <summary>Display names, raw values and the exposure tables the model-aware UI draws from.</summary>
public static class JalriLiaModelInfo
{
    /// <summary>
    /// The default arm gives "moveSE" for the Move SE and for any out-of-range value. FromRawValue
    /// reads the string back case-sensitively.
    /// </summary>
    public static string RawValue(this JalriLiaModel m) => m switch
    {
        JalriLiaModel.Move4K => "move4K",
        JalriLiaModel.Link4K => "link4K",
        _ => "moveSE",
    };

    public static JalriLiaModel? FromRawValue(string raw) => raw switch
    {
        "move4K" => JalriLiaModel.Move4K,
        "link4K" => JalriLiaModel.Link4K,
        "moveSE" => JalriLiaModel.MoveSE,
        _ => null,
    };

    public static string DisplayName(this JalriLiaModel m) => m switch
    {
        JalriLiaModel.Move4K => "Move 4K",
        JalriLiaModel.Link4K => "Link 4K",
        _ => "Move SE",
    };

    /// <summary>The Move SE has no tally, so the tally switch does not exist on it.</summary>
    public static bool SupportsTally(this JalriLiaModel m) => m != JalriLiaModel.MoveSE;

    /// <summary>Sharpness runs 0..16 on the Move SE, where 16 is Auto.</summary>
    public static (int Low, int High) SharpnessRange(this JalriLiaModel m) =>
        m == JalriLiaModel.MoveSE ? (0, 16) : (0, 11);
    /// <summary>
    /// Only the Move SE has an auto sharpness value, the top of its 0..16 range; other models give
    /// null.
    /// </summary>
    public static int? AutoSharpnessValue(this JalriLiaModel m) => m == JalriLiaModel.MoveSE ? 16 : null;

    public static IReadOnlyList<(int Value, string Label)> IrisChoices(this JalriLiaModel m)
    {
        // Close is always 0. The stops are numbered from 6 on the Move SE (F11.0 = 6, F1.8 = 17)
        // and from 1 elsewhere (1..12).
        var first = m == JalriLiaModel.MoveSE ? 6 : 1;
        var list = new List<(int, string)> { (0, "Close") };
        list.AddRange(IrisStops.Select((s, i) => (i + first, s)));
        return list;
    }

    public static IReadOnlyList<(int Value, string Label)> ShutterChoices(this JalriLiaModel m)
    {
        // Both tables hold 17 entries, so the 1..17 clamp in JalriLiaCgi.Shutter fits either
        // model.
        var source = m == JalriLiaModel.MoveSE ? ShutterSE : Shutter4K;
        // Values start at 1. For example, on the Move 4K value 2 is "1/60".
        return source.Select((s, i) => (i + 1, s)).ToList();
    }

    /// <summary>
    /// Twelve stops, closing to opening. Position plus the model's first value is the number sent,
    /// so order matters.
    /// </summary>
    private static readonly string[] IrisStops =
        ["F11.0", "F9.6", "F8.0", "F6.8", "F5.6", "F4.8", "F4.0", "F3.4", "F2.8", "F2.4", "F2.0", "F1.8"];

    private static readonly string[] Shutter4K =
        ["1/30", "1/60", "1/90", "1/100", "1/125", "1/180", "1/250", "1/350", "1/500", "1/725", "1/1000", "1/1500", "1/2000", "1/3000", "1/4000", "1/6000", "1/10000"];

    private static readonly string[] ShutterSE =
        ["1/30", "1/50", "1/60", "1/100", "1/125", "1/200", "1/250", "1/350", "1/500", "1/725", "1/1000", "1/1500", "1/2000", "1/3000", "1/4000", "1/6000", "1/10000"];
}
