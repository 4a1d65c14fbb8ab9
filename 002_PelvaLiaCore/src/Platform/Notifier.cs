namespace PelvaLia.Core.Platform;

/// <summary>Tells the person something while the app may be in the background: a system
/// notification, and a request for their attention.</summary>
public interface INotifier
{
    void Notify(string title, string message);
    void RequestAttention();
}

/// <summary>A notifier for a studio without a window: every message is dropped.</summary>
public sealed class NullNotifier : INotifier
{
    public static NullNotifier Instance { get; } = new();

    public void Notify(string title, string message) { }
    public void RequestAttention() { }
}
