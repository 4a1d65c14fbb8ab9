using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Platform;

/// <summary>Small per-user values (view state, panel choices) kept apart from the settings file.</summary>
public interface IPreferences
{
    string? GetString(string key);
    /// <summary>A null value removes the key.</summary>
    void SetString(string key, string? value);
    bool GetBool(string key, bool fallback = false);
    void SetBool(string key, bool value);
    double GetDouble(string key, double fallback = 0);
    void SetDouble(string key, double value);
}

/// <summary>
/// Preferences in one JSON object file. The file is read once, and rewritten whole on each change;
/// an unreadable file starts empty.
/// </summary>
public sealed class JsonFilePreferences : IPreferences
{
    private readonly string _path;
    private readonly object _gate = new();
    private JsonObject? _items;

    public JsonFilePreferences(string path) => _path = path;

    public string? GetString(string key)
    {
        lock (_gate)
            return Items().TryGetPropertyValue(key, out var node) && node is JsonValue v
                ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString())
                : null;
    }

    public void SetString(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null) Items().Remove(key);
            else Items()[key] = value;
            Save();
        }
    }

    public bool GetBool(string key, bool fallback = false)
    {
        lock (_gate)
        {
            if (!Items().TryGetPropertyValue(key, out var node) || node is not JsonValue v) return fallback;
            if (v.TryGetValue<bool>(out var b)) return b;
            return v.TryGetValue<string>(out var s) && bool.TryParse(s, out b) ? b : fallback;
        }
    }

    public void SetBool(string key, bool value)
    {
        lock (_gate) { Items()[key] = value; Save(); }
    }

    public double GetDouble(string key, double fallback = 0)
    {
        lock (_gate)
        {
            if (!Items().TryGetPropertyValue(key, out var node) || node is not JsonValue v) return fallback;
            if (v.TryGetValue<double>(out var d)) return d;
            return v.TryGetValue<string>(out var s)
                   && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)
                ? d : fallback;
        }
    }

    public void SetDouble(string key, double value)
    {
        lock (_gate)
        {
            // JSON has no NaN or infinity; such a value removes the key so the caller's fallback applies.
            if (double.IsFinite(value)) Items()[key] = value; else Items().Remove(key);
            Save();
        }
    }

    private JsonObject Items()
    {
        if (_items != null) return _items;
        try
        {
            _items = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _items = null;
        }
        return _items ??= new JsonObject();
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, _items!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A preference that cannot be written stays in memory for this run.
        }
    }
}
