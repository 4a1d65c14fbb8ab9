using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>One grouped line of text recognized by OCR in a frame: the candidate strings with their
/// confidences, plus the line's pixel Box.</summary>
public sealed record OcrLine(IReadOnlyList<(string value, double conf)> Candidates, RectD Box);
