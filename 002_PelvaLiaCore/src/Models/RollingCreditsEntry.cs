using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Models;

/// <summary>Ported wholesale from SCORE.
/// The credits Broadcast columns are parsed space/pipe-separated from
/// EventLink (Q7), so these model structs exist but the parse is
/// intentionally NOT ported here (Q14: conservative pooling — see
/// docs/EventLink-API.md).</summary>
public sealed class RollingCreditsEntry
{
    /// <summary>
    /// Generated per instance, so an entry loaded without an id gets a new one on every load.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> GroupNames { get; set; } = new();
}

/// <summary>
/// A video panel in Credits v2's left/right two-column layout. Confirmed
/// by SCORE at x-ref (Q21, SCORE Archives/CreditsVideoPanel.swift). URL +
/// local-file only — no camera-feed variant. `Side` is kept as a plain
/// string ("left"/"right") so an unrecognized value still round-trips
/// verbatim instead of being silently dropped.
/// </summary>
public sealed class CreditsVideoPanel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Side { get; set; } = "left";
    public string? VideoPath { get; set; }
    /// <summary>
    /// Raw bytes, which System.Text.Json writes as a base64 string. Null when no bookmark has been
    /// stored.
    /// </summary>
    public byte[]? VideoBookmark { get; set; }
}

/// <summary>
/// A user-chosen music track for Credits v2's bed music. Confirmed by SCORE
/// at x-ref (Q21, SCORE Archives/CreditsMusicTrack.swift) — a separate,
/// generalized shape from the per-template fixed music track. `Id` is
/// stable — it's part of the persisted music array as-is.
/// </summary>
public sealed class CreditsMusicTrack
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// Null when only Path is known. Path itself defaults to empty rather than null.
    /// </summary>
    public byte[]? Bookmark { get; set; }
}
