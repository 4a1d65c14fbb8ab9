/*
 * Sets up a memory-mapped file that SharedFrameRing lays out as a ring of frame slots, and copies
 * BGRA frames into it so that another process can open the same path. The constructor creates the
 * folder, opens the file, maps it, pins a raw pointer into the view and calls
 * SharedFrameRing.Initialize to lay out slotCount slots. Write and Dispose share _gate, so a write
 * never runs against a released mapping. The file is opened delete-on-close and is removed once
 * its last handle closes.
 */
using System.IO.MemoryMappedFiles;
using PelvaLia.Core.Vision;

namespace PelvaLia.Media.VirtualCamera;

public sealed unsafe class RingFileWriter : IDisposable
{
    /// <summary>
    /// Owns the FileStream because leaveOpen is false, so disposing it also closes the
    /// delete-on-close file.
    /// </summary>
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    /// <summary>
    /// Raw start of the mapped view, valid from AcquirePointer in the constructor until
    /// ReleasePointer in Dispose.
    /// </summary>
    private readonly byte* _base;
    private readonly long _length;
    /// <summary>
    /// Guarded by _gate; once it is set, Write does nothing.
    /// </summary>
    private bool _disposed;
    private readonly object _gate = new();

    public RingFileWriter(int width, int height, int slotCount = 3, string? path = null)
    {
        path ??= VirtualCameraIds.RingPath;
        Width = width;
        Height = height;
        var directory = Path.GetDirectoryName(path)!;
        // CreateDirectory does nothing if the folder already exists; GrantRead then widens its
        // access before the file is created inside it.
        Directory.CreateDirectory(directory);
        GrantRead(directory);

        _length = SharedFrameRing.TotalBytes(width, height, slotCount);
        // FileShare.ReadWrite and Delete let other processes open the file while this one holds
        // it, and DeleteOnClose removes it when the last handle closes.
        var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.DeleteOnClose);
        try
        {
            // Temporary is only a hint to the file system, so an IOException here is ignored.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Temporary);
        }
        catch (IOException)
        {
        }
        // Mapping _length bytes grows the new, empty file to the full ring size.
        _file = MemoryMappedFile.CreateFromFile(stream, null, _length,
            MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        _view = _file.CreateViewAccessor(0, _length, MemoryMappedFileAccess.ReadWrite);
        byte* pointer = null;
        // Acquiring the pointer adds a reference on the view handle, which Dispose must release
        // before it disposes the view.
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        _base = pointer;
        SharedFrameRing.Initialize(Region, width, height, slotCount);
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// The checked cast throws OverflowException if the ring exceeds int.MaxValue bytes, since a
    /// Span cannot be longer than that.
    /// </summary>
    private Span<byte> Region => new(_base, checked((int)_length));

    public void Write(ReadOnlySpan<byte> bgra, long timestampTicks)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Holding _gate keeps Dispose from unmapping the view in the middle of a copy.
            SharedFrameRing.Write(Region, bgra, timestampTicks);
        }
    }

    private static void GrantRead(string directory)
    {
        try
        {
            var info = new DirectoryInfo(directory);
            var security = info.GetAccessControl();
            var principals = new[]
            {
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalServiceSid, null),
                new System.Security.Principal.SecurityIdentifier("S-1-15-2-1"),
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            };
            // Each rule is inheritable by subfolders and files, so files created in the folder
            // later, the ring among them, receive the listed rights.
            foreach (var principal in principals)
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    principal,
                    System.Security.AccessControl.FileSystemRights.ListDirectory |
                    System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes |
                    System.Security.AccessControl.FileSystemRights.ExecuteFile |
                    System.Security.AccessControl.FileSystemRights.ReadAttributes |
                    System.Security.AccessControl.FileSystemRights.ReadPermissions |
                    System.Security.AccessControl.FileSystemRights.Synchronize,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit |
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
            or PlatformNotSupportedException)
        {
            // Failing to add the rule is not fatal.
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // ReleasePointer must come before the view is disposed, balancing the AcquirePointer
            // call in the constructor.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _view.Dispose();
            _file.Dispose();
        }
    }
}
