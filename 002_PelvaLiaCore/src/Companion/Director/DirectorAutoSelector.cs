using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Companion.Director
{
    /// <summary>
    /// Positional record, so entries with equal Id, Name, GroupLetter, Number and DeviceId compare
    /// equal; DeviceId stays null unless given.
    /// </summary>
    public sealed record DirectorRosterEntry(Guid Id, string Name, string GroupLetter, int Number, Guid? DeviceId = null);

    /// <summary>
    /// One glance entry resolved against the roster — the service's reactive
    /// text plus its derived direction label, carried as a value so the
    /// selector can ask "is this source glanceable?" without the service's
    /// dictionaries.
    /// </summary>
    public sealed record DirectorGlance(string Phrase, string Direction, string CustomCue = "");

    /// <summary>
    /// The snapshot of companion state one director decision is made from —
    /// plain data, read-only once built.
    /// </summary>
    public sealed class DirectorInputs
    {
        public Guid? CommandOverrideSourceId { get; init; }

        /// <summary>False when there is no auto-director instance at all
        /// (trigger-token mode or manual; also after the instance goes away) —
        /// the director is then bypassed entirely rather than overruled.</summary>
        public bool HasInstance { get; init; }

        /// <summary>The instance's currentSourceId — null between auto hops.</summary>
        public Guid? InstanceCurrentSourceId { get; init; }

        /// <summary>The auto-scene's active source, when an auto-scene is running.</summary>
        public Guid? AutoSceneActiveSourceId { get; init; }

        public Guid? InstanceNextSourceId { get; init; }

        public bool InstancePaused { get; init; }

        /// <summary>Countdown to the next auto-hop, or -1 when there isn't one.</summary>
        public int InstanceCountdownSeconds { get; init; }

        public bool InstanceHoldingForSpeechGap { get; init; }

        public bool InstanceHasSpeechPauseSuffix { get; init; }

        public bool InstanceFallbackTriggered { get; init; }

        public bool AutoSelectionEnabled { get; init; }

        /// <summary>
        /// These reason texts default to empty, so an input built without them reads empty strings
        /// rather than null.
        /// </summary>
        public string CurrentSourceReasonText { get; init; } = "";
        public string NextSourceReasonText { get; init; } = "";
        public string NoOnDeckReasonText { get; init; } = "";

        /// <summary>
        /// An unset roster is the shared empty array, so enumerating it yields nothing instead of
        /// throwing.
        /// </summary>
        public IReadOnlyList<DirectorRosterEntry> Roster { get; init; } =
            Array.Empty<DirectorRosterEntry>();

        /// <summary>Glance text by roster ID (see DirectorGlance).</summary>
        public Func<string, DirectorGlance> GlanceFor { get; init; }

        /// <summary>
        /// Defaults to a lookup returning an empty name for every ID, so it can be called even when
        /// none was supplied.
        /// </summary>
        public Func<Guid, string> CameraDisplayName { get; init; } = _ => "";
    }
}
