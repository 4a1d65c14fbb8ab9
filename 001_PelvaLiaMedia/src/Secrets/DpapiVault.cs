using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Suite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelvaLia.Media.Secrets
{
    // One per-user credential store under %AppData%\PelvaLia\secrets.json,
    // holding named blobs each wrapped with CurrentUser scope. Keys are
    // namespaced by the caller.
    public sealed class DpapiVault
    {
        /// <summary>
        /// Entropy goes into every Protect and Unprotect. Changing it makes every stored blob read
        /// back as Unreadable.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("com.lumenaproductions.pelvalia.vault.v1");

        private readonly string _path;
        private readonly object _gate = new();
        private Dictionary<string, string>? _items;
        private bool _notJson;

        public DpapiVault(string? path = null)
        {
            _path = path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelvaLia", "secrets.json");
        }

        // The unit separator keeps service and account from colliding.
        public static string Name(string service, string account) => $"{service}\u001f{account}";

        public VaultLookup TryGet(string name, out byte[] value)
        {
            // On every result other than Found, value is an empty array.
            value = [];
            lock (_gate)
            {
                if (!Load(out var items)) return VaultLookup.Unreadable;
                if (!items.TryGetValue(name, out var blob)) return VaultLookup.Absent;
                try
                {
                    value = ProtectedData.Unprotect(
                        Convert.FromBase64String(blob), Entropy, DataProtectionScope.CurrentUser);
                    return VaultLookup.Found;
                }
                // A blob this user can't unwrap (different machine, transfer)
                // must read as unsaved, never as a crash on the caller's path.
                catch (Exception ex) when (ex is CryptographicException or FormatException)
                { return VaultLookup.Unreadable; }
            }
        }

        public bool Set(string name, byte[] value)
        {
            lock (_gate)
            {
                // When the file can't be read, nothing is written and Set returns false, so
                // the other stored entries are kept. A file that reads but isn't a map is
                // replaced by one holding only this entry.
                if (!Load(out var items) && !_notJson) return false;   // locked file → keep it; corrupt → start fresh
                items ??= new Dictionary<string, string>();
                try
                {
                    var protectedBytes = ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser);
                    items[name] = Convert.ToBase64String(protectedBytes);
                    return Save(items);
                }
                catch (CryptographicException) { return false; }
            }
        }

        public void Remove(string name)
        {
            lock (_gate)
            {
                // Nothing is written when the file is unreadable or the name isn't there.
                if (!Load(out var items) || !items.Remove(name)) return;
                Save(items);
            }
        }

        // False when the file exists but isn't readable — the caller must NOT
        // treat that as "no secret".
        private bool Load(out Dictionary<string, string> items)
        {
            // The file is read at most once per instance, so changes made to it from outside
            // aren't seen afterwards. Failed loads aren't cached, so the next call tries again.
            if (_items is not null) { items = _items; return true; }
            items = new Dictionary<string, string>();
            // A missing file counts as a readable, empty store.
            if (!File.Exists(_path)) { _items = items; return true; }
            try
            {
                // A file containing JSON null also loads as empty.
                items = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(_path))
                        ?? new Dictionary<string, string>();
                _items = items;
                return true;
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            { _notJson = ex is JsonException; return false; }
        }

        // Atomic replace: write a sibling temp file, then move over the real
        // one, so a crash mid-write never leaves the store truncated.
        private bool Save(Dictionary<string, string> items)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(items));
                File.Move(temp, _path, overwrite: true);
                // The cache is replaced only after the move succeeds.
                _items = items;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return false; }
        }
    }

    // A small persisted string map in a JSON file. Missing or unreadable
    // files read as empty.
    public sealed class JsonStringFile
    {
        private string _path;
        private readonly object _gate = new();
        private Dictionary<string, string>? _items;

        public JsonStringFile(string path) => _path = path;

        public string? Get(string key)
        {
            lock (_gate)
            {
                var items = Load();
                return items.GetValueOrDefault(key);
            }
        }

        /// <summary>
        /// A null value removes the key, and no write happens if the key wasn't there. Write errors
        /// are swallowed, but the in-memory map keeps the change for the rest of the run.
        /// </summary>
        public void Set(string key, string? value)
        {
            lock (_gate)
            {
                var items = Load();
                if (value is null) { if (!items.Remove(key)) return; }
                else items[key] = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    var tmp = _path + ".tmp";
                    File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(items));
                    File.Move(tmp, _path, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Unlike DpapiVault, an unreadable file is cached as empty, so the next Set overwrites it.
        /// </summary>
        private Dictionary<string, string> Load()
        {
            if (_items is not null) return _items;
            try
            {
                _items = File.Exists(_path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(_path))
                      ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            { _items = new Dictionary<string, string>(); }
            return _items;
        }
    }

    public sealed class JsonSuitePreferences : ISuitePreferences
    {
        private JsonStringFile file;

        public JsonSuitePreferences(JsonStringFile file) => this.file = file;

        public string? GetString(string key) => file.Get(key);
        public void SetString(string key, string? value) => file.Set(key, value);
    }

    // Which mirrored cameras were already announced Ready, kept across launches.
    public sealed class JsonCompanionReadyStore : ICompanionReadyStore
    {
        public const string Key = "companionCameraReadyStatus";

        private JsonStringFile file;

        public JsonCompanionReadyStore(JsonStringFile file) => this.file = file;

        /// <summary>
        /// Ids that don't parse are dropped. Malformed JSON yields an empty set, never an
        /// exception.
        /// </summary>
        public IReadOnlySet<Guid> Load()
        {
            try
            {
                var raw = file.Get(Key);
                if (raw is null) return new HashSet<Guid>();
                var ids = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? [];
                return ids.Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
                          .Where(g => g != Guid.Empty).ToHashSet();
            }
            catch (System.Text.Json.JsonException) { return new HashSet<Guid>(); }
        }

        /// <summary>
        /// Ids are written in uppercase and in ordinal order, so the same set always produces the
        /// same text.
        /// </summary>
        public void Save(IReadOnlySet<Guid> ready) =>
            file.Set(Key, System.Text.Json.JsonSerializer.Serialize(
                ready.Select(g => g.ToString().ToUpperInvariant()).Order(StringComparer.Ordinal)));
    }
}
