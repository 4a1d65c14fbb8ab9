// Stand-in for Vortice.DirectWrite (DirectWrite, the Windows text shaping and layout API): the types
// and members that 001_PelvaLiaMedia calls, in the real namespace. Creating a factory throws
// PlatformNotSupportedException, so no instance of these wrappers exists in this build.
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
        throw Native.Missing("DWriteCreateFactory");
}

public class IDWriteFactory : ComObject
{
    public IDWriteFactory(nint nativePtr) : base(nativePtr) { }
    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates) =>
        throw Native.Missing(nameof(GetSystemFontCollection));
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, IDWriteFontCollection? fontCollection,
        FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch, float fontSize, string localeName) =>
        throw Native.Missing(nameof(CreateTextFormat));
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat format, float maxWidth, float maxHeight) =>
        throw Native.Missing(nameof(CreateTextLayout));
    public IDWriteTypography CreateTypography() => throw Native.Missing(nameof(CreateTypography));
}

public class IDWriteFontCollection : ComObject
{
    public IDWriteFontCollection(nint nativePtr) : base(nativePtr) { }
    public uint FontFamilyCount => throw Native.Missing(nameof(FontFamilyCount));
    public bool FindFamilyName(string familyName, out uint index) => throw Native.Missing(nameof(FindFamilyName));
    public IDWriteFontFamily GetFontFamily(uint index) => throw Native.Missing(nameof(GetFontFamily));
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
    public void AddFontFeature(FontFeature fontFeature) => throw Native.Missing(nameof(AddFontFeature));
}

public class IDWriteTextFormat : ComObject
{
    public IDWriteTextFormat(nint nativePtr) : base(nativePtr) { }
    public WordWrapping WordWrapping
    {
        get => throw Native.Missing(nameof(WordWrapping));
        set => throw Native.Missing(nameof(WordWrapping));
    }
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    public IDWriteTextLayout(nint nativePtr) : base(nativePtr) { }
    public TextMetrics Metrics => throw Native.Missing(nameof(Metrics));
    public void SetUnderline(bool hasUnderline, TextRange textRange) => throw Native.Missing(nameof(SetUnderline));
    public void SetTypography(IDWriteTypography typography, TextRange textRange) => throw Native.Missing(nameof(SetTypography));
    public void GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount) => throw Native.Missing(nameof(GetLineMetrics));
}

public class IDWriteTextLayout1 : IDWriteTextLayout
{
    public IDWriteTextLayout1(nint nativePtr) : base(nativePtr) { }
    public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange) =>
        throw Native.Missing(nameof(SetCharacterSpacing));
}
