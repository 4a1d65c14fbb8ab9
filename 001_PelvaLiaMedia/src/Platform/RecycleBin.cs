using System.Runtime.InteropServices;

namespace PelvaLia.Media.Platform;

/// <summary>
/// Moves a file to the Windows Recycle Bin rather than deleting it, so a dismissed
/// recording is always recoverable.
///
/// There is no practical alternative without reaching for the shell API:
/// <c>File.Delete</c> removes the file permanently, and the <c>Microsoft.VisualBasic</c>
/// <c>FileIO.FileSystem.DeleteFile</c> helper is the same SHFileOperation call behind a
/// reference this project does not otherwise need.
/// </summary>
public static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;          // no progress dialog
    private const ushort FOF_NOCONFIRMATION = 0x0010;  // do not ask "are you sure?"
    private const ushort FOF_ALLOWUNDO = 0x0040;       // send to the bin, not delete
    private const ushort FOF_NOERRORUI = 0x0400;       // report failure through the return value

    /// <summary>
    /// Sends <paramref name="path"/> to the Recycle Bin.
    /// </summary>
    /// <returns>Null on success; otherwise a description of why it failed.</returns>
    public static string? Recycle(string path)
    {
        // The path is made absolute because the undo flag only sends a fully qualified path to the
        // bin.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The source path is double-null-terminated, so more than one file can be
            // named, but this never does so.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };

        // A nonzero result is passed into the message unchanged.
        int result = SHFileOperationW(ref op);
        if (result != 0)
        {
            return $"Windows could not recycle the file (error {result}).";
        }
        // A zero result can still mean nothing was moved, so the aborted flag is checked as well.
        // Without this check, a cancelled operation would report success.
        if (op.fAnyOperationsAborted)
        {
            return "Recycling the file was cancelled.";
        }
        return null;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    /// <summary>
    /// Field order, widths and the Unicode char set must match the native struct, because the shell
    /// reads it by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }
}
