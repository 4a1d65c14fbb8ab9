using System.Text.Json;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Timing and provenance of one offline clip.
/// </summary>
/// <param name="CameraName">Camera the clip belongs to.</param>
/// <param name="DeviceName">Reporting device.</param>
/// <param name="DeviceStartTime">Device time the clip started.</param>
/// <param name="DeviceStartDate">Device wall-clock start date.</param>
/// <param name="HostStartTime">Host time of the clip start.</param>
/// <param name="ProgrammeStartTime">Programme-aligned clip start.</param>
/// <param name="OffsetIntoProgramme">Clip offset inside the programme.</param>
/// <param name="StartTimecode">Timecode string at the clip start.</param>
/// <param name="FrameRate">Frame rate.</param>
/// <param name="Duration">Clip duration.</param>
/// <param name="ClockOffset">Clock offset.</param>
/// <param name="ClockSkewPPM">Clock skew in parts per million.</param>
/// <param name="ClockUncertainty">Clock uncertainty.</param>
/// <param name="ClockSampleCount">Clock samples behind the estimate.</param>
/// <param name="Alignment">Alignment descriptor string.</param>
public sealed record CompanionOfflineClipTiming(
    string CameraName,
    string DeviceName,
    double? DeviceStartTime,
    DateTime? DeviceStartDate,
    double? HostStartTime,
    double? ProgrammeStartTime,
    double? OffsetIntoProgramme,
    string StartTimecode,
    int FrameRate,
    double Duration,
    double? ClockOffset,
    double? ClockSkewPPM,
    double? ClockUncertainty,
    int? ClockSampleCount,
    string Alignment)
{
    /// <summary>
    /// Serialises the timing as one JSON object whose keys are in sorted order, with every null
    /// value left out.
    /// </summary>
    public string ToJson()
    {
        var values = new SortedDictionary<string, object?>
        {
            ["cameraName"] = CameraName,
            ["deviceName"] = DeviceName,
            ["deviceStartTime"] = DeviceStartTime,
            ["deviceStartDate"] = DeviceStartDate is { } date ? NetworkMessage.ToReferenceSeconds(date) : null,
            ["hostStartTime"] = HostStartTime,
            ["programmeStartTime"] = ProgrammeStartTime,
            ["offsetIntoProgramme"] = OffsetIntoProgramme,
            ["startTimecode"] = StartTimecode,
            ["frameRate"] = FrameRate,
            ["duration"] = Duration,
            ["clockOffset"] = ClockOffset,
            ["clockSkewPPM"] = ClockSkewPPM,
            ["clockUncertainty"] = ClockUncertainty,
            ["clockSampleCount"] = ClockSampleCount,
            ["alignment"] = Alignment
        };
        // Keys are copied with ToList before removal, because changing a SortedDictionary while
        // enumerating it throws. A null CameraName, DeviceName, StartTimecode or Alignment is
        // dropped too, while an empty string is kept.
        foreach (var key in values.Where(p => p.Value is null).Select(p => p.Key).ToList())
            values.Remove(key);
        // NewLine is fixed to "\n" so the text is the same on every platform. The keys are already
        // camelCase, so no naming policy is needed.
        return JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true, NewLine = "\n" });
    }
}
