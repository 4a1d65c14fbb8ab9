using System.Collections.Generic;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State
{
    /// <summary>
    /// The cameras a REPLAY can show: every assigned non-graphic operator camera whose
    /// recent frames are in the buffer, in the operator's own Cameras order. The position
    /// counts every assigned non-graphic camera, buffered or not.
    /// </summary>
    public static class StudioReplayCameras
    {
        /// <summary>
        /// Graphic content and unassigned cameras never appear and never take a position.
        /// </summary>
        public static IReadOnlyList<ReplayCamera> Buffered(Studio studio, IReplayBuffer buffer)
        {
            var list = new List<ReplayCamera>();
            var position = 0;
            foreach (var c in studio.Cameras)
            {
                if (!c.Group.IsAssigned() || c.IsGraphicContent) continue;
                // The position is counted before the buffer check, so numbering stays fixed.
                // Example: if the first camera is unbuffered, the second is still listed at
                // position 2.
                position++;
                if (buffer.NewestTime(c.Id) is null) continue;   // buffered frames only
                // The camera's display name from the settings.
                list.Add(new ReplayCamera(c.Id, studio.Settings.CameraDisplayName(c.Id), position));
            }
            return list;
        }
    }
}
