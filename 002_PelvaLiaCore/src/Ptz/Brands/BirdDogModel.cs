/*
 * Maps each camera model value to its wire identifier and display name, and recognises a model
 * from a version string. It also serves per-model capability tables: exposure modes and
 * compensation, gain, iris and shutter step lists, image-adjustment ranges, white balance,
 * brightness location and tally kind. The private group predicates IsXSeries, IsPSi2 and
 * IsAPSeries200 pick the branch in several of these tables. Step lists are built fresh on every
 * call by Steps or Range, and each pairs a numeric value with a label. The only shared state is
 * the read-only Wide14 label array.
 */
namespace PelvaLia.Core.Ptz.Brands;

using System.Collections.Generic;
using System.Linq;

/// <summary>Where a model's brightness setting lives and its allowed range.</summary>
public sealed record BirdDogBrightness(BirdDogEndpoint Endpoint, IntRange Range);

/// <summary>
/// <see cref="BirdDogModel"/> classification helpers.
/// </summary>
public static class BirdDogModelInfo
{
    /// <summary>
    /// Twelve iris labels shared by several IrisSteps arms, which append their own widest stop;
    /// Concat leaves this array untouched.
    /// </summary>
    private static readonly string[] Wide14 = { "F14.0", "F11.0", "F9.6", "F8.0", "F6.8", "F5.6", "F4.8", "F4.0", "F3.4", "F2.8", "F2.4", "F2.0" };

    /// <summary>
    /// Produces the identifier that Detect compares against; the discard arm returns "P4K", so P4k
    /// and any value not listed map there.
    /// </summary>
    public static string RawValue(this BirdDogModel m) => m switch
    {
        BirdDogModel.X1 => "X1",
        BirdDogModel.X1Ultra => "X1Ultra",
        BirdDogModel.X4Ultra => "X4Ultra",
        BirdDogModel.X5Ultra => "X5Ultra",
        BirdDogModel.MakiUltra => "MAKIUltra",
        BirdDogModel.Max => "MAX",
        BirdDogModel.P100 => "P100",
        BirdDogModel.P110 => "P110",
        BirdDogModel.P120 => "P120",
        BirdDogModel.Pf120 => "PF120",
        BirdDogModel.P200A2A3 => "P200A2A3",
        BirdDogModel.P200A4A5 => "P200A4A5",
        BirdDogModel.A200Gen1 => "A200GEN1",
        BirdDogModel.A200Gen2 => "A200GEN2",
        BirdDogModel.A300Gen1 => "A300GEN1",
        BirdDogModel.A300Gen2 => "A300GEN2",
        BirdDogModel.P240 => "P240",
        BirdDogModel.P400 => "P400",
        _ => "P4K",
    };

    /// <summary>
    /// Detects the model from a <c>version</c> string by comparing the
    /// normalized text with each model's raw value.
    /// </summary>
    public static BirdDogModel? Detect(string version)
    {
        // The brand prefix is removed case-sensitively before uppercasing, and spaces and
        // underscores are dropped; for example "BirdDog P4K" becomes "P4K" and "x1_ultra" becomes
        // "X1ULTRA".
        string normalized = version.Replace("BirdDog", "").Replace(" ", "").Replace("_", "").Trim().ToUpperInvariant();

        // The first model whose uppercased RawValue equals the normalized text wins, so enum order
        // decides ties.
        foreach (var model in System.Enum.GetValues<BirdDogModel>())
        {
            if (model.RawValue().ToUpperInvariant() == normalized)
            {
                return model;
            }
        }

        // Aliases that no RawValue matches: the "EYES" names map to P400 or P4k, and a bare "A200"
        // or "A300" is taken as Gen 2; any other text gives null.
        return normalized switch
        {
            "EYESP400" => BirdDogModel.P400,
            "EYESP4K" => BirdDogModel.P4k,
            "A200" => BirdDogModel.A200Gen2,
            "A300" => BirdDogModel.A300Gen2,
            _ => null,
        };
    }

    /// <summary>
    /// Adds spaces and generation suffixes for the Ultra, P200 and A-series models; every other
    /// model shows its RawValue.
    /// </summary>
    public static string DisplayName(this BirdDogModel m) => m switch
    {
        BirdDogModel.X1Ultra => "X1 Ultra",
        BirdDogModel.X4Ultra => "X4 Ultra",
        BirdDogModel.X5Ultra => "X5 Ultra",
        BirdDogModel.MakiUltra => "MAKI Ultra",
        BirdDogModel.P200A2A3 => "P200 A2/A3",
        BirdDogModel.P200A4A5 => "P200 A4/A5",
        BirdDogModel.A200Gen1 => "A200 Gen 1",
        BirdDogModel.A200Gen2 => "A200 Gen 2",
        BirdDogModel.A300Gen1 => "A300 Gen 1",
        BirdDogModel.A300Gen2 => "A300 Gen 2",
        _ => m.RawValue(),
    };

    /// <summary>
    /// Membership here also selects the X-series arms in ExposureCompRange, WhiteBalanceModes,
    /// ColorTemperatureRange, Brightness and TallyKind.
    /// </summary>
    public static bool IsXSeries(this BirdDogModel m) => m switch
    {
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.X4Ultra or BirdDogModel.X5Ultra or BirdDogModel.MakiUltra or BirdDogModel.Max => true,
        _ => false,
    };

    /// <summary>
    /// Groups P100, P110, P120 and PF120; private, and used by the compensation, white-balance,
    /// colour-temperature and sharpness tables.
    /// </summary>
    private static bool IsPSi2(this BirdDogModel m) => m switch
    {
        BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 => true,
        _ => false,
    };

    /// <summary>
    /// Groups the P200 and A200/A300 models; it gates the wide sharpness range and the Advanced
    /// brightness endpoint.
    /// </summary>
    private static bool IsAPSeries200(this BirdDogModel m) => m switch
    {
        BirdDogModel.P200A2A3 or BirdDogModel.P200A4A5 or BirdDogModel.A200Gen1 or BirdDogModel.A200Gen2 or BirdDogModel.A300Gen1 or BirdDogModel.A300Gen2 => true,
        _ => false,
    };

    /// <summary>
    /// MAKI Ultra and MAX get an empty list rather than null. P200 A2/A3 lacks BRIGHT, and only
    /// P240, P400 and P4K add GAIN-PRI.
    /// </summary>
    public static IReadOnlyList<string> ExposureModes(this BirdDogModel m) => m switch
    {
        BirdDogModel.MakiUltra or BirdDogModel.Max => System.Array.Empty<string>(),
        BirdDogModel.P200A2A3 => new[] { "FULL-AUTO", "MANUAL", "SHUTTER-PRI", "IRIS-PRI" },
        BirdDogModel.P240 or BirdDogModel.P400 or BirdDogModel.P4k => new[] { "FULL-AUTO", "MANUAL", "SHUTTER-PRI", "IRIS-PRI", "BRIGHT", "GAIN-PRI" },
        _ => new[] { "FULL-AUTO", "MANUAL", "SHUTTER-PRI", "IRIS-PRI", "BRIGHT" },
    };

    /// <summary>
    /// PSi2 and X-series models use a narrow symmetric scale of -7 to 7; every other model uses the
    /// signed byte span -128 to 127.
    /// </summary>
    public static IntRange ExposureCompRange(this BirdDogModel m) => (m.IsPSi2() || m.IsXSeries()) ? new IntRange(-7, 7) : new IntRange(-128, 127);

    /// <summary>
    /// Numbers labels consecutively from first in list order; for example Steps(5, 13 labels)
    /// yields values 5 through 17.
    /// </summary>
    private static List<BirdDogStep> Steps(int first, IEnumerable<string> labels) => labels.Select((l, i) => new BirdDogStep(first + i, l)).ToList();

    /// <summary>
    /// Both bounds are inclusive, so the count is to - from + 1; Range(1, 13, ...) makes 13 steps.
    /// </summary>
    private static List<BirdDogStep> Range(int from, int to, System.Func<int, string> label) => System.Linq.Enumerable.Range(from, to - from + 1).Select(i => new BirdDogStep(i, label(i))).ToList();

    /// <summary>
    /// Step values are what the camera accepts, and labels are derived from them. For P240, P400
    /// and P4K, value 1 reads "0 dB" and value 13 reads "36 dB", because the label uses (i - 1) *
    /// 3. The P200/A-series list runs from value 1 to 15 with fixed, uneven labels. X5Ultra and any
    /// unlisted model fall to 0 to 11, which is 0 to 33 dB.
    /// </summary>
    public static IReadOnlyList<BirdDogStep> GainSteps(this BirdDogModel m) => m switch
    {
        BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 => Range(0, 15, i => $"{i * 2} dB"),
        BirdDogModel.P200A2A3 or BirdDogModel.P200A4A5 or BirdDogModel.A200Gen1 or BirdDogModel.A200Gen2 or BirdDogModel.A300Gen1 or BirdDogModel.A300Gen2 =>
            Steps(1, new[] { "0", "3.6", "7.1", "10.7", "14.3", "17.8", "21.4", "25", "28.6", "32.1", "35.7", "39.3", "42.8", "46.4", "50" }.Select(l => l + " dB")),
        BirdDogModel.P240 or BirdDogModel.P400 or BirdDogModel.P4k => Range(1, 13, i => $"{(i - 1) * 3} dB"),
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.MakiUltra or BirdDogModel.Max => Range(0, 14, i => $"{i * 3} dB"),
        BirdDogModel.X4Ultra => Range(0, 7, i => $"{i * 3} dB"),
        _ => Range(0, 11, i => $"{i * 3} dB"),
    };

    /// <summary>
    /// Start values differ per group, so the same f-stop maps to different numbers. X4Ultra starts
    /// at 6, so F11.0 is 6 and F1.8 is 17. The Wide14-based lists of 13 labels run 1 to 13 or 5 to
    /// 17. The default 17-label list covers P240, P400 and P4K, runs 5 to 21 and stops at F2.8.
    /// </summary>
    public static IReadOnlyList<BirdDogStep> IrisSteps(this BirdDogModel m) => m switch
    {
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.Max or BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 =>
            Steps(1, Wide14.Concat(new[] { "F1.8" })),
        BirdDogModel.X5Ultra => Steps(1, new[] { "F14.0", "F11.0", "F9.6", "F8.0", "F6.8", "F5.6", "F4.8", "F4.0", "F3.4", "F2.8", "F2.4", "F2.0", "F1.6" }),
        BirdDogModel.X4Ultra => Steps(6, new[] { "F11.0", "F9.6", "F8.0", "F6.8", "F5.6", "F4.8", "F4.0", "F3.4", "F2.8", "F2.4", "F2.0", "F1.8" }),
        BirdDogModel.MakiUltra or BirdDogModel.P200A2A3 or BirdDogModel.P200A4A5 or BirdDogModel.A200Gen1 or BirdDogModel.A200Gen2 or BirdDogModel.A300Gen1 or BirdDogModel.A300Gen2 =>
            Steps(5, Wide14.Concat(new[] { "F1.6" })),
        _ => Steps(5, new[] { "F11.0", "F10.0", "F9.6", "F8.7", "F8.0", "F7.3", "F6.8", "F6.2", "F5.6", "F5.2", "F4.8", "F4.4", "F4.0", "F3.7", "F3.4", "F3.1", "F2.8" }),
    };

    /// <summary>
    /// Only X4Ultra ignores the frame rate (values 0 to 16). P240, P400 and P4K use 28-label tables
    /// from value 6, so every rate ends at 33 with "1/10000". Other models use 22-label tables from
    /// 0, and give null at 24 fps, which callers must handle.
    /// </summary>
    public static IReadOnlyList<BirdDogStep> ShutterSteps(this BirdDogModel m, BirdDogFrameRate frameRate) => m switch
    {
        BirdDogModel.X4Ultra => Steps(0, new[] { "1/30", "1/60", "1/90", "1/100", "1/125", "1/180", "1/250", "1/350", "1/500", "1/725", "1/1000", "1/1500", "1/2000", "1/3000", "1/4000", "1/6000", "1/10000" }),
        BirdDogModel.P240 or BirdDogModel.P400 or BirdDogModel.P4k =>
            frameRate switch
            {
                BirdDogFrameRate.F24 => Steps(6, new[] { "1/1", "2/3", "1/2", "1/3", "1/4", "1/6", "1/8", "1/12", "1/20", "1/24", "1/25", "1/40", "1/48", "1/50", "1/60", "1/96", "1/100", "1/120", "1/144", "1/192", "1/200", "1/288", "1/400", "1/576", "1/1200", "1/2400", "1/4800", "1/10000" }),
                BirdDogFrameRate.F50 => Steps(6, new[] { "1/1", "2/3", "1/2", "1/3", "1/4", "1/6", "1/8", "1/12", "1/15", "1/20", "1/25", "1/30", "1/50", "1/60", "1/100", "1/120", "1/150", "1/215", "1/300", "1/425", "1/600", "1/1000", "1/1250", "1/1750", "1/2500", "1/3500", "1/6000", "1/10000" }),
                _ => Steps(6, new[] { "1/1", "2/3", "1/2", "1/3", "1/4", "1/6", "1/8", "1/10", "1/15", "1/20", "1/30", "1/50", "1/60", "1/90", "1/100", "1/125", "1/180", "1/250", "1/350", "1/500", "1/725", "1/1000", "1/1500", "1/2000", "1/3000", "1/4000", "1/6000", "1/10000" }),
            },
        _ =>
            frameRate switch
            {
                BirdDogFrameRate.F24 => null,
                BirdDogFrameRate.F50 => Steps(0, new[] { "1/1", "1/2", "1/3", "1/6", "1/12", "1/25", "1/50", "1/75", "1/100", "1/120", "1/150", "1/215", "1/300", "1/425", "1/600", "1/1000", "1/1250", "1/1750", "1/2500", "1/3500", "1/6000", "1/10000" }),
                _ => Steps(0, new[] { "1/1", "1/2", "1/4", "1/8", "1/15", "1/30", "1/60", "1/90", "1/100", "1/125", "1/180", "1/250", "1/350", "1/500", "1/725", "1/1000", "1/1500", "1/2000", "1/3000", "1/4000", "1/6000", "1/10000" }),
            },
    };

    /// <summary>White-balance modes (value, label) supported by this model.</summary>
    public static IReadOnlyList<(string Value, string Title)> WhiteBalanceModes(this BirdDogModel m) => m switch
    {
        _ when m.IsPSi2() => new[] { ("AUTO", "Auto"), ("INDOOR", "Indoor"), ("OUTDOOR", "Outdoor"), ("ONEPUSH", "One Push"), ("ATW", "ATW"), ("USER", "User"), ("MANUAL2", "Manual 2") },
        _ when m.IsXSeries() => new[] { ("AUTO", "Auto"), ("INDOOR", "Indoor"), ("OUTDOOR", "Outdoor"), ("ONEPUSH", "One Push"), ("ColorTemp", "Color Temp"), ("MANUAL", "Manual") },
        _ => new[] { ("AUTO", "Auto"), ("INDOOR", "Indoor"), ("OUTDOOR", "Outdoor"), ("OUTDOOR-AUTO", "Outdoor Auto"), ("ONEPUSH", "One Push"), ("ATW", "ATW"), ("USER", "User"), ("SLV-AUTO", "Sodium Lamp Auto"), ("SLV", "Sodium Lamp"), ("SLV-OUTDOOR-AUTO", "Sodium Lamp Outdoor Auto") },
    };

    /// <summary>
    /// Only PSi2 (2800 to 6500) and X-series (2500 to 9000) models report a colour-temperature
    /// range; null means the setting is not offered.
    /// </summary>
    public static IntRange? ColorTemperatureRange(this BirdDogModel m) => m switch
    {
        _ when m.IsPSi2() => new IntRange(2800, 6500),
        _ when m.IsXSeries() => new IntRange(2500, 9000),
        _ => null,
    };

    /// <summary>
    /// Null means the model exposes no contrast control. X5Ultra has the smallest scale, 0 to 4.
    /// </summary>
    public static IntRange? ContrastRange(this BirdDogModel m) => m switch
    {
        BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 => new IntRange(0, 15),
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.MakiUltra or BirdDogModel.Max => new IntRange(0, 100),
        BirdDogModel.X4Ultra => new IntRange(0, 14),
        BirdDogModel.X5Ultra => new IntRange(0, 4),
        _ => null,
    };

    /// <summary>
    /// Same grouping as ContrastRange except X5Ultra, which allows 0 to 10.
    /// </summary>
    public static IntRange? SaturationRange(this BirdDogModel m) => m switch
    {
        BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 => new IntRange(0, 15),
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.MakiUltra or BirdDogModel.Max => new IntRange(0, 100),
        BirdDogModel.X4Ultra => new IntRange(0, 14),
        BirdDogModel.X5Ultra => new IntRange(0, 10),
        _ => null,
    };

    /// <summary>
    /// Arm order matters: the PSi2 pattern is checked before the P200/A-series guard, which gives
    /// -128 to 127, and the X-series arms come after it.
    /// </summary>
    public static IntRange? SharpnessRange(this BirdDogModel m) => m switch
    {
        BirdDogModel.P100 or BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 => new IntRange(0, 15),
        _ when m.IsAPSeries200() => new IntRange(-128, 127),
        BirdDogModel.X1 or BirdDogModel.X1Ultra or BirdDogModel.MakiUltra or BirdDogModel.Max => new IntRange(0, 100),
        BirdDogModel.X4Ultra => new IntRange(0, 11),
        BirdDogModel.X5Ultra => new IntRange(0, 3),
        _ => null,
    };

    /// <summary>
    /// Depends on both model and firmware major version; a null firmwareMajor matches neither test
    /// and yields null.
    /// </summary>
    public static BirdDogBrightness? Brightness(this BirdDogModel m, int? firmwareMajor)
    {
        // X-series models expose brightness only on firmware major 0 or 6.
        if (m.IsXSeries() && (firmwareMajor == 0 || firmwareMajor == 6))
        {
            // X4Ultra uses the 0 to 14 scale; every other X-series model uses 0 to 100.
            return new BirdDogBrightness(BirdDogEndpoint.Picture, m == BirdDogModel.X4Ultra ? new IntRange(0, 14) : new IntRange(0, 100));
        }
        // P200/A-series models put brightness on the Advanced endpoint, and only on firmware major
        // 4 or 5.
        if (m.IsAPSeries200() && (firmwareMajor is 4 or 5))
        {
            return new BirdDogBrightness(BirdDogEndpoint.Advanced, new IntRange(0, 6));
        }
        // Any other model or firmware combination has no brightness setting.
        return null;
    }

    /// <summary>The kind of tally LED a model supports, if any.</summary>
    public static BirdDogTallyKind? TallyKind(this BirdDogModel m) => m switch
    {
        _ when m.IsXSeries() => BirdDogTallyKind.Onboard,
        BirdDogModel.P110 or BirdDogModel.P120 or BirdDogModel.Pf120 or BirdDogModel.P200A2A3 or BirdDogModel.P200A4A5 or BirdDogModel.P240 or BirdDogModel.P400 or BirdDogModel.P4k => BirdDogTallyKind.EncodeMode,
        _ => null,
    };
}
