/*
 * Immutable record holding one verse's display text, reference, version and location.
 */
namespace PelvaLia.Core.Scripture;

public sealed record ScriptureVerseDisplay(
    string Reference,
    string Text,
    string Version,
    string BookAbbreviation,
    int Chapter,
    int Verse);
