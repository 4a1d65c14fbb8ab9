namespace PelvaLia.Core.ViewModels.Overlays;

using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

/// <summary>What the overlay editor's Delete button shows the operator. The
/// PelvaLia default <see cref="OverlayType.AutoSwitcher"/> can't be deleted,
/// so its prompt says so; any other AutoSwitcher warns that AutoScene needs at
/// least one; a normal overlay gets the plain confirmation.</summary>
public enum OverlayDeleteKind { Standard, AutoSwitcher, Protected }

/// <summary>The confirmation copy for deleting an overlay. A pure data carrier:
/// the shell renders Title/Message/labels as a dialog, and the delete happens
/// only on confirm (and never for a protected overlay — its CanDelete is false).</summary>
public sealed record OverlayDeletePrompt(
    OverlayDeleteKind Kind, string Title, string Message, string ConfirmLabel, string CancelLabel)
{
    /// <summary>False for the protected overlay — the dialog shows only an OK
    /// button, because there's nothing to confirm.</summary>
    public bool CanDelete => Kind != OverlayDeleteKind.Protected;
}

/// <summary>Pure logic for deleting an overlay. The protection check comes first
/// (an undeletable safety net), then the AutoSwitcher warning, then the plain
/// confirmation.</summary>
public static class OverlayDeletePolicy
{
    /// <summary>The confirmation prompt for deleting <paramref name="o"/>.</summary>
    public static OverlayDeletePrompt Evaluate(Overlay o) => o.IsDefaultAutoSwitcher
        ? new(OverlayDeleteKind.Protected, L10n.Get("Cannot Delete"), L10n.Get("The default AutoSwitcher for AutoScene cannot be deleted."), L10n.Get("OK"), null)
        : o.Type == OverlayType.AutoSwitcher
            ? new(OverlayDeleteKind.AutoSwitcher, L10n.Get("Delete the AutoSwitcher?"),
                L10n.Get("AutoScene and the AutoSwitcher are the foundation of a smooth PelvaLia broadcast. Deleting %@ removes its automatic camera switching from every scene. This action cannot be undone.", o.Name),
                L10n.Get("Delete Anyway"), L10n.Get("Cancel"))
            : new(OverlayDeleteKind.Standard, L10n.Get("Delete Overlay?"), L10n.Get("This action cannot be undone."),
                L10n.Get("Delete"), L10n.Get("Cancel"));

    /// <summary>Commit the delete on the <em>confirmed</em> path and save.
    /// Returns false if the overlay was (somehow) already gone.</summary>
    public static bool Delete(Studio studio, Overlay o)
    {
        // This method does not check IsDefaultAutoSwitcher itself. The protection depends on the
        // caller acting only when the prompt's CanDelete is true. When RemoveOverlay reports
        // nothing was removed, we return before saving, so the profile is not written.
        if (!studio.RemoveOverlay(o.Id)) return false;
        // The save runs only after a successful removal, so the saved profile reflects the
        // deletion.
        studio.SaveProfile();
        // True means the overlay was removed and the profile was saved.
        return true;
    }
}
