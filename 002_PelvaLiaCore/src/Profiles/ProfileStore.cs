using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using System.Text.Json;
namespace PelvaLia.Core.Profiles {
    /// <summary>
    /// Owns every saved profile in memory and on disk, the current selection, and
    /// debounced autosave. Building fresh profiles goes through `ProfileLoader`.
    /// </summary>
    public sealed class ProfileStore : IDisposable {
        /// <summary>
        /// Import always uses this name. Loading renames the newest "Imported" or imported profile
        /// to it.
        /// </summary>
        public const string ImportedConfigurationName = "Latest Imported Configuration";
        /// <summary>
        /// Both suffixes count as already modified, but new forks only ever get this one.
        /// </summary>
        public const string ModifiedSuffix = " - Modified";
        public const string LegacyModifiedSuffix = ": Modified";
        /// <summary>
        /// The stored value is an uppercase "D"-format GUID, the same form as the profile file
        /// names.
        /// </summary>
        public const string LastProfileIdKey = "lastProfileId";
        const string Category = "Profiles";

        readonly IAppPaths _paths;
        readonly IPreferences _prefs;
        readonly ILog _log;
        readonly IAppTimer _autosave;
        readonly Func<double> _autosaveDelaySeconds;
        readonly object _gate = new();
        Guid? _currentProfileId;

        /// <summary>Profiles, newest-modified first.</summary>
        public List<Profile> Profiles { get; } = [];
        public ProfileStore(IAppPaths paths, IPreferences prefs, ILog? log = null,
                            ITimerFactory? timers = null, Func<double>? autosaveDelaySeconds = null) {
            _paths = paths;
            _prefs = prefs;
            _log = log ?? NullLog.Instance;
            _autosave = (timers ?? SystemTimerFactory.Instance).Create(OnAutosave);
            // The default reads a fresh AppSettings, not the live settings.
            _autosaveDelaySeconds = autosaveDelaySeconds ?? (() => new AppSettings().ProfileAutosaveDelaySeconds);
        }

        public string ProfilesDirectory => _paths.ProfilesDirectory;

        public Guid? CurrentProfileId {
            get => _currentProfileId;
            set {
                // An unchanged id skips the preferences write. Null clears the selection but
                // leaves the stored id in place.
                if (_currentProfileId == value) return;
                _currentProfileId = value;
                if (value is { } id) _prefs.SetString(LastProfileIdKey, id.ToString("D").ToUpperInvariant());
            }
        }

        /// <summary>Which profile is currently loaded — may differ from
        /// <see cref="CurrentProfileId"/> once a save has forked a modified copy.</summary>
        public Guid? LoadedProfileId { get; private set; }
        public Profile? CurrentProfile =>
            Profiles.FirstOrDefault(p => p.Id == CurrentProfileId);

        /// <summary>Gathers the live app state for an autosave; set by whoever owns
        /// the live objects.</summary>
        public Func<ProfileCapture?>? CaptureSource { get; set; }

        public event Action? ProfilesChanged;

        /// <summary>Reads the directory, dropping profiles that fail to decode
        /// (with a log line, never silently). Consolidates every "Imported" /
        /// "Latest Imported Configuration" profile into one (newest payload wins). No
        /// directory yet → empty list; no error.</summary>
        public void LoadProfiles() {
            // A load exception outside the three caught types escapes here, leaving the list only
            // partly filled.
            Profiles.Clear();
            if (Directory.Exists(ProfilesDirectory)) {
                foreach (var file in Directory.EnumerateFiles(ProfilesDirectory, "*.json")) {
                    try {
                        Profiles.Add(Profile.Decode(File.ReadAllBytes(file),
                            w => _log.Warn(Category, Path.GetFileName(file) + ": " + w)));
                    } catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) {
                        _log.Warn(Category, "Skipped unreadable profile " + Path.GetFileName(file) + ".", ex);
                    }
                }
            }
            SortProfiles();
            if (Guid.TryParse(_prefs.GetString(LastProfileIdKey), out var last)
                && Profiles.Any(p => p.Id == last))
                _currentProfileId = last;
            // This must run after the selection is restored, so a selected import that gets merged
            // passes its selection to the survivor.
            ConsolidateImportedConfigurations();
            ProfilesChanged?.Invoke();
        }

        /// <summary>
        /// Sorts newest first. List.Sort is unstable, so profiles with equal ModifiedAt may swap
        /// places.
        /// </summary>
        void SortProfiles() => Profiles.Sort((a, b) => b.ModifiedAt.CompareTo(a.ModifiedAt));

        /// <summary>
        /// This falls back to the current profile, then the newest one, then a new empty profile
        /// that is written and selected.
        /// </summary>
        public Profile ResolveInitialProfile() =>
            CurrentProfile ?? Profiles.FirstOrDefault() ?? CreateEmptyProfile("Untitled Profile");

        /// <summary>Records that this profile has been loaded and selects it.</summary>
        public void MarkLoaded(Profile profile) {
            CurrentProfileId = profile.Id;
            LoadedProfileId = profile.Id;
            // The preference is written even when the setter skipped because the id was unchanged.
            _prefs.SetString(LastProfileIdKey, profile.Id.ToString("D").ToUpperInvariant());
        }

        /// <summary>New empty profile built by <see cref="ProfileLoader"/>, stored and
        /// selected.</summary>
        public Profile CreateEmptyProfile(string name) {
            var profile = ProfileLoader.CreateEmptyProfile(name);
            Add(profile);
            CurrentProfileId = profile.Id;
            return profile;
        }

        /// <summary>Snapshot creation ("save profile as…"): a profile named
        /// <paramref name="name"/> holding the live state; the live profile stays selected.</summary>
        public Profile CreateProfile(string name, ProfileCapture live) {
            // Selection is not changed here; SaveCurrentAs selects the result.
            var profile = new Profile { Name = name };
            Capture(profile, live);
            Add(profile);
            return profile;
        }

        public Profile Duplicate(Profile profile, string? newName = null) {
            var copy = profile.Duplicate(newName ?? profile.Name + " Copy");
            Add(copy);
            return copy;
        }

        public void Delete(Profile profile) {
            Profiles.Remove(profile);
            RemoveFile(profile.Id);
            if (CurrentProfileId == profile.Id)
                CurrentProfileId = Profiles.FirstOrDefault()?.Id;
            ProfilesChanged?.Invoke();
        }

        public void Rename(Profile profile, string newName) =>
            Update(profile.Id, markModified: true, p => p.Name = newName);

        /// <summary>Persists the runtime schedule queue into the current profile
        /// (does NOT set the Modified flag).</summary>
        public void StoreActionSchedule(IEnumerable<JsonElement> items) {
            // Without a selection the schedule is dropped.
            if (CurrentProfileId is not { } id) return;
            Update(id, markModified: false, p => p.ActionSchedule = items.ToList());
        }

        /// <summary>Writes re-linked payloads back onto the profile without marking
        /// it modified.</summary>
        public void StoreRelinked(Guid id, List<Overlay> overlays, ProfileSettings settings) =>
            Update(id, markModified: false, p => { p.Overlays = overlays; p.Settings = settings; });

        // ---- capture / save ---------------------------------------------------

        /// <summary>Live state → profile, enforcing the Auto-scene invariant.</summary>
        public static void Capture(Profile profile, ProfileCapture live) {
            // Every profile carries an Auto scene; one is synthesized when the
            // captured scenes have none.
            var scenes = live.Scenes.ToList();
            if (!scenes.Any(s => s.IsAutoScene))
                scenes.Insert(0, ProfileLoader.NewAutoScene(false, out _, null));
            profile.Scenes = scenes;
            profile.Overlays = live.Overlays.ToList();
            profile.Settings = ProfileSettings.From(live.Settings);
            // This is set after From so that the captured script replaces whatever From produced.
            profile.Settings.TeleprompterScript = live.TeleprompterScript;
            profile.AutoLevels = live.AutoLevels;
            profile.PtzConfigs = new Dictionary<string, JsonElement>(live.PtzConfigs);
            profile.ActionSchedule = live.ActionSchedule;
        }

        /// <summary>Saves the current profile: the loaded profile, unless already a
        /// modified copy, saves into its "… - Modified" fork (reusing an existing one),
        /// which becomes selected; any other profile is updated in place. Returns the
        /// profile to select afterward.</summary>
        public Profile? SaveCurrent(ProfileCapture live) {
            // SaveCurrent calls, including those from autosave, run one at a time.
            lock (_gate) {
                var current = CurrentProfile;
                if (current is null) return null;
                bool alreadyModified = current.Name.EndsWith(ModifiedSuffix, StringComparison.Ordinal)
                                       || current.Name.EndsWith(LegacyModifiedSuffix, StringComparison.Ordinal);
                // A fork happens only when saving the loaded profile itself and its name does not
                // already mark it as modified. Example: loaded "Show" saves to "Show - Modified",
                // while a loaded "Show: Modified" saves in place.
                if (current.Id == LoadedProfileId && !alreadyModified) {
                    string forkName = StripModifiedSuffix(current.Name) + ModifiedSuffix;
                    var existingFork = Profiles.FirstOrDefault(p =>
                        p.Name == forkName && p.Id != LoadedProfileId);
                    var target = existingFork is not null
                        ? Update(existingFork.Id, markModified: true, p => Capture(p, live)) ?? existingFork
                        : CreateProfile(forkName, live);
                    // LoadedProfileId is kept, so later saves of the selected fork take the
                    // in-place path below.
                    CurrentProfileId = target.Id;
                    return target;
                }
                Update(current.Id, markModified: true, p => Capture(p, live));
                return current;
            }
        }

        /// <summary>
        /// Example: "Show - Modified" becomes "Show", and "Show: Modified" becomes "Show".
        /// </summary>
        static string StripModifiedSuffix(string name) {
            if (name.EndsWith(ModifiedSuffix, StringComparison.Ordinal))
                return name[..^ModifiedSuffix.Length];
            if (name.EndsWith(LegacyModifiedSuffix, StringComparison.Ordinal))
                return name[..^LegacyModifiedSuffix.Length];
            return name;
        }

        /// <summary>"Save profile as…": a new profile named <paramref name="name"/>,
        /// selected afterward.</summary>
        public Profile SaveCurrentAs(string name, ProfileCapture live) {
            var profile = CreateProfile(name, live);
            CurrentProfileId = profile.Id;
            return profile;
        }
        /// <summary>Debounce the autosave: calls within the delay window collapse into one,
        /// and that one uses the newest (latest-call) data, then persists.</summary>
        public void TriggerAutosave() {
            // Negative delays clamp to zero. The delay is read on every call, so a changed setting
            // applies to the next trigger.
            double seconds = Math.Max(0, _autosaveDelaySeconds());
            _autosave.Start(TimeSpan.FromSeconds(seconds));
        }

        public bool AutosavePending => _autosave.IsRunning;
        void OnAutosave() {
            // Capture happens when the timer fires, so the state saved is the newest. No source or
            // a null capture skips the save.
            if (CaptureSource?.Invoke() is { } live)
                SaveCurrent(live);
        }

        // ---- export / import --------------------------------------------------

        public void Export(Profile profile, string path) {
            // GetFullPath gives a bare file name a real directory. Without it GetDirectoryName
            // returns empty and CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Unlike internal saves, this write is direct and its errors reach the caller.
            File.WriteAllBytes(path, profile.Encode(prettyPrinted: true));
        }

        /// <summary>Imports a profile envelope. Imported content replaces only one saved
        /// profile, named "Latest Imported Configuration".</summary>
        public Profile Import(string path) {
            // Decode errors reach the caller, and nothing is changed.
            var source = Profile.Decode(File.ReadAllBytes(path), w => _log.Warn(Category, "Import: " + w));
            // The source name and its ActionSchedule are not carried over.
            var imported = new Profile {
                Name = ImportedConfigurationName,
                Scenes = source.Scenes, Overlays = source.Overlays, Settings = source.Settings,
                AutoLevels = source.AutoLevels,
                PtzConfigs = source.PtzConfigs
            };
            ReplaceImportedConfiguration(imported);
            return imported;
        }

        static bool IsImportedConfiguration(Profile p) =>
            p.Name is "Imported" or ImportedConfigurationName;

        void ReplaceImportedConfiguration(Profile profile) {
            var importedProfiles = Profiles.Where(IsImportedConfiguration).ToList();
            var ids = importedProfiles.Select(p => p.Id).ToHashSet();
            // This is checked before removal, because afterwards the ids are gone from the list.
            bool wasSelected = CurrentProfileId is { } id && ids.Contains(id);
            Profiles.RemoveAll(p => ids.Contains(p.Id));
            // Every earlier import is deleted from memory and disk, so at most one survives.
            foreach (var old in importedProfiles) RemoveFile(old.Id);
            Profiles.Add(profile);
            SortProfiles();
            WriteProfile(profile);
            if (wasSelected) CurrentProfileId = profile.Id;
            ProfilesChanged?.Invoke();
        }

        /// <summary>
        /// This runs only from LoadProfiles, which raises ProfilesChanged itself afterwards.
        /// </summary>
        void ConsolidateImportedConfigurations() {
            var imported = Profiles.Where(IsImportedConfiguration).ToList();
            if (imported.Count == 0) return;
            var latest = imported.MaxBy(p => p.ModifiedAt)!;
            // When tied on ModifiedAt, the first one found wins. The rename is persisted by
            // WriteProfile below, even when only one import exists.
            latest.Name = ImportedConfigurationName;

            var ids = imported.Select(p => p.Id).ToHashSet();
            bool wasSelected = CurrentProfileId is { } id && ids.Contains(id);
            Profiles.RemoveAll(p => ids.Contains(p.Id));
            Profiles.Add(latest);
            SortProfiles();
            foreach (var old in imported.Where(p => p.Id != latest.Id)) RemoveFile(old.Id);
            WriteProfile(latest);
            if (wasSelected) CurrentProfileId = latest.Id;
        }

        // ---- persistence ------------------------------------------------------

        void Add(Profile profile) {
            Profiles.Add(profile);
            WriteProfile(profile);
            ProfilesChanged?.Invoke();
        }

        /// <summary>
        /// Returns null, writing nothing and raising nothing, when the id is not in the list.
        /// </summary>
        Profile? Update(Guid id, bool markModified, Action<Profile> change) {
            var profile = Profiles.FirstOrDefault(p => p.Id == id);
            if (profile is null) return null;
            change(profile);
            if (markModified) profile.MarkModified();
            WriteProfile(profile);
            ProfilesChanged?.Invoke();
            return profile;
        }

        string FileFor(Guid id) =>
            Path.Combine(ProfilesDirectory, id.ToString("D").ToUpperInvariant() + ".json");

        void RemoveFile(Guid id) {
            // File.Delete does not throw when the file is already gone.
            try { File.Delete(FileFor(id)); }
            catch (IOException e) { _log.Warn(Category, "Could not delete a profile file.", e); }
        }

        void WriteProfile(Profile profile) {
            try {
                Directory.CreateDirectory(ProfilesDirectory);
                string target = FileFor(profile.Id);
                // Temp + atomic replace: a crash mid-write can never truncate the
                // live profile file.
                string temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
                try {
                    // Disk copies are compact, while Export writes pretty-printed JSON.
                    File.WriteAllBytes(temp, profile.Encode(prettyPrinted: false));
                    File.Move(temp, target, overwrite: true);
                } finally {
                    // The temp file is left only after a failed write or move, and is deleted
                    // then.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                // Failures are logged, not thrown, and the in-memory profile keeps its changes.
                _log.Error(Category, "Saving profile '" + profile.Name + "' failed.", e);
            }
        }
        public void Dispose() => _autosave.Dispose();
    }
}
