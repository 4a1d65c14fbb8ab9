using System;
using System.Collections.Generic;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A timestamped event captured during a recording, together with its kind,
/// its position on the recording timeline and a label and detail.
///
/// <para>Different purposes share this one record, told apart by
/// <see cref="Kind"/>. <see cref="WallClock"/> is informational.</para>
/// </summary>
/// <param name="Id">Identity of the marker.</param>
/// <param name="Kind">Why the marker exists.</param>
/// <param name="Frame">Frame number on the recording timeline, 0-based.</param>
/// <param name="Timecode">Timecode at <paramref name="Frame"/> on the recording timeline.</param>
/// <param name="Seconds">Seconds from the start of the output file at <paramref name="Frame"/>.</param>
/// <param name="WallClock">When the marker was recorded, by the wall clock.</param>
/// <param name="Label">Human-readable label.</param>
/// <param name="Detail">Free-form detail, rendered after the label.</param>
public sealed record RecordingMarker(
    Guid Id,
    MarkerKind Kind,
    int Frame,
    string Timecode,
    double Seconds,
    DateTime WallClock,
    string Label,
    IReadOnlyDictionary<string, string> Detail);
