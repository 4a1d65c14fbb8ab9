using System.Text.Json;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Media;

public sealed partial class MediaLibrary
{
    /// <summary>
    /// Removes an item and deletes its file when the file sits inside the stills folder the
    /// library was loaded from; a file elsewhere is left on disk.
    /// </summary>
    public void Remove(Guid id)
    {
        MediaItem? removed;
        string? folder;
        lock (_gate)
        {
            removed = _items.FirstOrDefault(i => i.Id == id);
            if (removed is null) return;
            _items.Remove(removed);
            folder = _loadedFrom;
        }
        if (folder is not null && NetworkFilename.IsContained(removed.FilePath, folder))
        {
            try { File.Delete(removed.FilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn("Media", "Could not delete " + removed.Name + ": " + ex.Message);
            }
        }
        Save();
        Changed?.Invoke();
    }

    /// <summary>Writes the item list to the metadata file of the folder it was loaded from.</summary>
    private void Save()
    {
        List<MediaItem> items;
        string? folder;
        lock (_gate)
        {
            items = [.. _items];
            folder = _loadedFrom;
        }
        if (folder is null) return;
        try
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, MetadataFile);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(items, Json));
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Media", "Could not save the media list: " + ex.Message, ex);
        }
    }
}
