namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Decides who holds the cut as guests start and stop talking.
///
/// <para>Two rules decide who goes on air as voices come and go.</para>
/// </summary>
public sealed class SpeakerSwitchEngine
{
    /// <summary>
    /// The sources now speaking, in start order, each at most once. OnAir is null exactly when this
    /// list is empty.
    /// </summary>
    private readonly List<Guid> _speakingOrder = [];

    /// <summary>The guest on air, or <c>null</c> while nobody is speaking.</summary>
    public Guid? OnAir { get; private set; }

    public IReadOnlyList<Guid> SpeakingOrder => _speakingOrder;

    /// <summary>
    /// Records a speech start or stop for one source.
    ///
    /// <para><b>First in wins.</b> An empty stage takes the guest who has just begun. Speaking
    /// order is recorded from each start, which is what gives the rule below somewhere to fall
    /// back.</para>
    ///
    /// <para><b>Hand off to speaking order.</b> When the guest on air stops talking, the cut moves
    /// to whoever started first among those still speaking. It does not move to whoever spoke last,
    /// and it does not move at all while the guest on air keeps talking.</para>
    /// </summary>
    /// <returns>The new guest on air when the cut has to move, otherwise <c>null</c>.</returns>
    public Guid? SetSpeaking(bool speaking, Guid source)
    {
        // Repeated starts or stops are ignored, so a guest keeps its original place in the order.
        if (_speakingOrder.Contains(source) == speaking) return null;

        if (speaking) _speakingOrder.Add(source);
        else _speakingOrder.Remove(source);

        // The list holds at most the source just added here, so a start always takes the empty
        // stage.
        if (OnAir is null)
        {
            if (!speaking) return null;
            OnAir = source;
            return source;
        }

        // Only the guest on air stopping moves the cut. With nobody left speaking the cut stays
        // where it is and the stage is empty again.
        if (source != OnAir || speaking) return null;
        if (_speakingOrder.Count == 0)
        {
            OnAir = null;
            return null;
        }
        // Index zero is the earliest start still speaking, never the latest.
        OnAir = _speakingOrder[0];
        return OnAir;
    }
}
