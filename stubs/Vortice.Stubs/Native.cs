// Stand-in for the native side of the Vortice Direct2D, DirectWrite, WIC and Media Foundation
// bindings: those packages are not served here, and these Windows renderer/codec APIs are not rebuilt.
namespace Vortice;

internal static class Native
{
    /// <summary>Every call that would reach the Windows API ends here.</summary>
    public static PlatformNotSupportedException Missing(string api) =>
        new($"{api} is a stand-in in this build (stubs/Vortice.Stubs); the Windows API is not available.");
}
