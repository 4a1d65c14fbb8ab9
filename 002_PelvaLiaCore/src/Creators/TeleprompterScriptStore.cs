/*
 * Keeps up to five recent teleprompter scripts in memory and mirrors them to a JSON array file.
 * Record, Remove and Clear change the in-memory list first, then touch the file only when
 * PersistenceEnabled is set. I/O and access errors are logged or ignored rather than thrown.
 */
using System.Text.Json;
using PelvaLia.Core.Json;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Creators;

public sealed class TeleprompterScriptStore
{
    public bool PersistenceEnabled { get; set; } = true;
    public IReadOnlyList<TeleprompterScript> Recents { get; private set; } = Array.Empty<TeleprompterScript>();

    private readonly string _path;
    private readonly ILog _log;

    /// <summary>
    /// Reading happens here, before a caller can switch persistence off, so only loadFromDisk can
    /// skip it.
    /// </summary>
    public TeleprompterScriptStore(string path, ILog? log = null, bool loadFromDisk = true)
    {
        _path = path;
        _log = log ?? NullLog.Instance;
        if (loadFromDisk) Recents = Load();
    }

    public void Record(TeleprompterScript script)
    {
        Recents = TeleprompterRecents.Adding(script, Recents, 5);
        Save();
    }

    public void Remove(Guid id)
    {
        Recents = Recents.Where(s => s.Id != id).ToList();
        Save();
    }

    /// <summary>The script in the library with this title (any case), or null.</summary>
    public TeleprompterScript? Script(string title) =>
        Recents.FirstOrDefault(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase));

    public void Clear()
    {
        Recents = Array.Empty<TeleprompterScript>();
        if (!PersistenceEnabled) return;
        // A failed delete is ignored, so the old file can survive a Clear.
        try { File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// If writing fails, the list stays changed in memory, so memory and disk can differ until the
    /// next successful save.
    /// </summary>
    private void Save()
    {
        if (!PersistenceEnabled) return;
        try
        {
            var json = JsonSerializer.Serialize(Recents.Select(s => s.ToJson()).ToList(), SwiftJson.ProfileOptions);
            Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
            AtomicFile.WriteAllText(_path, json);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("Teleprompter", $"Could not save teleprompter-scripts.json: {e.Message}");
        }
    }

    private List<TeleprompterScript> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new();
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new();
            var result = new List<TeleprompterScript>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // One bad entry discards the whole file, and the unreadable file remains until the
                // next save replaces it.
                var script = TeleprompterScript.FromJson(item) ?? throw new JsonException("script");
                result.Add(script);
            }
            return result.Take(5).ToList();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _log.Info("Teleprompter", $"TeleprompterScriptStore: recents file present but unreadable — starting empty.");
            return new();
        }
    }
}
