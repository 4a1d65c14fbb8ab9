using System;
using System.Collections.Generic;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.State
{
    /// <summary>
    /// The media services the host supplies to the sports modules: the replay buffer and its
    /// player, the clip writer, the Play Review proxy tools, the review mirror renderer, the
    /// PNG writer, the held stills, and the program image layer the held frames draw through.
    /// The host builds these once.
    /// </summary>
    public sealed class SportsMediaHooks
    {
        /// <summary>
        /// The replay buffer, player and clip writer are required; every other hook may be absent.
        /// </summary>
        public required IReplayBuffer Buffer { get; init; }
        public required IReplayPlayer Player { get; init; }

        /// <summary>Writes one buffered span of a camera to a file.</summary>
        public required Func<Guid, ReplaySpan, string,
            System.Threading.CancellationToken, System.Threading.Tasks.Task<double?>> WriteClip { get; init; }

        /// <summary>filepath → proxy source facts (nullable: the tools may be absent).</summary>
        public Func<string, System.Threading.Tasks.Task<ProxySource?>>? DescribeProxy { get; init; }
        /// <summary>
        /// When WriteProxy, DescribeProxy or CreateMirror is null, Play Review's calls throw
        /// NotSupportedException.
        /// </summary>
        public Func<string, string, PlayReviewProxyPlan, double,
            System.Threading.CancellationToken, System.Threading.Tasks.Task>? WriteProxy { get; init; }
        public Func<IReadOnlyDictionary<int, (string path, double start)>, double, double,
            IPlayReviewMirror>? CreateMirror { get; init; }
        /// <summary>
        /// Returns false when the PNG is not written; the final-frame save then reports no path.
        /// </summary>
        public Func<string, byte[], int, int, bool>? SavePng { get; init; }

        /// <summary>Held still for image modes: (kind, camera, source time) → pixels.</summary>
        public Func<HeldFrameKind, Guid, double,
            System.Threading.Tasks.Task<HeldStill?>>? BuildHeldStill { get; init; }

        /// <summary>
        /// Without this layer, held frames and review image overrides are skipped without error.
        /// </summary>
        public IProgramImageLayer? ProgramImage { get; init; }
    }
}
