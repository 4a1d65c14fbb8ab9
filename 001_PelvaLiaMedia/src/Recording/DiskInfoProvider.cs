/*
 * Reports the size and free space of the drive holding a path, and calls a path external when its
 * root differs, ignoring case, from the root of the user's profile folder.
 */
using System;
using System.IO;
using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Recording;

public sealed class DiskInfoProvider : IDiskInfo
{
    public DiskInfo Query(string path)
    {
        // The path is made absolute before its root is taken, so relative paths resolve against
        // the current directory; if no root comes back, the raw path is passed to DriveInfo.
        var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)) ?? path);
        return new DiskInfo(d.TotalSize, d.AvailableFreeSpace);
    }

    public bool IsExternal(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
        var sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "";
        return !string.Equals(root, sys, StringComparison.OrdinalIgnoreCase);
    }
}
