using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>Ported wholesale from SCORE (PropertiesProtocol.swift:446)
/// — the Camera Controller overlay. The default sets isRandomMode false
/// per upstream source.</summary>
public sealed class CameraControllerSettings
{
    public int GroupAPercentage { get; set; } = 100;
    public int GroupBPercentage { get; set; }
    public int GroupCPercentage { get; set; }
    public int GroupDPercentage { get; set; }
    /// <summary>
    /// Defaults to Manual, the zero value.
    /// </summary>
    public SwitcherTiming SwitcherTiming { get; set; }
    public SwitcherTiming MaxSwitcherTiming { get; set; } = SwitcherTiming.Sec30;
    public bool IsRandomMode { get; set; }
    public Guid? MainCameraSourceId { get; set; }
    public Dictionary<Guid, CameraGroup> SourceGroups { get; set; } = new();

    /// <summary>
    /// A source with no entry reports Unassigned rather than throwing.
    /// </summary>
    public CameraGroup GroupFor(Guid sourceId) =>
        SourceGroups.GetValueOrDefault(sourceId, CameraGroup.Unassigned);

    /// <summary>
    /// Derived, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => GroupAPercentage + GroupBPercentage + GroupCPercentage + GroupDPercentage == 100;

    /// <summary>Mirrors SCORE UI behavior: normalize percentages as a
    /// group as the admin edits one of them.</summary>
    public void NormalizePercentages()
    {
        // Example: 50/50/50/0 totals 150. Scaling by 100/150 and truncating gives 33/33/33, and D
        // takes the remainder of 1 even though it started at 0. A total of zero or less is left
        // untouched.
        var total = GroupAPercentage + GroupBPercentage + GroupCPercentage + GroupDPercentage;
        if (total == 100 || total <= 0) return;
        var scale = 100.0 / total;
        GroupAPercentage = (int)(GroupAPercentage * scale);
        GroupBPercentage = (int)(GroupBPercentage * scale);
        GroupCPercentage = (int)(GroupCPercentage * scale);
        GroupDPercentage = Math.Max(0, 100 - GroupAPercentage - GroupBPercentage - GroupCPercentage);
    }
}
