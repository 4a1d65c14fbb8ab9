namespace PelvaLia.Core.Audio;

/// <summary>What identifies an application's audio endpoints — its executable and, on
/// Windows, its AppUserModelId. Stored with its platform's prefix.</summary>
public sealed record AppAudioIdentity(string ExecutablePath, string? AppUserModelId)
{
    const string Prefix = "win:";

    /// <summary>The prefix, the executable, then the AppUserModelId after a bar when there is one.</summary>
    public string Serialize() => $"{Prefix}{ExecutablePath}{(AppUserModelId is { Length: > 0 } aumid ? $"|{aumid}" : "")}";

    public static AppAudioIdentity? Parse(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string body = stored[Prefix.Length..];
        // The last bar splits the string, so a bar inside the executable path stays part of the
        // path.
        int bar = body.LastIndexOf('|');
        return bar < 0 ? new AppAudioIdentity(body, null) : new AppAudioIdentity(body[..bar], body[(bar + 1)..]);
    }

    /// <summary>
    /// Either field can match on its own, case-insensitively. An identity without AppUserModelId
    /// matches only by path.
    /// </summary>
    public bool Matches(string executablePath, string? aumid) =>
        string.Equals(ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase)
        || (AppUserModelId != null && string.Equals(AppUserModelId, aumid, StringComparison.OrdinalIgnoreCase));
}
