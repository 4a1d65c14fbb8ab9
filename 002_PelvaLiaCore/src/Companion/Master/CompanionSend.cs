namespace PelvaLia.Core.Companion.Master;

/// <summary>Fire-and-forget send for the repeated per-camera module cascades. Surfaces a failure via
/// <paramref name="onError"/> instead of swallowing it, but never awaits or blocks the caller.</summary>
internal static class CompanionSend
{
    /// <summary>Fire-and-forget; no continuation is attached when the send completes
    /// successfully right away.</summary>
    public static void Fire(
        ICompanionSender sender, Guid deviceId, string type,
        IReadOnlyDictionary<string, string>? payload, Action<Exception>? onError = null)
    {
        Task send;
        // A synchronous throw from SendAsync is routed to onError like a faulted task, so the
        // caller never sees an exception.
        try { send = sender.SendAsync(deviceId, type, payload ?? Empty); }
        catch (Exception ex) { onError?.Invoke(ex); return; }
        // An already successful send gets no continuation allocated.
        if (send.IsCompletedSuccessfully) return;
        // Only faulted sends reach onError, unwrapped from the AggregateException; a cancelled
        // send reports nothing. The continuation runs on the thread pool, never on the caller's
        // context.
        _ = send.ContinueWith(
            task => onError?.Invoke(task.Exception!.GetBaseException()),
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>The "true"/"false" wire encoding for a boolean payload value.</summary>
    public static string Bool(bool value) => value ? "true" : "false";

    /// <summary>Shared empty payload for the many fixed/mode sends that carry no fields.</summary>
    public static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();
}
