namespace PelvaLia.Core.ViewModels.Overlays;

using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;

/// <summary>Edits one settings record in place and autosaves after every change (spec
/// §7.3) — no OK/Cancel; the stage feels live.</summary>
public abstract class SettingsEditor<T> : ObservableObject where T : class
{
    protected SettingsEditor(Studio studio, T settings)
    {
        Studio = studio;
        this.Settings = settings;
    }

    /// Fires after every change made through Write(…).
    public event Action? Changed;

    protected Studio Studio { get; }

    public T Settings { get; }

    /// Applies a mutation to the shared settings record, raises PropertyChanged for the
    /// calling property, autosaves, then fires Changed.
    protected void Write(Action<T> change, [CallerMemberName] string? property = null)
    {
        // The order is mutate, notify, autosave, then Changed, so listeners run after the save has
        // been triggered.
        change(this.Settings);
        // The name comes from CallerMemberName, so Write must be called from the property being
        // changed.
        this.OnPropertyChanged(property);
        this.Studio.TriggerAutosave();
        this.Changed?.Invoke();
    }
}
