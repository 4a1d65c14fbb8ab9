namespace PelvaLia.Core.Sports;

/// <summary>
/// Decides, before a replay is written, whether the folder can actually take it.
/// </summary>
public static class ReplayFolderCheck
{
    /// <summary>The reason the write will fail, or <c>null</c> when the folder can take it.</summary>
    /// <param name="folder">Where the replay will be written.</param>
    /// <param name="neededBytes">The estimated size of the clip (or a rough reserve).</param>
    public static ReplayProblem? Problem(string folder, long neededBytes)
    {
        // Nothing to write the file into.
        if (!Directory.Exists(folder))
        {
            return ReplayProblem.FolderMissing(folder);
        }

        // Not writable (deleted subfolder, permissions, read-only drive).
        if (!IsWritable(folder))
        {
            return ReplayProblem.FolderNotWritable(folder);
        }

        // No disk space for our clip.
        long? free = FreeBytes(folder);
        // A null reading means the free space is unknown, and that never blocks the write. For
        // example, 200 MB free against a 500 MB clip reports the disk as full.
        if (free is { } freeBytes && freeBytes < neededBytes)
        {
            return ReplayProblem.DiskFull(folder, freeBytes);
        }

        // No problem: the replay may be written there.
        return null;
    }

    /// <summary>Writes and deletes an empty test file to see whether the folder takes writes.</summary>
    /// <param name="folder">The folder to test with a throwaway file.</param>
    public static bool IsWritable(string folder)
    {
        try
        {
            // The random name keeps two probes from colliding and never overwrites an existing
            // file.
            string probe = Path.Combine(folder, ".write-test-" + Guid.NewGuid().ToString("N"));
            // An empty file tests permission without using any space.
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            // Any failure counts as not writable, including a delete that fails after the write
            // worked.
            return false;
        }
    }

    /// <summary>
    /// The free space on the volume, or <c>null</c> when it cannot be asked.
    /// A reading of null reads as "no known reason", not as "disk full".
    /// </summary>
    /// <param name="folder">A path on the volume to ask about.</param>
    public static long? FreeBytes(string folder)
    {
        try
        {
            // The path is made absolute first, so a relative folder resolves to its volume's root.
            string full = WithSeparator(Path.GetFullPath(folder));
            // The deepest mount point holding the path is its volume (e.g. a mounted disk on macOS).
            DriveInfo? drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(WithSeparator(d.RootDirectory.FullName), StringComparison.Ordinal))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            if (drive is not null)
            {
                return drive.AvailableFreeSpace;
            }
            string? root = Path.GetPathRoot(full);
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception)
        {
            // Any error here, such as a drive that is not ready, gives null, which Problem treats
            // as no objection.
            return null;
        }
    }

    private static string WithSeparator(string path) =>
        Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
}
