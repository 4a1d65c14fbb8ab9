using System.Runtime.InteropServices;

namespace PelvaLia.Media.Ndi;

/// <summary>
/// Locating of <c>Processing.NDI.Lib</c>.
///
/// <para>
/// The library is looked for in <c>%NDI_RUNTIME_DIR_V6%</c>, then in
/// <c>%PROGRAMFILES%\NDI\NDI 6 Runtime\v6</c>, then beside the application, and last
/// through the default search.
/// </para>
/// </summary>
internal static partial class NdiNative
{
    public const string Lib = "Processing.NDI.Lib";

    static NdiNative()
    {
        // Registering in the static constructor puts the resolver in place before the first call
        // into this class is bound.
        NativeLibrary.SetDllImportResolver(typeof(NdiNative).Assembly, Resolve);
    }

    /// <summary>The library file for the process architecture.</summary>
    public static string LibraryFileName =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "Processing.NDI.Lib.Arm64.dll"
            : "Processing.NDI.Lib.x64.dll";

    /// <summary>
    /// Where the library may be, in the order the places are tried.
    /// </summary>
    public static IEnumerable<string> CandidatePaths()
    {
        string file = LibraryFileName;

        string? dir = Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6");
        // A blank variable is ignored, just like an unset one.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            yield return Path.Combine(dir, file);
        }

        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "NDI", "NDI 6 Runtime", "v6", file);

        yield return Path.Combine(AppContext.BaseDirectory, file);
    }

    private static IntPtr Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? path)
    {
        // Returning zero hands every other library name back to the default loader.
        if (name != Lib) return IntPtr.Zero;

        foreach (string candidate in CandidatePaths())
        {
            // A candidate that exists but fails to load is skipped, and the next place is tried.
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out IntPtr h))
                return h;
            // Not an error: the file may simply not be there.
        }

        // The last resort is the default search by bare file name.
        return NativeLibrary.TryLoad(LibraryFileName, out IntPtr handle) ? handle : IntPtr.Zero;
    }

    /// <summary>
    /// Whether the runtime can be found, without calling into it.
    /// NDIlib_initialize is reference-counted and must only be paired with
    /// NDIlib_destroy when it succeeded, which is handled by NdiRuntime rather than here.
    /// </summary>
    public static bool IsAvailable()
    {
        // A file that merely exists counts as available, even if it could not be loaded.
        foreach (string candidate in CandidatePaths())
        {
            if (File.Exists(candidate)) return true;
        }
        // The probe frees what it loaded, so checking availability does not keep the library in
        // the process.
        return NativeLibrary.TryLoad(LibraryFileName, out IntPtr handle) && Free(handle);
    }

    private static bool Free(IntPtr h)
    {
        NativeLibrary.Free(h);
        return true;
    }
}

/// <summary>
/// Process-wide NDI initialisation and library lifetime.
///
/// Initialisation is reference-counted here, so NDIlib_destroy runs only when the last
/// owner releases it.
/// </summary>
internal static class NdiRuntime
{
    private static readonly object Gate = new();
    private static int _refs;
    private static bool _ok;

    /// <summary>
    /// True when the NDI runtime library can be found.
    /// </summary>
    public static bool IsInstalled => NdiNative.IsAvailable();

    /// <summary>
    /// Initialises on the first owner only. False if the runtime is missing or refused
    /// to start - the caller must treat that as "NDI is not available now".
    /// </summary>
    public static bool Acquire()
    {
        lock (Gate)
        {
            if (_refs == 0)
            {
                try
                {
                    _ok = NdiNative.NDIlib_initialize();
                }
                catch (Exception ex) when (ex is DllNotFoundException
                                            or BadImageFormatException
                                            or EntryPointNotFoundException)
                {
                    // A missing or unloadable runtime is reported as "not available".
                    _ok = false;
                }
            }
            // Only successful acquires are counted. A failed first initialise leaves the count at
            // zero, so the next Acquire tries again.
            if (_ok) _refs++;
            return _ok;
        }
    }

    /// <summary>
    /// Pairs with a successful <see cref="Acquire"/>. Must be called exactly once per
    /// successful acquire and never after a failed one.
    /// </summary>
    public static void Release()
    {
        lock (Gate)
        {
            // A Release with no references does nothing, so the count never goes below zero.
            if (_refs == 0) return;
            if (--_refs == 0 && _ok)
            {
                NdiNative.NDIlib_destroy();
                _ok = false;
            }
        }
    }

    /// <summary>Reads a native NUL-terminated UTF-8 string.</summary>
    public static unsafe string? Utf8(byte* p)
        => p is null ? null : Marshal.PtrToStringUTF8((IntPtr)p);
}
