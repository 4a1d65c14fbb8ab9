/*
 * Letterbox bar styles: none, blurred, or black.
 */
namespace PelvaLia.Core.Compositing;

public enum LetterboxStyle
{
    None,
    Blurred,
    Black,
}
