using System.Globalization;
using System.Text.Json;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Loads, backs up and debounces <c>settings.json</c>. A corrupt file is quarantined and the
/// settings are restored from one of two rotating backups when possible.
/// </summary>
public sealed class SettingsStore : IDisposable
{
    private const string Category = "Settings";

    private readonly IAppPaths _paths;
    private readonly ILog _log;
    private readonly IAppTimer _debounce;
    private readonly object _gate = new object();
    private bool _disposed;

    /// <summary>
    /// While false, saves and save requests are ignored. Cleared when the settings file exists
    /// but cannot be read, so it is never written over.
    /// </summary>
    public bool PersistenceEnabled { get; set; } = true;

    public SettingsStore(IAppPaths paths, ILog? log = null, ITimerFactory? timers = null)
    {
        _paths = paths;
        _log = log ?? NullLog.Instance;
        _debounce = (timers ?? SystemTimerFactory.Instance).Create(OnDebounce);
        // Until Load runs, Current holds defaults, so a Save before Load writes those defaults
        // over settings.json.
        Current = new AppSettings();
    }

    /// <summary>The settings currently in use; replaced by <see cref="Load"/>.</summary>
    public AppSettings Current { get; private set; }

    public string SettingsPath => _paths.SettingsFile;

    /// <summary>Raised after a save has written the file.</summary>
    public event Action? Saved;

    private string Bak1 => SettingsPath + ".bak1"; // the previous settings.json
    private string Bak2 => SettingsPath + ".bak2"; // the one before that

    /// <summary>
    /// Load settings.json, falling back to backups or defaults when it is missing or corrupt.
    /// </summary>
    public AppSettings Load()
    {
        lock (_gate) return Current = LoadCore();
    }

    private AppSettings LoadCore()
    {
        var path = SettingsPath;
        // A missing file leaves persistence enabled, so the first save creates it.
        if (!File.Exists(path))
        {
            _log.Info(Category, $"No saved file at {path}; using defaults (first launch).");
            return new AppSettings();
        }

        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception io) when (io is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is the one case where it must NOT be rewritten over.
            _log.Error(Category, $"Cannot read {path}; using defaults and not saving over it.", io);
            // Stays off for this instance until the host sets it again; Save and RequestSave then
            // do nothing.
            PersistenceEnabled = false;
            return new AppSettings();
        }

        try
        {
            // Decode runs before rotation, so only bytes that decoded become a backup. Rotation
            // runs before Sanitize, so bak1 holds the file exactly as read, before any repair.
            var decoded = AppSettings.Decode(bytes, w => _log.Warn(Category, w));
            RotateBackups(bytes);
            Sanitize(decoded);
            return decoded;
        }
        catch (JsonException ex)
        {
            _log.Error(Category, "settings.json exists but is not valid JSON; quarantining and trying backups.", ex);
            // The corrupt file is moved aside first, so the restore write below lands on a free
            // path and the bad bytes are kept for inspection.
            Quarantine(path);
            // The newest backup is tried first; a decode or IO failure moves on to the older one.
            foreach (var candidate in new[] { Bak1, Bak2 })
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    var restored = AppSettings.Decode(File.ReadAllBytes(candidate), w => _log.Warn(Category, w));
                    _log.Info(Category, $"Restored settings from {Path.GetFileName(candidate)}.");
                    restored.SanitizeCameraMemory();
                    // Writes the restored settings straight to settings.json without rotating the
                    // backups. If this write fails, the next backup is tried.
                    WriteAtomic(restored.Encode());
                    return restored;
                }
                catch (Exception backupEx) when (backupEx is JsonException or IOException)
                {
                    _log.Warn(Category, $"Backup {Path.GetFileName(candidate)} is unusable.", backupEx);
                }
            }
            _log.Error(Category, "No decodable backup found; falling back to defaults.");
            return new AppSettings();
        }
    }

    /// <summary>
    /// Apply <see cref="AppSettings.SanitizeCameraMemory"/> and, when it changed anything,
    /// write the settings back immediately.
    /// </summary>
    private void Sanitize(AppSettings settings)
    {
        // The repair write happens at once and ignores both PersistenceEnabled and the debounce.
        if (settings.SanitizeCameraMemory() > 0)
        {
            _log.Info(Category, "Camera-memory repairs applied at load.");
            try { WriteAtomic(settings.Encode()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { _log.Warn(Category, "Could not write the repaired settings.", ex); }
        }
    }

    /// <summary>
    /// Keep the previous good file in bak1 and the one before that in bak2. Only a successfully
    /// decoded load reaches here, so a corrupt file is never promoted to "backup".
    /// </summary>
    private void RotateBackups(byte[] lastGood)
    {
        try
        {
            // Skipping when bak1 is identical keeps repeated launches with an unchanged file from
            // pushing the older, distinct copy out of bak2.
            if (File.Exists(Bak1) && File.ReadAllBytes(Bak1).AsSpan().SequenceEqual(lastGood))
                return; // this launch matches the backup already
            // File.Move without overwrite fails when the target exists, so bak2 is deleted first.
            if (File.Exists(Bak2))
                File.Delete(Bak2);
            if (File.Exists(Bak1))
                File.Move(Bak1, Bak2);
            WriteAtomic(lastGood, Bak1);
        }
        catch (IOException ex)
        {
            _log.Warn(Category, "Could not rotate settings backups.", ex);
        }
    }

    private void Quarantine(string path)
    {
        // Hyphens replace colons, which Windows file names reject. Two quarantines in the same
        // second share a name, and the later one overwrites the first.
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH-mm-ss'Z'", CultureInfo.InvariantCulture);
        var corrupt = path + ".corrupt-" + stamp;
        try
        {
            File.Move(path, corrupt, overwrite: true);
            _log.Error(Category, $"Corrupt settings quarantined to {Path.GetFileName(corrupt)}.");
        }
        catch (IOException ex)
        {
            _log.Error(Category, "Could not quarantine the corrupt settings file.", ex);
        }
    }

    private bool _pending; // guarded by _gate

    /// <summary>
    /// Write now, bypassing the debounce. Discards a pending debounced <see cref="RequestSave"/>.
    /// </summary>
    public void Save()
    {
        lock (_gate)
        {
            _debounce.Stop();
            // Cleared even when persistence is off or the store is disposed, so Flush does not
            // keep retrying.
            _pending = false;
            if (!PersistenceEnabled || _disposed) return;
            try
            {
                WriteAtomic(Current.Encode());
                Saved?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { _log.Error(Category, "Saving settings.json failed.", ex); }
        }
    }

    /// <summary>
    /// Request a write; coalesced by a quiet window of <see cref="AppSettings.SettingsSaveDebounceSeconds"/>.
    /// </summary>
    public void RequestSave()
    {
        lock (_gate)
        {
            if (!PersistenceEnabled || _disposed) return;
            _pending = true;
            // A negative debounce setting is floored at zero. The delay is read from Current at
            // each request.
            _debounce.Start(TimeSpan.FromSeconds(Math.Max(0, Current.SettingsSaveDebounceSeconds)));
        }
    }

    public bool HasPendingSave { get { lock (_gate) return _pending; } }

    /// <summary>Write a pending debounced save immediately.</summary>
    public void Flush()
    {
        bool wasPending;
        lock (_gate) wasPending = _pending;
        // Save runs outside this lock and takes it again. If another save cleared the flag in
        // between, this one simply writes once more.
        if (wasPending) Save();
    }

    private void OnDebounce() => Save();

    private void WriteAtomic(byte[] bytes, string? path = null)
    {
        // The temp sits in the destination's own folder (same volume, so a plain atomic Move).
        path ??= SettingsPath;
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // A unique temp name keeps concurrent writes to settings.json and bak1 from sharing a temp
        // file.
        var temp = Path.Combine(directory, Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp); // never strand a partial file beside the real one
        }
    }

    public void Dispose()
    {
        Flush(); // a pending debounced save is the live state — don't lose it at shutdown
        // Set after the flush so that save still runs; a debounce that fires later finds _disposed
        // and returns.
        lock (_gate) { _disposed = true; _debounce.Dispose(); }
    }
}
