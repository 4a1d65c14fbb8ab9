namespace PelvaLia.Core.Platform;

/// <summary>The category names log lines are filed under.</summary>
public static class LogCategory
{
    public const string Recording = "Recording";
}
