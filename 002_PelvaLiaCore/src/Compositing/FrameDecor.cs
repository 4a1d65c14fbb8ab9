namespace PelvaLia.Core.Compositing;

/// <summary>The live decoration for one output frame: the interactive overlay the resolver read
/// (monitoring aids, activated plugin decorations, the onion-skin diff marker) and the timing flash
/// opacity. The composite resolution never sees it.</summary>
public sealed record FrameDecor
{
    /// <summary>The interactive overlay the resolver read; null when none was supplied.</summary>
    public RenderList? Overlay { get; init; }

    /// <summary>The monitoring aids for this output; null reads as the defaults, which draw nothing.</summary>
    public MonitorAidsSpec? Aids { get; init; }

    /// <summary>The countdown's timing flash, 0…1; 0 draws nothing.</summary>
    public double FlashAlpha { get; init; }
}
