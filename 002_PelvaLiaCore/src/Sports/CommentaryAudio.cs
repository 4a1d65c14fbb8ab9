namespace PelvaLia.Core.Sports;

/// <summary>Sample buffers fanned out to whoever is listening, each under its own token so that one of
/// them stopping does not silence the others.</summary>
public sealed class AudioBufferFanout<T>
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Action<T>> _listeners = new();

    /// <summary>Registers a listener until <see cref="Remove"/> is called with the returned token.</summary>
    public Guid Add(Action<T> listener)
    {
        var id = Guid.NewGuid();
        lock (_gate)
        {
            _listeners[id] = listener;
        }

        return id;
    }

    public void Remove(Guid? id)
    {
        // A null or unknown token is a no-op.
        if (id is not { } token)
        {
            return;
        }

        lock (_gate)
        {
            _listeners.Remove(token);
        }
    }

    /// <summary>Every listener, outside the lock so a listener that does work does not hold it.</summary>
    public void Deliver(T buffer)
    {
        List<Action<T>> current;
        lock (_gate)
        {
            // Copying under the lock lets a listener Add or Remove during delivery without
            // changing the dictionary mid-loop. A listener removed after the copy can still get
            // this one buffer.
            current = _listeners.Values.ToList();
        }

        foreach (var listener in current)
        {
            listener(buffer);
        }
    }
}

/// <summary>Whether the commentator is talking, as a flag audio callbacks can read.</summary>
public sealed class TalkGate
{
    /// <summary>Volatile, because audio callbacks read it while another thread writes it.</summary>
    private volatile bool _open;

    public bool IsOpen
    {
        get => _open;
        set => _open = value;
    }
}

/// <summary>A buffer count that can be tested and reserved in one step.</summary>
public sealed class PendingCounter
{
    private int _value;

    public int Value => Volatile.Read(ref _value);

    public int Increment() => Interlocked.Increment(ref _value);

    public void Decrement()
    {
        // Read and store as one atomic pair, never going below zero.
        int observed;
        do
        {
            observed = Volatile.Read(ref _value);
        }
        while (Interlocked.CompareExchange(ref _value, Math.Max(0, observed - 1), observed) != observed);
    }

    /// <summary>Test and reserve in one step, returning whether the caller may enqueue. On false the count
    /// is unchanged, so the caller drops its own buffer instead.</summary>
    public bool TryReserve(int max)
    {
        // The count is reserved first and given back on failure. With max 8, a ninth caller sees
        // 9, returns false and puts it back to 8.
        if (Increment() <= max)
        {
            return true;
        }

        Decrement();
        return false;
    }
}
