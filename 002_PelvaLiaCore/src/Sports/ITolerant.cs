using System.Text.Json;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Marks a settings type that <see cref="TolerantJson"/> reads field by field: a bad value keeps
/// its initializer default instead of failing the whole document.
/// </summary>
public interface ITolerant { }

/// <summary>A tolerant type that repairs itself once every known field is read.</summary>
public interface ITolerantFixup
{
    /// <summary>Runs after the fields are set, with the raw element they came from.</summary>
    void AfterRead(JsonElement source);
}
