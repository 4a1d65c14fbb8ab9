using System.Text.Json.Serialization;

namespace PelvaLia.Core.Companion.Master;

/// <summary>One embedded task button.</summary>
/// <remarks>
/// Coordinates are grid units relative to the variant's column count.
/// </remarks>
public sealed record DeckButton
{
    /// <summary>Stable identifier.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>Kind id (<see cref="CommandDeckKind"/>).</summary>
    public string Kind { get; init; } = "";

    /// <summary>Kind-specific target, or null.</summary>
    public string? Target { get; init; }

    /// <summary>Label override, or null for the kind default.</summary>
    public string? Label { get; init; }

    /// <summary>Optional background hint.</summary>
    public string? Color { get; init; }

    /// <summary>Optional dingbat/mark.</summary>
    public string? Icon { get; init; }

    /// <summary>Preview override, or null for the kind default.</summary>
    public bool? Preview { get; init; }

    /// <summary>Column (0-based, grid units).</summary>
    public int X { get; init; }

    /// <summary>Row.</summary>
    public int Y { get; init; }

    /// <summary>Width in grid units.</summary>
    public int W { get; init; } = 1;

    /// <summary>Height in grid units.</summary>
    public int H { get; init; } = 1;

    /// <summary>A button of the kind's minimum span at the given position.</summary>
    public static DeckButton Create(string kind, string? target = null, string? id = null,
        int x = 0, int y = 0, int w = 1, int h = 1)
    {
        // The requested span is only ever raised to the kind's minimum, never lowered; a kind with
        // minimum (2, 1) asked for w 1 gets W 2. Position is not checked here.
        var (minW, minH) = CommandDeckKind.MinSpan(kind);
        // A null id draws a fresh upper-case GUID, so repeated calls without an id never share
        // one.
        return new DeckButton
        {
            Id = id ?? Guid.NewGuid().ToString().ToUpperInvariant(),
            Kind = kind,
            Target = target,
            X = x,
            Y = y,
            W = Math.Max(minW, w),
            H = Math.Max(minH, h),
        };
    }

    /// <summary>The kind's minimum span.</summary>
    public (int W, int H) MinSpan => CommandDeckKind.MinSpan(Kind);

    /// <summary>Whether the preview draws, for kinds that support it.</summary>
    public bool ShowsPreview => CommandDeckKind.SupportsPreview(Kind)
        && (Preview ?? CommandDeckKind.PreviewByDefault(Kind));
}

/// <summary>
/// One variant's grid: its own column count and its own placements.
/// </summary>
/// <param name="Columns">Columns in this variant's grid.</param>
/// <param name="Buttons">Placed buttons.</param>
/// <param name="Customized">Whether the author has edited this variant.</param>
public sealed record DeckVariant(int Columns, IReadOnlyList<DeckButton> Buttons, bool Customized);
