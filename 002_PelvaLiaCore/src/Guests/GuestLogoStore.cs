namespace PelvaLia.Core.Guests;

/// <summary>
/// Owns the guest-logo directory. Everything else deals in <i>file names only</i>, so this is the one place
/// that turns a name into a path (and the one place that refuses to answer for anything that isn't a name).
/// </summary>
public sealed class GuestLogoStore(string directory)
{
    public string Directory { get; } = directory;

    /// <summary>The path for a stored file name, or null when it isn't one (separators, traversal) or the
    /// file does not exist, rather than letting Path.Combine walk out of the folder with it.</summary>
    public string? PathFor(string? fileName)
    {
        // Any name with a directory part differs from its GetFileName result and is refused.
        if (string.IsNullOrEmpty(fileName) || fileName != Path.GetFileName(fileName)) return null;
        var candidate = Path.Combine(Directory, fileName);
        // File.Exists is false for directories, so only an existing file is returned.
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>Copy a picture in under a fresh random name, so two guests' logos can never overwrite each
    /// other. Null when the copy fails.</summary>
    public string? Import(string sourcePath)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The extension is kept but lowercased, so "Logo.PNG" is stored as 32 hex digits plus
            // ".png". A source without an extension gets a bare hex name.
            var fileName = $"{Guid.NewGuid():N}{Path.GetExtension(sourcePath).ToLowerInvariant()}";
            // No overwrite flag, so an existing file of the same name makes this throw and return
            // null.
            File.Copy(sourcePath, Path.Combine(Directory, fileName));
            return fileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Best-effort: a logo that won't delete is left behind.</summary>
    public void Delete(string? fileName)
    {
        // Going through PathFor means only an existing plain name inside the directory is ever
        // deleted.
        var path = PathFor(fileName);
        if (path is null) return;
        try { File.Delete(path); } catch (IOException) { }
    }
}
