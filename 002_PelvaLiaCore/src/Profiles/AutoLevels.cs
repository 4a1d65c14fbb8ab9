using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Profiles;

/// <summary>
/// The unified Automatic scene-switch settings: the active profile's grade-assignment thresholds and
/// the automatic live-camera selection interval. Persisted inside the profile JSON envelope under the
/// <c>autoLevels</c> key. Values MUST use exactly these field names.
/// </summary>
public sealed class AutoLevels
{
    /// <summary>
    /// Grade A threshold. Defaults to 100.
    /// </summary>
    public int GradeAPercentage { get; set; } = 100;

    /// <summary>
    /// Grade B threshold. Unset reads as zero.
    /// </summary>
    public int GradeBPercentage { get; set; }

    /// <summary>
    /// Grade C threshold. Unset reads as zero.
    /// </summary>
    public int GradeCPercentage { get; set; }

    /// <summary>
    /// Automatic live-camera selection interval. Unset reads as <c>"Manual"</c>.
    /// </summary>
    public string AutoSelectionInterval { get; set; } = "Manual";

    /// <summary>
    /// Forward-compatibility sink for any key that an AutoLevels object carries but this build does not
    /// model; captured on read and re-emitted on write, so an upgrade never strips a newer profile's
    /// thresholds.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}
