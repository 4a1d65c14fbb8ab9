namespace PelvaLia.App.Panels.Media;

// Latches an Import request raised while nobody is subscribed, so it can be taken later.
internal static class MediaHub
{
    private static bool _pending;

    public static event Action? ImportRequested;

    public static void RequestImport()
    {
        // Copy the delegate once so an unsubscribe between the null check and the call cannot null
        // it.
        Action? invoke = ImportRequested;
        if (invoke is not null) invoke();
        else _pending = true;
    }

    public static bool TakePending()
    {
        bool had = _pending;
        _pending = false;
        return had;
    }
}
