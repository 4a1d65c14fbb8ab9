namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// The models the director offers: Opus 5 by default, Sonnet 5 and Haiku 4.5 as downgrades.
/// </summary>
public static class DirectorModelInfo
{
    /// <summary>The model id sent to the API; the stored setting value.</summary>
    public static string Raw(this DirectorModel m) => m switch
    {
        DirectorModel.Opus5 => "claude-opus-5",
        DirectorModel.Sonnet5 => "claude-sonnet-5",
        DirectorModel.Haiku45 => "claude-haiku-4-5",
        _ => "claude-opus-5",
    };

    /// <summary>Map a stored value back to the enum; unknown settings fall back to Opus 5.</summary>
    public static DirectorModel Parse(string? raw) => raw switch
    {
        "claude-opus-5" => DirectorModel.Opus5,
        "claude-sonnet-5" => DirectorModel.Sonnet5,
        "claude-haiku-4-5" => DirectorModel.Haiku45,
        _ => DirectorModel.Opus5,
    };

    /// <summary>
    /// Every switch here maps an undefined enum value to Opus 5, as Parse does for unknown strings,
    /// so a bad setting shows, sends and describes the same model. A new model needs an arm in all
    /// four switches, or it quietly becomes Opus 5.
    /// </summary>
    public static string Display(this DirectorModel m) => m switch
    {
        DirectorModel.Opus5 => "Claude Opus 5",
        DirectorModel.Sonnet5 => "Claude Sonnet 5",
        DirectorModel.Haiku45 => "Claude Haiku 4.5",
        _ => "Claude Opus 5",
    };

    /// <summary>The one-line description for the model dropdown.</summary>
    public static string Note(this DirectorModel m) => m switch
    {
        DirectorModel.Opus5 => "Best judgment. The default.",
        DirectorModel.Sonnet5 => "Faster and cheaper; fine for routine cues.",
        DirectorModel.Haiku45 => "Fastest and cheapest; simple instructions only.",
        _ => "Best judgment. The default.",
    };

    /// <summary>
    /// Adaptive thinking (<c>thinking: {type:"adaptive"}</c>): every model except Haiku 4.5.
    /// </summary>
    public static bool SupportsAdaptiveThinking(this DirectorModel m) => m != DirectorModel.Haiku45;
}
