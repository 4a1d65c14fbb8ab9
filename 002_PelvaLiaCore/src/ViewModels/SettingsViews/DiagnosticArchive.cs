using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// Builds the one file a volunteer gives someone helping them — its name, and
/// the zip itself — kept apart from the window so it stays free of the UI.
/// </summary>
public static class DiagnosticArchive
{
    /// <summary>The date in the name, so two sent on different days never share one.</summary>
    public static string FileName(DateTime now) => $"PelvaLia Diagnostics {now:yyyy-MM-dd}.zip";

    /// <summary>
    /// Zips the logs folder, and the extra log beside it when it is not already
    /// part of that folder. Each file is opened for sharing, because the writer
    /// and the listener are still using their logs while this is being read.
    /// </summary>
    public static int Export(IAppPaths paths, string destination, string? extraLog = null)
    {
        // Listed up front rather than enumerated lazily, so the extra log can be checked against
        // the folder's files before the archive is opened.
        var files = new List<string>();
        if (Directory.Exists(paths.LogsDirectory))
            files.AddRange(Directory.EnumerateFiles(paths.LogsDirectory, "*", SearchOption.AllDirectories));
        if (extraLog is not null && File.Exists(extraLog) &&
            !files.Contains(extraLog, StringComparer.OrdinalIgnoreCase))
            files.Add(extraLog);

        // ZipArchiveMode.Create refuses a file that already exists, and a second export on the
        // same day gets the same name, so the earlier one is removed first.
        if (File.Exists(destination)) File.Delete(destination);

        using var archive = System.IO.Compression.ZipFile.Open(destination, System.IO.Compression.ZipArchiveMode.Create);
        var written = 0;
        foreach (var file in files)
        {
            // The destination may sit inside the logs folder and be listed with them; the archive
            // is never added to itself.
            if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                continue;
            // Files from the logs folder keep their subfolder path, so two logs with the same name
            // in different subfolders get different entries. The extra log goes at the root under
            // its bare name.
            var entry = file.StartsWith(paths.LogsDirectory, StringComparison.OrdinalIgnoreCase)
                ? Path.GetRelativePath(paths.LogsDirectory, file)
                : Path.GetFileName(file);

            try
            {
                using FileStream source = new(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using Stream target = archive.CreateEntry(entry.Replace('\\', '/')).Open();
                source.CopyTo(target);
                written++;
            }
            catch (IOException)
            {
                // A file can vanish between listing and reading; that one is
                // skipped rather than losing the whole archive.
            }
            catch (UnauthorizedAccessException) { }
        }
        // Counts only files actually copied. With nothing readable it is 0, and an empty zip is
        // still left at the destination.
        return written;
    }
}
