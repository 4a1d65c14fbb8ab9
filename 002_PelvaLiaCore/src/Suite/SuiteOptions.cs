/*
 * Collects tunable timeouts, intervals, limits and ports for the Suite services on one mutable
 * object, with defaults set by the property initialisers. None of these values is validated here.
 */
using System;
using System.Net;

namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// Knobs that every Suite service leaves at its shipping default, collected into one object.
    /// </summary>
    public sealed class SuiteOptions
    {
        /// <summary>Address to listen on or dial.</summary>
        public IPAddress? ListenAddress { get; set; }

        /// <summary>
        /// The TLS settings bound how long one handshake may take and how long to wait before
        /// dialing again.
        /// </summary>
        public TimeSpan TlsHandshakeTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan TlsReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);
        public bool RequireEncrypted { get; set; }

        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan StudioStatusInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>
        /// MaxReconnectAttempts is a count of attempts; MeshRestartDelay is the pause before the
        /// mesh restarts.
        /// </summary>
        public int MaxReconnectAttempts { get; set; } = 10;
        public TimeSpan MeshRestartDelay { get; set; } = TimeSpan.FromSeconds(2);

        public TimeSpan ToolQueryTimeout { get; set; } = TimeSpan.FromSeconds(8);

        /// <summary>
        /// The default matches SuiteHandshake.DefaultChallengeLifetime, but a ledger uses this
        /// value only if it is passed to its constructor.
        /// </summary>
        public TimeSpan ChallengeLifetime { get; set; } = TimeSpan.FromSeconds(30);
        public int MeshSeenCalloutLimit { get; set; } = 200;

        /// <summary>
        /// 268_435_456 bytes is 2^28, that is 256 MiB.
        /// </summary>
        public long PushedMediaMaxBytes { get; set; } = 268_435_456;
        public int PushedMediaMaxChunks { get; set; } = 8192;
        public int PushedMediaMaxConcurrent { get; set; } = 4;
        /// <summary>
        /// The assembly timeout of 300 s is five minutes for a pushed item to finish.
        /// </summary>
        public TimeSpan PushedAssemblyTimeout { get; set; } = TimeSpan.FromSeconds(300);
        public int PushedSeenLimit { get; set; } = 200;

        /// <summary>
        /// This limit is decimal, 10 million bytes, not a power of two.
        /// </summary>
        public int MaxFrameBytes { get; set; } = 10_000_000;

        public TimeSpan SnapPresenterReconnect { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan SnapPresenterStudioStateInterval { get; set; } = TimeSpan.FromSeconds(10);
        /// <summary>
        /// The frame rate is a double, so fractional rates can be set.
        /// </summary>
        public double SnapPresenterCameraFps { get; set; } = 12;
        public int SnapPresenterCameraWidth { get; set; } = 480;
        /// <summary>
        /// The local and remote presenter ports differ by one by default.
        /// </summary>
        public int SnapPresenterPort { get; set; } = 9848;
        public int SnapPresenterRemotePort { get; set; } = 9849;
    }
}
