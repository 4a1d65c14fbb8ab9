/*
 * Keeps Scripture recents and prepared passages as camel-cased JSON arrays in preferences, along
 * with the quick version and display scene settings. There is no in-memory cache: every list
 * access rereads and deserializes the stored string, and every change serializes the whole list
 * back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Scripture;

namespace PelvaLia.Core.ViewModels.Scripture;

/// <summary>
/// Recents, Prepared, and the Quick Scripture defaults, kept in preferences.
/// </summary>
public sealed class ScriptureStore
{
    public const string RecentKey = "recentScriptureReferences";
    public const string PreparedKey = "preparedScriptures";
    public const string VersionKey = "quickScriptureVersion";
    public const string SceneKey = "scriptureDisplaySceneId";
    public const int MaxRecents = 10;

    private readonly IPreferences _prefs;
    public ScriptureStore(IPreferences prefs) => _prefs = prefs;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private List<ScriptureReference> Read(string key)
    {
        var json = _prefs.GetString(key);
        if (string.IsNullOrEmpty(json)) return [];
        // Missing, malformed or null JSON reads as an empty list, so the next write replaces it.
        try { return JsonSerializer.Deserialize<List<ScriptureReference>>(json, Options) ?? []; }
        catch (JsonException) { return []; }
    }

    private void Write(string key, List<ScriptureReference> list)
        => _prefs.SetString(key, JsonSerializer.Serialize(list, Options));

    /// <summary>
    /// Each access returns a fresh copy, so editing it changes nothing stored.
    /// </summary>
    public IReadOnlyList<ScriptureReference> Recents => Read(RecentKey);
    public IReadOnlyList<ScriptureReference> Prepared => Read(PreparedKey);

    /// <summary>Newest-first, de-duplicated, capped.</summary>
    public void AddRecent(ScriptureReference r)
    {
        var list = Read(RecentKey);
        // Removing the matching Id first moves a repeated reference to the front instead of
        // duplicating it; with ten stored and a new one added, eleven becomes ten by dropping the
        // oldest.
        list.RemoveAll(x => x.Id == r.Id);
        list.Insert(0, r);
        if (list.Count > MaxRecents) list.RemoveRange(MaxRecents, list.Count - MaxRecents);
        Write(RecentKey, list);
    }

    public void ClearRecents() => _prefs.SetString(RecentKey, null);

    public bool AddPrepared(ScriptureReference r)
    {
        var list = Read(PreparedKey);
        // A duplicate Id returns false and leaves storage untouched.
        if (list.Any(x => x.Id == r.Id)) return false;
        list.Add(r);
        Write(PreparedKey, list);
        return true;
    }

    public void RemovePrepared(string id)
    {
        var list = Read(PreparedKey);
        // Storage is rewritten only when something was actually removed.
        if (list.RemoveAll(x => x.Id == id) > 0) Write(PreparedKey, list);
    }

    public string QuickVersion
    {
        // An unset or empty value falls back to "KJV".
        get { var v = _prefs.GetString(VersionKey); return string.IsNullOrEmpty(v) ? "KJV" : v; }
        set => _prefs.SetString(VersionKey, value);
    }

    /// <summary>Off when unset; an empty string reads back as &quot;off&quot; too.</summary>
    public Guid? DisplaySceneId
    {
        get => Guid.TryParse(_prefs.GetString(SceneKey), out var id) ? id : null;
        // Clearing stores an empty string, which fails to parse and reads back as null.
        set => _prefs.SetString(SceneKey, value?.ToString() ?? "");
    }
}
