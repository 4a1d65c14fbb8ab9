/*
 * Runs actions on the WinUI thread of a DispatcherQueue: inline when already on it, otherwise
 * enqueued, with InvokeAsync reporting completion through a task.
 */
using Microsoft.UI.Dispatching;
using PelvaLia.Core.Platform;
using System;
using System.Threading.Tasks;

namespace PelvaLia.App.Platform;

/// Routes work onto the WinUI UI thread.
public sealed class WinDispatcher : IDispatcher
{
    private DispatcherQueue _queue;
    public WinDispatcher(DispatcherQueue queue) { _queue = queue; }
    public bool IsOnUiThread => _queue.HasThreadAccess;
    public void Post(Action action) { if (_queue.HasThreadAccess) action(); else _queue.TryEnqueue(() => action()); }
    public Task InvokeAsync(Action action)
    {
        if (_queue.HasThreadAccess) { action(); return Task.CompletedTask; }
        var tcs = new TaskCompletionSource();
        // The task takes the action's own exception, or InvalidOperationException when the queue
        // refuses the work.
        if (!_queue.TryEnqueue(() => { try { action(); tcs.SetResult(); } catch (Exception ex) { tcs.SetException(ex); } }))
            tcs.SetException(new InvalidOperationException("The UI thread is not accepting work."));
        return tcs.Task;
    }
}
