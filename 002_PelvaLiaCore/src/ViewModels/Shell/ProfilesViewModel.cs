using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Profiles;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Shell;

/// One row of the Profiles manager.
public sealed record ProfileRow(Guid Id, string Name, string Detail, bool IsActive);

/// <summary>
/// Shared profile-management logic for the "Manage Profiles" dialog: Load, Save As,
/// Create From Current, Duplicate/Rename/Delete, and Export/Import .snapprofile files.
/// </summary>
public sealed class ProfilesViewModel
{
    public const string FileExtension = ".snapprofile";
    /// The number of profiles shown as accelerator buttons at the top of the dialog.
    public const int RecentCount = 8;

    private readonly Studio _studio;

    public ProfilesViewModel(Studio studio) => _studio = studio;

    public Guid? ActiveId => _studio.Profiles.CurrentProfileId;
    public string? ActiveName => _studio.Profiles.CurrentProfile?.Name;
    /// <summary>
    /// Rebuilt from the store on every read, so each access returns a new list that reflects the
    /// current state.
    /// </summary>
    public IReadOnlyList<ProfileRow> Rows => _studio.Profiles.Profiles.Select(Row).ToList();
    /// <summary>
    /// The first RecentCount rows in the store's own order, or fewer when the store holds fewer.
    /// </summary>
    public IReadOnlyList<ProfileRow> Recent => Rows.Take(RecentCount).ToList();

    private ProfileRow Row(Profile p)
    {
        // A count of exactly one uses its own singular key, and zero and every other count use the
        // plural format.
        string count = p.Scenes.Count == 1
            ? L10n.Get("1 scene")
            : L10n.Get("%lld scenes", p.Scenes.Count);
        // Local time in the current culture's short date and time pattern.
        string relative = p.ModifiedAt.ToLocalTime().ToString("g");
        return new ProfileRow(p.Id, p.Name, $"{count} · {relative}", p.Id == ActiveId);
    }

    private Profile? Find(Guid id) => _studio.Profiles.Profiles.FirstOrDefault(p => p.Id == id);

    // ---- apply & save -------------------------------------------------------

    /// Make `id` the active profile.
    public bool Load(Guid id) => _studio.SwitchToProfile(id);

    /// Save the live state into `id`. Null when that profile is gone.
    public string? SaveTo(Guid id) => _studio.SaveToProfile(id) is { } p ? Saved(p.Name) : null;

    /// Save the current profile in place. Null with no current profile.
    public string? SaveCurrent() => _studio.SaveProfile() is { } p ? Saved(p.Name) : null;

    /// Save the live state as a brand-new profile (Save As).
    public string? SaveAs(string name)
    {
        // Whitespace-only names are rejected with null before anything is saved.
        name = name.Trim();
        return name.Length == 0 ? null : Saved(_studio.SaveProfileAs(name).Name);
    }

    // ---- create / duplicate / rename / delete -------------------------------

    /// Create a profile from the live state (Create From Current — it captures it).
    public Guid? CreateFromCurrent(string name)
    {
        name = name.Trim();
        return name.Length == 0 ? null : _studio.Profiles.CreateProfile(name, _studio.Capture()).Id;
    }

    /// Create a fresh, untitled profile.
    public Guid CreateBlank() => _studio.CreateBlankProfile("Untitled Profile").Id;

    /// <summary>
    /// Unknown ids return null; otherwise the copy is named after its source, e.g. "Intro" becomes
    /// "Intro Copy".
    /// </summary>
    public Guid? Duplicate(Guid id) =>
        Find(id) is { } p ? _studio.Profiles.Duplicate(p, p.Name + " Copy").Id : null;

    public void Rename(Guid id, string name)
    {
        name = name.Trim();
        if (name.Length == 0) return;
        if (Find(id) is not { } p) return;
        _studio.Profiles.Rename(p, name);
    }

    /// Can be deleted iff more than one profile exists.
    public bool CanDelete(Guid id) => _studio.Profiles.Profiles.Count > 1 && Find(id) != null;

    /// Delete `id`; deleting the active profile loads the store's new current profile.
    public bool Delete(Guid id)
    {
        if (!CanDelete(id) || Find(id) is not { } p) return false;
        // Read before Delete, because Delete can change the store's current profile.
        bool wasActive = p.Id == ActiveId;
        _studio.Profiles.Delete(p);
        // The replacement is loaded only when the store has picked a new current profile.
        if (wasActive && _studio.Profiles.CurrentProfile is { } next)
            _studio.LoadProfile(next);
        return true;
    }

    // ---- interchange (.snapprofile) -----------------------------------------

    public string SuggestedExportName(Guid id) =>
        (Find(id)?.Name ?? "Profile") + FileExtension;

    public void Export(Guid id, string path)
    {
        if (Find(id) is { } p) _studio.Profiles.Export(p, path);
    }

    public Guid Import(string path) => _studio.Profiles.Import(path).Id;

    /// The File ▸ Open Profile… route: opens a .snapprofile file and returns the opened
    /// profile's name.
    public string Open(string path) => _studio.OpenProfileFile(path).Name;

    /// <summary>
    /// One past the profile count, e.g. three profiles suggest "New Profile 4".
    /// </summary>
    public string DefaultNewName => L10n.Get("New Profile %lld", _studio.Profiles.Profiles.Count + 1);

    private static string Saved(string name) => L10n.Get("Saved profile “%@”", name);
}
