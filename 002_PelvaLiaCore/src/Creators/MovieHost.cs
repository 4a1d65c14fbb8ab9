using System;
using System.Collections.Generic;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Creators;

/// <summary>
/// What the movie model needs from its host.
/// </summary>
/// <remarks>
/// <para>
/// Injected rather than referenced. The movie must stay editable, populated and
/// saveable with nothing running: the switcher, the timeline and the lower-thirds
/// store are the app's, and they are not here.
/// </para>
/// <para>
/// Defaults make a new host a blank one. A test sets only what it exercises.
/// </para>
/// </remarks>
public sealed class MovieHost
{
    /// <summary>The markers of the recording in progress. The clock of record.</summary>
    public Func<IReadOnlyList<RecordingMarker>> Markers { get; set; } = () => Array.Empty<RecordingMarker>();

    /// <summary>Whether the open movie has a sidecar to compute against.</summary>
    public Func<bool> HasSidecar { get; set; } = () => false;

    /// <summary>Where the open movie is on disk, or null while it is unsaved.</summary>
    public Func<string?> RecordingPath { get; set; } = () => null;

    /// <summary>Notes a segment on the sidecar, at the moment of the recording.</summary>
    public Func<MarkerKind, string, IReadOnlyDictionary<string, string>?, RecordingMarker?> Mark { get; set; } =
        static (_, _, _) => null;

    /// <summary>Shows a line for a few seconds.</summary>
    public Action<string, double> Transient { get; set; } = static (_, _) => { };

    /// <summary>Puts the slate on program once, in preview.</summary>
    public Action EnsureSlateLayerOnProgram { get; set; } = () => { };

    /// <summary>How the package is plotted. From the settings, not assumed.</summary>
    public Func<TimecodeRate> TimecodeRate { get; set; } = () => PelvaLia.Core.Settings.TimecodeRate.Fps30;

    /// <summary>Whether the machine is recording.</summary>
    public Func<bool> IsRecording { get; set; } = () => false;

    /// <summary>Writes a text file. Separate so a test never touches the disk.</summary>
    public Func<string, string, bool> WriteText { get; set; } = static (path, text) =>
    {
        // Failure is reported as false rather than thrown, so the caller decides how to tell the
        // user.
        try
        {
            // Writes UTF-8 without a byte-order mark and replaces any existing file at the path.
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only I/O and permission failures become false. Any other exception still reaches the
            // caller.
            return false;
        }
    };
}
