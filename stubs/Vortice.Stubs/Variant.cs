// Stand-in for Vortice.Win32.Variant (a PROPVARIANT as the Vortice bindings hand it back), which the
// served Vortice.DirectX does not carry; only Media Foundation's presentation attributes use it here.
namespace Vortice.Win32;

public struct Variant
{
    /// <summary>The boxed value the PROPVARIANT holds, or null when empty.</summary>
    public object? Value { get; set; }
}
