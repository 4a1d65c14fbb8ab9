using System.Globalization;

namespace PelvaLia.Core.Suite;

// Receives what guest devices push: plain text, or a picture or short video sent in chunks.
// Text is handed on as a text item; media is written to the media directory and handed on
// as an image or video item.
//
// Two rules shape every message. One: CONTENT ARRIVES WHOLE OR NOT AT ALL - a truncated
// photo is worse than a missing one, so a transfer missing any of its chunks at the end
// simply never becomes an item. Two: A FORGED OR GARBLED MESSAGE CHANGES NOTHING - sizes
// are clamped before they can allocate, every number parses invariantly, and junk is
// dropped without a word.
public sealed class PushedContentReceiver : IPushedContentSink
{
    public const string DynamicMediaName = "PelvaLia Dynamic Media";
    public const string FlowBackgroundName = "SnapPresenter Background";

    private readonly SuiteOptions _options;
    private readonly string _mediaDirectory;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;
    private readonly object _gate = new();

    private readonly Dictionary<string, Assembly> _assemblies = new();

    // Recently seen pushIds, bounded by PushedSeenLimit; a repeated id is ignored.
    private readonly List<string> _seen = [];
    private readonly HashSet<string> _seenSet = [];

    public PushedContentReceiver(SuiteOptions options, string mediaDirectory,
        TimeProvider? time = null, Action<string>? log = null)
    {
        _options = options;
        _mediaDirectory = mediaDirectory;
        _time = time ?? TimeProvider.System;
        _log = log;
    }

    public event Action<PushedItem>? ItemReady;

    public int InFlight { get { lock (_gate) { return _assemblies.Count; } } }

    // An empty id always passes.
    private bool RememberPush(string id)
    {
        // Without an id there is nothing to match a repeat against, so such a push is never
        // deduplicated.
        if (id.Length == 0) return true;
        if (!_seenSet.Add(id)) return false;
        _seen.Add(id);
        // The seen list is FIFO: once it exceeds the limit the oldest id is forgotten, and a later
        // push reusing that id is accepted again.
        if (_seen.Count > _options.PushedSeenLimit)
        {
            _seenSet.Remove(_seen[0]);
            _seen.RemoveAt(0);
        }
        return true;
    }

    public void HandleText(IReadOnlyDictionary<string, string> payload)
    {
        var raw = payload.GetValueOrDefault("text") ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return;

        // Only the dedupe check is locked; ItemReady runs outside the lock so a slow handler
        // cannot block other pushes.
        lock (_gate)
        {
            if (!RememberPush(payload.GetValueOrDefault("pushId") ?? "")) return;
        }

        ItemReady?.Invoke(new PushedItem("text", raw, null, SceneName(payload, "Pushed Text")));
    }

    public void HandleMediaBegin(IReadOnlyDictionary<string, string> payload)
    {
        var id = payload.GetValueOrDefault("pushId");
        if (id is null || id.Length == 0) return;

        lock (_gate)
        {
            // The id is recorded before the chunk count is validated, so a begin rejected for its
            // count still uses up its id.
            if (!RememberPush(id)) return;
            DropStaleAssemblies();

            if (!int.TryParse(payload.GetValueOrDefault("chunkCount"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var count)
                || count <= 0 || count > _options.PushedMediaMaxChunks)
                return;                                  // zero or an absurd advertisement

            // At the limit the transfer with the earliest StartedAt is evicted to make room,
            // rather than the new one being refused.
            if (_assemblies.Count >= _options.PushedMediaMaxConcurrent)
            {
                var oldest = _assemblies.MinBy(a => a.Value.StartedAt).Key;
                _log?.Invoke("Dropped a stalled pushed-media transfer to stay within the concurrent limit");
                _assemblies.Remove(oldest);
            }

            _assemblies[id] = new Assembly(
                payload.GetValueOrDefault("mediaKind") ?? "image",
                payload.GetValueOrDefault("title") ?? "",
                payload.GetValueOrDefault("filename") ?? "pushed",
                Int(payload, "sequence", 1),
                Int(payload, "total", 1),
                count,
                _time.GetUtcNow());
        }
    }

    public void HandleMediaChunk(IReadOnlyDictionary<string, string> payload)
    {
        if (payload.GetValueOrDefault("pushId") is not { } id
            || !int.TryParse(payload.GetValueOrDefault("index"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var index)
            || payload.GetValueOrDefault("data") is not { } base64)
            return;

        byte[] data;
        // Decoding happens before taking the lock, keeping the locked section short.
        try { data = Convert.FromBase64String(base64); }
        catch (FormatException) { return; }              // garbled data is dropped

        lock (_gate)
        {
            if (!_assemblies.TryGetValue(id, out var assembly)) return;
            // The advertised count fixes the index range - a chunk beyond it is noise, not
            // evidence the transfer should grow.
            if (index < 0 || index >= assembly.ChunkCount) return;

            var received = assembly.ReceivedBytes + data.Length;
            // Exceeding the byte limit discards the whole transfer, not just this chunk; a later
            // end then finds nothing.
            if (received > _options.PushedMediaMaxBytes)
            {
                _log?.Invoke($"Pushed media {assembly.Filename} exceeded the size limit - dropped");
                _assemblies.Remove(id);
                return;
            }

            assembly.Chunks[index] = data;
            assembly.ReceivedBytes = received;
        }
    }

    public void HandleMediaEnd(IReadOnlyDictionary<string, string> payload)
    {
        Assembly assembly;
        lock (_gate)
        {
            // Removing under the lock makes this call the sole owner of the assembly, so a second
            // end or a late chunk finds nothing.
            if (payload.GetValueOrDefault("pushId") is not { } id
                || !_assemblies.Remove(id, out assembly!))
                return;
        }

        // A missing chunk: whole or not at all.
        if (assembly.Chunks.Count != assembly.ChunkCount)
        {
            _log?.Invoke($"Pushed media {assembly.Filename} incomplete - " +
                         $"{assembly.Chunks.Count} of {assembly.ChunkCount} chunks");
            return;
        }

        var data = new MemoryStream();
        for (var index = 0; index < assembly.ChunkCount; index++)
        {
            if (!assembly.Chunks.TryGetValue(index, out var bytes)) return;
            data.Write(bytes);
        }

        // Only the extension of the guest-supplied name is kept; the file itself gets a fresh
        // GUID, so the guest cannot choose the path. A filename with no extension yields a file
        // with none.
        var ext = Path.GetExtension(assembly.Filename);
        var path = Path.Combine(_mediaDirectory, Guid.NewGuid().ToString().ToUpperInvariant() + ext);
        try
        {
            Directory.CreateDirectory(_mediaDirectory);
            File.WriteAllBytes(path, data.ToArray());
        }
        catch (Exception error)
        {
            _log?.Invoke("Could not write pushed media: " + error.Message);
            return;
        }

        var title = DisplayTitle(assembly.Title.Length == 0 ? assembly.Filename : assembly.Title,
            assembly.Sequence, assembly.Total);
        // Any kind other than "video" is treated as an image.
        ItemReady?.Invoke(new PushedItem(assembly.MediaKind == "video" ? "video" : "image", "", path, title));
    }

    // An assembly whose `end` never lands - a killed guest connection - must not reserve its
    // share of the concurrency limit forever.
    private void DropStaleAssemblies()
    {
        var now = _time.GetUtcNow();
        // ToList snapshots the keys first, because removing from a dictionary while enumerating it
        // throws.
        foreach (var id in _assemblies
                     .Where(a => now - a.Value.StartedAt > _options.PushedAssemblyTimeout)
                     .Select(a => a.Key).ToList())
            _assemblies.Remove(id);
    }

    private static int Int(IReadOnlyDictionary<string, string> p, string key, int fallback) =>
        int.TryParse(p.GetValueOrDefault(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v : fallback;

    private static string SceneName(IReadOnlyDictionary<string, string> payload, string fallback)
    {
        var title = payload.GetValueOrDefault("title");
        return DisplayTitle(title is { Length: > 0 } ? title : fallback,
            Int(payload, "sequence", 1), Int(payload, "total", 1));
    }

    /// <summary>
    /// For example ("Choir", 2, 3) gives "Choir (2/3)", ("Choir", 1, 1) gives "Choir", and a blank
    /// title gives "Pushed".
    /// </summary>
    public static string DisplayTitle(string baseTitle, int sequence, int total)
    {
        var name = baseTitle.Trim() is { Length: > 0 } trimmed ? trimmed : "Pushed";
        return total > 1 ? $"{name} ({sequence}/{total})" : name;
    }

    private sealed class Assembly(string mediaKind, string title, string filename,
        int sequence, int total, int chunkCount, DateTimeOffset startedAt)
    {
        public string MediaKind { get; } = mediaKind;
        public string Title { get; } = title;
        public string Filename { get; } = filename;
        public int Sequence { get; } = sequence;
        public int Total { get; } = total;
        public int ChunkCount { get; } = chunkCount;
        public long ReceivedBytes { get; set; }
        public Dictionary<int, byte[]> Chunks { get; } = new();
        public DateTimeOffset StartedAt { get; } = startedAt;
    }
}
