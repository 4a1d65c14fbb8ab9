using System.ComponentModel;
using PelvaLia.Core.ViewModels.GetReady;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.GetReady;

/// <summary>
/// The one Get Ready checklist of the running shell, shared by every pane that shows it so expanded rows and
/// manual skips survive a pane being rebuilt, and the change signal those panes refresh on.
/// </summary>
internal static class GetReadyHub
{
    private static ShellViewModel? _shell;
    private static GetReadyChecklistViewModel? _vm;

    /// <summary>Raised on the UI thread whenever the studio's state changes, so open checklists re-evaluate.</summary>
    public static event Action? Changed;

    public static GetReadyChecklistViewModel ViewModel(ShellViewModel shell)
    {
        if (_vm is not null && ReferenceEquals(_shell, shell)) return _vm;
        if (_shell is not null) _shell.Studio.PropertyChanged -= OnStudioChanged;
        _shell = shell;
        _vm = new GetReadyChecklistViewModel(shell.Studio, shell.ModuleUnlocked);
        shell.Studio.PropertyChanged += OnStudioChanged;
        return _vm;
    }

    private static void OnStudioChanged(object? sender, PropertyChangedEventArgs e)
        => _shell?.Studio.Dispatcher.Post(() => Changed?.Invoke());
}
