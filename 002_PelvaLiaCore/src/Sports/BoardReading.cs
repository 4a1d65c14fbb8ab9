namespace PelvaLia.Core.Sports;

/// <summary>One reading of one part of a board.</summary>
public sealed class BoardReading
{
    /// <summary>
    /// Chooses how Text is read: as a score, a clock or a lamp.
    /// </summary>
    public required BoardField Field { get; init; }

    /// <summary>What the writing said, as it was read.</summary>
    public required string Text { get; init; }

    /// <summary>The reading, when it was legible.</summary>
    public int? Number { get; set; }

    /// <summary>The clock value, in seconds, when the field is a clock.</summary>
    public double? Seconds { get; set; }

    /// <summary>Whether a lamp was lit, where the field is one — nothing was
    /// read from the writing at all.</summary>
    public bool? LampLit { get; init; }

    /// <summary>How bright the lamp was, 0–1, where the field is one.</summary>
    public double? Brightness { get; init; }

    /// <summary>How confidently the writing was read, 0–1.</summary>
    public double Confidence { get; init; }

    /// <summary>
    /// A lamp reading that sets neither Number nor Seconds is never parsed.
    /// </summary>
    public bool IsParsed => Number is not null || Seconds is not null;
}
