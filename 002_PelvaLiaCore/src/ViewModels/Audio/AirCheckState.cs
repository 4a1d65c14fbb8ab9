using PelvaLia.Core.Audio;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>What the output health indicator shows: its state, the title and detail lines,
/// the action that fixes it, and that action's label and tooltip. A record of plain values.</summary>
public sealed record AirCheckState(
    AudioOutputState State,
    string Title,
    string Detail,
    AirCheckAction Action,
    string ActionLabel,
    string ActionTooltip);
