using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Cameras;

/// <summary>
/// The camera widget's render surface: rebuilds the row views on a Rows-collection change
/// and passes the window's command-key state on to the strip's view model.
/// </summary>
public sealed partial class CameraStripPanel : UserControl
{
    private readonly CameraStripViewModel _vm;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Kept in the same order as _vm.Rows, because BuildRows compares the two pairwise.
    /// </summary>
    private readonly List<CameraRowView> _views = [];

    public CameraStripPanel(CameraStripViewModel vm, ShellViewModel shell)
    {
        _vm = vm;
        _shell = shell;
        InitializeComponent();
        _vm.PropertyChanged += OnVmChanged;
        _shell.PropertyChanged += OnShellChanged;
        // Every row re-measures against the panel's new width.
        SizeChanged += (_, args) =>
        {
            // Minus 8 for RowsHost's left padding.
            foreach (var view in _views)
                view.SetAvailableWidth(args.NewSize.Width - 8);
        };
        Unloaded += (_, _) =>
        {
            // Keeps the view models from calling into a panel that is no longer shown.
            _vm.PropertyChanged -= OnVmChanged;
            _shell.PropertyChanged -= OnShellChanged;
        };
        // Built once here so rows show before any Rows change arrives.
        BuildRows();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other view-model property changes leave the rows alone.
        if (e.PropertyName == nameof(CameraStripViewModel.Rows))
            BuildRows();
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the command key matters here.
        if (e.PropertyName == nameof(ShellViewModel.IsCommandKeyHeld))
            _vm.CommandHeld = _shell.IsCommandKeyHeld;
    }

    private void BuildRows()
    {
        var rows = _vm.Rows;
        // Same row sequence → reuse the existing views and relayout them.
        if (_views.Count == rows.Count && _views.Zip(rows).All(p => p.First.Row == p.Second))
        {
            foreach (var keep in _views) keep.Relayout();
            return;
        }
        // Release the old views' tiles before dropping them.
        foreach (var old in _views)
            old.ReleaseTiles();
        RowsHost.Children.Clear();
        _views.Clear();
        foreach (var row in rows)
        {
            var view = new CameraRowView(row, _vm, _shell);
            // ActualWidth is 0 before the first layout, so 600 is used until SizeChanged supplies
            // the real width.
            view.SetAvailableWidth(ActualWidth > 0 ? ActualWidth - 8 : 600);
            _views.Add(view);
            RowsHost.Children.Add(view);
        }
    }
}
