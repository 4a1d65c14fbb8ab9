using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Localization;
namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// One destination-rail slot.
/// </summary>
public sealed record DestinationNode(
    DestinationKind Kind,
    string Title,
    string Detail,
    RowFlowState State,
    bool Dimmed,
    bool Struck,
    string Tooltip);
