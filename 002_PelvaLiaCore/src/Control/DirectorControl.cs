using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;

namespace PelvaLia.Core.Control;

/// <summary>
/// The app's seam onto its own control server, for anything inside the process that wants to drive
/// it programmatically rather than over the socket.
/// </summary>
public sealed class DirectorControl : IDirectorControl
{
    private readonly ControlServer _server;
    private readonly ControlSessions _sessions;

    /// <summary>
    /// Both objects are only held here. Nothing in this class disposes them.
    /// </summary>
    public DirectorControl(ControlServer server, ControlSessions sessions) { _server = server; _sessions = sessions; }

    public bool HasActiveSession => _sessions.HasActiveSession;
    /// <summary>
    /// Seconds form of MaxSessionDuration: the default 4h reads as 14400.
    /// </summary>
    public double MaxSessionSeconds => _sessions.Options.MaxSessionDuration.TotalSeconds;

    /// <summary>Open a local session for the client the request named.</summary>
    public Task<JsonObject> RequestLocalSessionAsync(string? client, string? reason, double seconds)
        => _server.RequestLocalSessionAsync(client, reason, seconds);

    /// <summary>
    /// Execute one action under the token the session was granted.
    /// </summary>
    public Task<JsonObject> ExecuteLocalAsync(string method, JsonObject? parameters, string? token)
        => _server.ExecuteLocalAsync(method, parameters, token);

    /// <summary>The owner-facing status snapshot.</summary>
    public Task<JsonObject> SnapshotAsync() => _server.LocalStatusAsync();
}
