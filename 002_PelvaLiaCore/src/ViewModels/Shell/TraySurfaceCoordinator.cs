using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Which surface the tray shows, and the way back. Presenting over an open surface remembers
/// it, so Back returns to it; a preempting present replaces what is shown without remembering it.
/// </summary>
public sealed partial class TraySurfaceCoordinator : ObservableObject
{
    private readonly List<TraySurface> _back = [];

    /// <summary>The surface on screen, or null while the tray is closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    [NotifyPropertyChangedFor(nameof(BackDestination))]
    private TraySurface? _current;

    public bool IsOpen => Current is not null;

    /// <summary>Where Back goes, or null when Back closes the tray.</summary>
    public TraySurface? BackDestination => _back.Count > 0 ? _back[^1] : null;

    /// <summary>Shows the surface. The one it covers becomes the back destination; presenting the
    /// surface already shown changes nothing.</summary>
    public void Present(TraySurface surface)
    {
        if (Current == surface) return;
        if (Current is { } covered)
        {
            // A surface already on the way back is moved to the top rather than listed twice.
            _back.Remove(covered);
            _back.Add(covered);
        }
        _back.Remove(surface);
        Current = surface;
    }

    /// <summary>Shows the surface in place of the current one, which is not kept for Back.</summary>
    public void PresentPreempting(TraySurface surface)
    {
        _back.Remove(surface);
        if (Current == surface) return;
        Current = surface;
    }

    /// <summary>Closes the tray and forgets the way back.</summary>
    public void Dismiss()
    {
        _back.Clear();
        Current = null;
    }

    /// <summary>Closes the surface when it is the one shown, else shows it.</summary>
    public void Toggle(TraySurface surface)
    {
        if (Current == surface) Dismiss();
        else Present(surface);
    }

    public void TogglePanel(PanelType panel) => Toggle(TraySurface.Panel(panel));

    /// <summary>Returns to the surface this one covered, or closes the tray when there is none.</summary>
    public void GoBack()
    {
        if (_back.Count == 0) { Dismiss(); return; }
        var previous = _back[^1];
        _back.RemoveAt(_back.Count - 1);
        Current = previous;
    }

    /// <summary>The scene editor asked to close: leave it for whatever it covered.</summary>
    public void SceneEditorClosed()
    {
        if (Current?.Kind == TraySurfaceKind.SceneEditor) GoBack();
    }
}
