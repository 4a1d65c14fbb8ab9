using System.Text.Json.Nodes;
using System.Threading.Tasks;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;

namespace PelvaLia.App.Platform;

/// <summary>What running one shortcut verb came to: whether it ran, and the sentence to show.</summary>
internal sealed record ShortcutRunResult(bool Succeeded, string Message);

/// <summary>
/// Runs shortcut verbs against the app's own control server: a status verb reads the status snapshot, every other
/// verb asks for a local control session (kept while it stays active) and executes its method under that token.
/// </summary>
internal sealed class ShortcutsBridge
{
    private const string ClientName = "PelvaLia Shortcuts";

    private readonly IDirectorControl _control;
    private string? _token;

    public ShortcutsBridge(IDirectorControl control) => _control = control;

    public async Task<ShortcutRunResult> RunAsync(ShortcutVerb verb)
    {
        if (verb.IsStatus)
            return new(true, verb.Dialog(await _control.SnapshotAsync().ConfigureAwait(false)));

        // A token is reused while its session is still the active one; otherwise a new grant is asked for.
        if (_token is null || !_control.HasActiveSession)
        {
            var grant = await _control.RequestLocalSessionAsync(ClientName, verb.Reason, _control.MaxSessionSeconds)
                .ConfigureAwait(false);
            var token = grant["result"]?["token"]?.GetValue<string>();
            if (token is null)
                return new(false, Refusal(grant) ?? L10n.Get("The operator did not approve a control session."));
            _token = token;
        }

        // Params are cloned: a JSON node can only have one parent, and the verb keeps its own.
        var parameters = (JsonObject)JsonNode.Parse(verb.Params.ToJsonString())!;
        var response = await _control.ExecuteLocalAsync(verb.Method!, parameters, _token).ConfigureAwait(false);
        if (response["result"] is JsonObject result)
            return new(true, verb.Dialog(result));
        return new(false, Refusal(response) ?? L10n.Get("The command could not be completed."));
    }

    private static string? Refusal(JsonObject envelope) => envelope["error"]?["message"]?.GetValue<string>();
}
