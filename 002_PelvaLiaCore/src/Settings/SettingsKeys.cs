using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Settings;

/// <summary>
/// The persistence contract for one setting: its JSON name, how it reads/writes, and when write-back is
/// needed.
/// </summary>
public abstract class SettingKey
{
    protected SettingKey(string name, WriteMode mode)
    {
        Name = name;
        Mode = mode;
    }

    /// <summary>The JSON property name, e.g. <c>"cueSequenceId"</c>.</summary>
    public string Name { get; }

    /// <summary>When the value is written back.</summary>
    public WriteMode Mode { get; }

    /// <summary>The JSON property name (<see cref="Name"/>).</summary>
    public string JsonName => Name;

    /// <summary>The key's place in the coding-key order, set when the key table is built.</summary>
    public int OrderIndex { get; internal set; }

    /// <summary>
    /// Receives the element of this key's property. Implementations report a bad value through warn
    /// and leave the current value in place instead of throwing.
    /// </summary>
    internal abstract void Read(AppSettings settings, JsonElement value, JsonSerializerOptions options, Action<string> warn);

    internal abstract void Write(AppSettings settings, Utf8JsonWriter writer, JsonSerializerOptions options);
}

/// <summary>Factories for the two ways a setting can be persisted.</summary>
public static partial class Key
{
    /// <summary>
    /// A plain getter/setter pair. <paramref name="normalize"/>, when given, runs on every decoded value
    /// before it is stored.
    /// </summary>
    public static SettingKey Of<T>(string name, Func<AppSettings, T> get, Action<AppSettings, T> set,
        WriteMode mode = WriteMode.Always, Func<T, T>? normalize = null) => new TypedKey<T>(name, get, set, mode, normalize);

    /// <summary>A setting whose JSON shape is not a scalar (arrays, nested objects). Supply its own read and write.</summary>
    public static SettingKey Custom(string name, WriteMode mode,
        Action<AppSettings, JsonElement, JsonSerializerOptions> read,
        Action<AppSettings, Utf8JsonWriter, JsonSerializerOptions> write) => new CustomKey(name, mode, read, write);

    private sealed partial class TypedKey<T> : SettingKey
    {
        private readonly Func<AppSettings, T> _get;
        private readonly Action<AppSettings, T> _set;
        private readonly Func<T, T>? _normalize;

        public TypedKey(string name, Func<AppSettings, T> get, Action<AppSettings, T> set, WriteMode mode, Func<T, T>? normalize)
            : base(name, mode) { _get = get; _set = set; _normalize = normalize; }

        internal override void Read(AppSettings settings, JsonElement value, JsonSerializerOptions options, Action<string> warn)
        {
            // A JSON null leaves the existing value untouched instead of storing null or
            // default(T).
            if (value.ValueKind == JsonValueKind.Null)
                return;
            try
            {
                var decoded = JsonSerializer.Deserialize<T>(value, options);
                // A null result is likewise ignored and keeps the existing value.
                if (decoded is null)
                    return;
                // Normalize sees only decoded values, never defaults. The setter and normalize run
                // inside the try, so a caught exception type thrown by either is also reported as
                // a bad value.
                _set(settings, _normalize is null ? decoded : _normalize(decoded));
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException or ArgumentException)
            {
                // Exceptions outside the filtered types escape the read.
                warn($"Setting '{Name}' has a bad value ({ex.Message}); using its default.");
            }
        }

        internal override void Write(AppSettings settings, Utf8JsonWriter writer, JsonSerializerOptions options)
        {
            // Never keys are only read; IfPresent keys are left out while their value is null.
            if (Mode == WriteMode.Never)
                return;
            var value = _get(settings);
            if (value is null && Mode == WriteMode.IfPresent)
                return;
            writer.WritePropertyName(Name);
            JsonSerializer.Serialize(writer, value, options);
        }
    }

    private sealed class CustomKey : SettingKey
    {
        private readonly Action<AppSettings, JsonElement, JsonSerializerOptions> _read;
        private readonly Action<AppSettings, Utf8JsonWriter, JsonSerializerOptions>? _write;

        public CustomKey(string name, WriteMode mode, Action<AppSettings, JsonElement, JsonSerializerOptions> read,
            Action<AppSettings, Utf8JsonWriter, JsonSerializerOptions>? write) : base(name, mode)
        {
            _read = read;
            _write = write;
        }

        internal override void Read(AppSettings settings, JsonElement value, JsonSerializerOptions options, Action<string> warn)
        {
            if (value.ValueKind == JsonValueKind.Null)
                return;
            try
            {
                // Anything _read assigned before it threw stays assigned; the warning's "default"
                // holds only for members it had not yet set.
                _read(settings, value, options);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException or ArgumentException)
            {
                warn($"Setting '{Name}' has a bad value ({ex.Message}); using its default.");
            }
        }

        internal override void Write(AppSettings settings, Utf8JsonWriter writer, JsonSerializerOptions options)
        {
            // Never keys and keys without a writer emit nothing, so the property is left out of
            // the saved file.
            if (Mode == WriteMode.Never || _write is null)
                return;
            _write(settings, writer, options);
        }
    }
}
