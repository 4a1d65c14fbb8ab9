namespace PelvaLia.Core.Platform;

/// <summary>Routes work onto the UI thread.</summary>
public interface IDispatcher
{
    bool IsOnUiThread { get; }
    /// <summary>Queues the action for the UI thread, or runs it inline when already there.</summary>
    void Post(Action action);
    Task InvokeAsync(Action action);
}

/// <summary>A dispatcher with no UI thread: every action runs inline on the caller's thread.</summary>
public sealed class ImmediateDispatcher : IDispatcher
{
    public static ImmediateDispatcher Instance { get; } = new();

    public bool IsOnUiThread => true;
    public void Post(Action action) => action();
    public Task InvokeAsync(Action action)
    {
        try { action(); return Task.CompletedTask; }
        catch (Exception ex) { return Task.FromException(ex); }
    }
}
