namespace PelvaLia.Core.Ptz;

/// <summary>
/// Display, detection and raw-value helpers for OBSBOT cameras and their
/// tracking options.
/// </summary>
public static class ObsbotInfo
{
    /// <summary>Friendly display name for the model.</summary>
    public static string DisplayName(this ObsbotModel m) => m switch
    {
        ObsbotModel.Tail2 => "OBSBOT Tail 2",
        _ => "OBSBOT Tail Air",
    };

    /// <summary>
    /// Loose name-match for OBSBOT cameras. Anything that mentions "obsbot"
    /// or "tail" goes through this path; model is inferred
    /// from the friendly name when "Tail Air" or "Tail 2" is present.
    /// </summary>
    public static ObsbotModel? Detect(string sourceName)
    {
        // ToLowerInvariant makes matching independent of case and culture; a null name throws
        // here.
        var lower = sourceName.ToLowerInvariant();
        // Names containing neither "obsbot" nor "tail" are rejected before any model check.
        if (!lower.Contains("obsbot") && !lower.Contains("tail")) return null;
        // Each model accepts a space, an underscore or no separator, e.g. "OBSBOT_Tail_Air". Air
        // is tested first, so a name matching both models resolves to TailAir.
        if (lower.Contains("tail air") || lower.Contains("tail_air") || lower.Contains("tailair")) return ObsbotModel.TailAir;
        if (lower.Contains("tail 2") || lower.Contains("tail_2") || lower.Contains("tail2")) return ObsbotModel.Tail2;
        // A brand match with no recognised model still returns null.
        return null;
    }

    /// <summary>Raw value the device expects (uppercase, no trailing NUL).</summary>
    public static string RawValue(this ObsbotTrackMode m) => m switch
    {
        ObsbotTrackMode.SinglePerson => "SINGLE",
        ObsbotTrackMode.MultiPerson => "MULTI",
        ObsbotTrackMode.Normal => "NORMAL",
        ObsbotTrackMode.UpperBody => "UPPERBODY",
        ObsbotTrackMode.CloseUp => "CLOSEUP",
        ObsbotTrackMode.Animal => "ANIMAL",
        _ => "GROUP",
    };

    /// <summary>
    /// Only SinglePerson and MultiPerson map to Tail 2; every other value, including unlisted ones,
    /// maps to Tail Air.
    /// </summary>
    public static ObsbotModel SupportedModel(this ObsbotTrackMode m) => m switch
    {
        ObsbotTrackMode.SinglePerson or ObsbotTrackMode.MultiPerson
            => ObsbotModel.Tail2,
        _ => ObsbotModel.TailAir,
    };

    /// <summary>
    /// The model a tracking speed is listed under: a speed only the Tail Air has maps there, and
    /// every other speed, the ones both heads share included, maps to Tail 2.
    /// </summary>
    public static ObsbotModel SupportedModel(this ObsbotTrackSpeed s) =>
        s.Value(ObsbotModel.Tail2) is null && s.Value(ObsbotModel.TailAir) is not null
            ? ObsbotModel.TailAir
            : ObsbotModel.Tail2;

    /// <summary>
    /// MultiPerson and the fallback both show "Group", so two modes can share a label.
    /// </summary>
    public static string DisplayName(this ObsbotTrackMode m) => m switch
    {
        ObsbotTrackMode.SinglePerson => "Single person",
        ObsbotTrackMode.MultiPerson  => "Group",
        ObsbotTrackMode.Normal       => "Normal",
        ObsbotTrackMode.UpperBody    => "Upper body",
        ObsbotTrackMode.CloseUp      => "Close up",
        ObsbotTrackMode.Animal       => "Animal",
        _                             => "Group",
    };

    /// <summary>
    /// CloseUp is the only zoom ruled out, and only when multiPerson is true.
    /// </summary>
    public static bool IsAvailable(this ObsbotAutoZoom z, bool multiPerson)
    {
        // Close-up is a single-person mode only.
        return !(multiPerson && z == ObsbotAutoZoom.CloseUp);
    }

    /// <summary>Track speed byte for the targeted model, or null when the model has no such speed.</summary>
    public static byte? Value(this ObsbotTrackSpeed s, ObsbotModel model) => model switch
    {
        ObsbotModel.Tail2 => s switch
        {
            ObsbotTrackSpeed.SuperLazy => 0,
            ObsbotTrackSpeed.Lazy      => 1,
            ObsbotTrackSpeed.Slow      => 2,
            ObsbotTrackSpeed.Fast      => 3,
            ObsbotTrackSpeed.Crazy     => 4,
            _                          => null,
        },
        ObsbotModel.TailAir => s switch
        {
            ObsbotTrackSpeed.Slow     => 0,
            ObsbotTrackSpeed.Standard => 1,
            ObsbotTrackSpeed.Fast     => 2,
            _                         => null,
        },
        _ => null,
    };
}
