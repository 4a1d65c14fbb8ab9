using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.ViewModels.Cinematic;

/// <summary>Dotted-path get/set on a stored settings blob.</summary>
public static class JsonSettingPath
{
    /// <summary>
    /// Empty segments are dropped, so "a..b" equals "a.b" and "" has no parts.
    /// </summary>
    private static string[] Parts(string path) => path.Split('.', StringSplitOptions.RemoveEmptyEntries);

    public static JsonElement? Get(JsonElement? root, string path)
    {
        JsonElement? node = root;
        foreach (var key in Parts(path))
        {
            // Any non-object step or missing key yields null rather than throwing.
            if (node is { ValueKind: JsonValueKind.Object } n && n.TryGetProperty(key, out var child))
                node = child;
            else return null;
        }
        // An empty path returns the root itself.
        return node;
    }

    public static double Number(JsonElement? root, string path, double fallback)
        => Get(root, path) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : fallback;

    public static bool Bool(JsonElement? root, string path, bool fallback)
        => Get(root, path) is { ValueKind: JsonValueKind.True or JsonValueKind.False } b ? b.GetBoolean() : fallback;

    public static string? String(JsonElement? root, string path, string? fallback = null)
        => Get(root, path) is { ValueKind: JsonValueKind.String } s ? s.GetString() : fallback;

    /// <summary>
    /// Copy the tree down to <paramref name="path"/> and change only that leaf.
    /// Null removes it. Other branches, settings a build has not learned yet,
    /// and the rest of its own branch all survive.
    /// </summary>
    public static JsonElement Set(JsonElement? root, string path, JsonNode? value)
    {
        // The tree is a copy made from the raw text, so the caller's element is unchanged. A
        // non-object root is replaced by an empty object.
        JsonObject tree = root is { ValueKind: JsonValueKind.Object } r
            ? JsonNode.Parse(r.GetRawText())!.AsObject()
            : new JsonObject();
        var parts = Parts(path);
        JsonObject node = tree;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // A non-object value in the way is overwritten with an empty object.
            if (node[parts[i]] is not JsonObject child) node[parts[i]] = child = new JsonObject();
            node = child;
        }
        // Removing a key that is absent does nothing, and emptied parent objects are kept.
        if (value == null) node.Remove(parts[^1]);
        else node[parts[^1]] = value;
        return JsonSerializer.SerializeToElement(tree);
    }
}
