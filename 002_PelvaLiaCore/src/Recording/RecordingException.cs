using System;
using System.Linq;

namespace PelvaLia.Core.Recording
{
    /// <summary>
    /// A recording that could not complete: the file could not be opened, a
    /// frame could not be encoded, the disk filled up.
    ///
    /// <para><see cref="IsDiskSpace"/> lets a host tell a full disk, which is
    /// something to tell the user, apart from other failures.</para>
    /// </summary>
    public sealed class RecordingException
        : Exception
    {
        /// <summary>
        /// Callers must pass isDiskSpace explicitly; any failure raised without it is reported as a
        /// general failure, not a full disk.
        /// </summary>
        public RecordingException(string message, bool isDiskSpace = false)
            : base(message)
        {
            IsDiskSpace = isDiskSpace;
        }

        /// <summary>True when the file filled the disk.</summary>
        public bool IsDiskSpace
        {
            get;
        }
    }
}
