using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Cameras
{
    /// <summary>
    /// Summary of the camera sources known this session, grouped by kind: network (NDI) sources,
    /// phone cameras, local devices, per-screen camera slots and pool entries.
    /// </summary>
    public sealed class StaleCameraSnapshot
    {
        /// <summary>
        /// A network camera source.
        /// </summary>
        public sealed record Ndi(Guid Id, string Name, bool IsDiscovered, bool HasPicture, bool IsGraphicContent, bool IsRemoved);

        /// <summary>
        /// A phone camera source, with the id of the device it belongs to.
        /// </summary>
        public sealed record Phone(Guid Id, Guid DeviceId, string Name, bool IsConnected, bool HasPicture);

        /// <summary>
        /// A camera attached to this machine.
        /// </summary>
        public sealed record Local(
            Guid Id,
            string Name,
            bool IsPluggedIn,
            bool IsSavedActive,
            bool IsHidden,
            bool IsCapturing,
            bool HasPicture);

        /// <summary>
        /// A camera slot on a screen.
        /// </summary>
        public sealed record Screen(Guid Id, string Name, bool IsHidden, bool IsCapturing, bool HasPicture);

        // A pool entry, identified by id and name only.
        public sealed record Pool(Guid Id, string Name);

        /// <summary>
        /// All collections start empty, so a new snapshot reads as having no sources rather than
        /// null. The setters are public, so a caller can still replace a collection or set it to
        /// null.
        /// </summary>
        public List<Ndi> NdiSources { get; set; } = new();
        public List<Phone> Phones { get; set; } = new();
        public List<Local> Locals { get; set; } = new();
        public List<Screen> Screens { get; set; } = new();
        /// <summary>
        /// These lists keep duplicate entries. Records compare by value, so two entries with equal
        /// fields are equal yet both remain. The id sets below hold each screen id once.
        /// </summary>
        public List<Pool> PoolCandidates { get; set; } = new();

        // Screen ids holding a saved picture.
        public HashSet<Guid> ScreensWithPicture { get; set; } = new();

        /// <summary>
        /// Screen ids kept during this session.
        /// </summary>
        public HashSet<Guid> KeptThisSession { get; set; } = new();
    }
}
