using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Services;
using PelvaLia.Core.Plugins;
using PelvaLia.Core.Util;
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
