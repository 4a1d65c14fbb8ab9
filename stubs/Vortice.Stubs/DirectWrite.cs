// Stand-in for Vortice.DirectWrite (DirectWrite, the Windows text shaping and layout API): the types
// and members that 001_PelvaLiaMedia calls, in the real namespace. No font file is read: the system font
// collection is empty, and a text layout's metrics are estimated from the text and the font size (an
// average advance of 0.55 em, 0.6 em from bold up, lines 1.25 em high with the baseline 1 em down), as
// the Win2D stand-in estimates its text. Nothing wraps; lines break only at '\n'.
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

public enum FactoryType { Shared = 0, Isolated = 1 }
public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }
public enum FontStretch { Undefined = 0, UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3, SemiCondensed = 4, Normal = 5, SemiExpanded = 6, Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9 }
public enum WordWrapping { Wrap = 0, NoWrap = 1, EmergencyBreak = 2, WholeWord = 3, Character = 4 }

/// <summary>CSS-style weights, 1..999; any value in range is valid.</summary>
public enum FontWeight
{
    Thin = 100, ExtraLight = 200, Light = 300, SemiLight = 350, Normal = 400, Medium = 500,
    SemiBold = 600, Bold = 700, ExtraBold = 800, Black = 900, ExtraBlack = 950
}

/// <summary>OpenType feature tags, as the four tag characters read little-endian.</summary>
public enum FontFeatureTag
{
    TabularFigures = 0x6D756E74, // "tnum"
    ProportionalFigures = 0x6D756E70, // "pnum"
    Kerning = 0x6E72656B, // "kern"
}

public struct FontFeature
{
    public FontFeatureTag NameTag;
    public uint Parameter;
}

public struct TextRange
{
    public uint StartPosition;
    public uint Length;
    public TextRange(uint startPosition, uint length) { StartPosition = startPosition; Length = length; }
}

public struct LineMetrics
{
    public uint Length;
    public uint TrailingWhitespaceLength;
    public uint NewlineLength;
    public float Height;
    public float Baseline;
    public bool IsTrimmed;
}

public struct TextMetrics
{
    public float Left;
    public float Top;
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
    public float LayoutWidth;
    public float LayoutHeight;
    public uint MaxBidiReorderingDepth;
    public uint LineCount;
}

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType = FactoryType.Shared) where T : IDWriteFactory =>
        (T)new IDWriteFactory(0);
}

public class IDWriteFactory : ComObject
{
    public IDWriteFactory(nint nativePtr) : base(nativePtr) { }
    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates) => new(0);
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection,
        FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName) =>
        new(0) { FontWeight = fontWeight, FontSize = fontSize };
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat format, float maxWidth, float maxHeight) =>
        new IDWriteTextLayout1(0, text, format, maxWidth, maxHeight);
    public IDWriteTypography CreateTypography() => new(0);
}

public class IDWriteFontCollection : ComObject
{
    public IDWriteFontCollection(nint nativePtr) : base(nativePtr) { }
    /// <summary>No font is read here, so the collection is empty and every family is missing.</summary>
    public uint FontFamilyCount => 0;
    public bool FindFamilyName(string familyName, out uint index) { index = uint.MaxValue; return false; }
    public IDWriteFontFamily GetFontFamily(uint index) => throw new ArgumentOutOfRangeException(nameof(index));
}

public class IDWriteFontFamily : ComObject
{
    public IDWriteFontFamily(nint nativePtr) : base(nativePtr) { }
    public IDWriteLocalizedStrings FamilyNames => throw Native.Missing(nameof(FamilyNames));
}

public class IDWriteLocalizedStrings : ComObject
{
    public IDWriteLocalizedStrings(nint nativePtr) : base(nativePtr) { }
    public bool FindLocaleName(string localeName, out uint index) => throw Native.Missing(nameof(FindLocaleName));
    public string GetString(uint index) => throw Native.Missing(nameof(GetString));
}

public class IDWriteTypography : ComObject
{
    public IDWriteTypography(nint nativePtr) : base(nativePtr) { }
    private readonly List<FontFeature> _features = new();
    public void AddFontFeature(FontFeature fontFeature) => _features.Add(fontFeature);
}

public class IDWriteTextFormat : ComObject
{
    public IDWriteTextFormat(nint nativePtr) : base(nativePtr) { }
    public WordWrapping WordWrapping { get; set; }
    public FontWeight FontWeight { get; init; } = FontWeight.Normal;
    public float FontSize { get; init; }
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    private readonly string _text;
    private readonly float _maxWidth, _maxHeight;
    /// <summary>Extra advance per character, set by <see cref="IDWriteTextLayout1.SetCharacterSpacing"/>.</summary>
    protected float Spacing;

    public IDWriteTextLayout(nint nativePtr, string text, IDWriteTextFormat format, float maxWidth, float maxHeight)
        : base(nativePtr)
    {
        _text = text;
        _maxWidth = maxWidth;
        _maxHeight = maxHeight;
        FontSize = format.FontSize;
        FontWeight = format.FontWeight;
        WordWrapping = format.WordWrapping;
    }

    private float Advance => FontSize * (FontWeight >= FontWeight.Bold ? 0.6f : 0.55f) + Spacing;
    private string[] Lines => _text.Split('\n');

    public TextMetrics Metrics => new()
    {
        Width = Lines.Max(l => l.TrimEnd().Length) * Advance,
        WidthIncludingTrailingWhitespace = Lines.Max(l => l.Length) * Advance,
        Height = Lines.Length * FontSize * 1.25f,
        LayoutWidth = _maxWidth,
        LayoutHeight = _maxHeight,
        LineCount = (uint)Lines.Length,
    };

    /// <summary>An underline or a typography changes no metric here.</summary>
    public void SetUnderline(bool hasUnderline, TextRange textRange) { }
    public void SetTypography(IDWriteTypography typography, TextRange textRange) { }

    public void GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount)
    {
        var lines = Lines;
        actualLineCount = (uint)lines.Length;
        for (int i = 0; i < lines.Length && i < lineMetrics.Length; i++)
        {
            uint newline = i < lines.Length - 1 ? 1u : 0u;
            lineMetrics[i] = new LineMetrics
            {
                Length = (uint)lines[i].Length + newline,
                TrailingWhitespaceLength = (uint)(lines[i].Length - lines[i].TrimEnd().Length) + newline,
                NewlineLength = newline,
                Height = FontSize * 1.25f,
                Baseline = FontSize,
            };
        }
    }

    /// <summary>Every layout made here is an <see cref="IDWriteTextLayout1"/>, so the query answers this object;
    /// disposing it frees nothing here, so the layout stays usable.</summary>
    public new T? QueryInterfaceOrNull<T>() where T : ComObject => this as T;
}

public class IDWriteTextLayout1 : IDWriteTextLayout
{
    public IDWriteTextLayout1(nint nativePtr, string text, IDWriteTextFormat format, float maxWidth, float maxHeight)
        : base(nativePtr, text, format, maxWidth, maxHeight) { }
    public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange) =>
        Spacing = leadingSpacing + trailingSpacing;
}
