// Stand-in for Vortice.Direct2D1 (Direct2D, the Windows 2D renderer): the types and members that
// 001_PelvaLiaMedia calls, in the real namespace. Creating a factory throws PlatformNotSupportedException,
// so no instance of these wrappers exists in this build.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType { SingleThreaded = 0, MultiThreaded = 1 }
public enum DebugLevel { None = 0, Error = 1, Warning = 2, Information = 3 }
public enum TextAntialiasMode { Default = 0, ClearType = 1, Grayscale = 2, Aliased = 3 }
public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }
public enum FigureBegin { Filled = 0, Hollow = 1 }
public enum FigureEnd { Open = 0, Closed = 1 }
public enum SweepDirection { CounterClockwise = 0, Clockwise = 1 }
public enum ArcSize { Small = 0, Large = 1 }
public enum DashStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, Custom = 5 }
public enum InterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4, HighQualityCubic = 5 }
public enum DeviceContextOptions { None = 0, EnableMultithreadedOptimizations = 1 }

[Flags]
public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }
[Flags]
public enum DrawTextOptions { None = 0, NoSnap = 1, Clip = 2, EnableColorFont = 4, DisableColorBitmapSnapping = 8 }
[Flags]
public enum LayerOptions1 { None = 0, InitializeFromBackground = 1, IgnoreAlpha = 2 }

public struct BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;

    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions options)
    {
        PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; BitmapOptions = options;
    }
}

public struct ArcSegment
{
    public Vector2 Point;
    public Size Size;
    public float RotationAngle;
    public SweepDirection SweepDirection;
    public ArcSize ArcSize;
}

public struct GradientStop
{
    public float Position;
    public Color4 Color;
}

public struct LinearGradientBrushProperties
{
    public Vector2 StartPoint;
    public Vector2 EndPoint;
}

public struct RoundedRectangle
{
    public RawRectF Rect;
    public float RadiusX;
    public float RadiusY;
}

public struct StrokeStyleProperties
{
    public DashStyle DashStyle;
    public float MiterLimit;
    public float DashOffset;
}

public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public ID2D1Brush? OpacityBrush;
    public LayerOptions1 LayerOptions;
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType, DebugLevel debugLevel = DebugLevel.None)
        where T : ID2D1Factory => throw Native.Missing("D2D1CreateFactory");
}

public class ID2D1Resource : ComObject
{
    public ID2D1Resource(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Factory : ComObject
{
    public ID2D1Factory(nint nativePtr) : base(nativePtr) { }
    public ID2D1PathGeometry CreatePathGeometry() => throw Native.Missing(nameof(CreatePathGeometry));
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null) =>
        throw Native.Missing(nameof(CreateStrokeStyle));
}

public class ID2D1Factory1 : ID2D1Factory
{
    public ID2D1Factory1(nint nativePtr) : base(nativePtr) { }
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => throw Native.Missing(nameof(CreateDevice));
}

public class ID2D1Device : ID2D1Resource
{
    public ID2D1Device(nint nativePtr) : base(nativePtr) { }
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options = DeviceContextOptions.None) =>
        throw Native.Missing(nameof(CreateDeviceContext));
}

public class ID2D1Image : ID2D1Resource
{
    public ID2D1Image(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Bitmap : ID2D1Image
{
    public ID2D1Bitmap(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Bitmap1 : ID2D1Bitmap
{
    public ID2D1Bitmap1(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Brush : ID2D1Resource
{
    public ID2D1Brush(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1SolidColorBrush : ID2D1Brush
{
    public ID2D1SolidColorBrush(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1LinearGradientBrush : ID2D1Brush
{
    public ID2D1LinearGradientBrush(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1GradientStopCollection : ID2D1Resource
{
    public ID2D1GradientStopCollection(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1StrokeStyle : ID2D1Resource
{
    public ID2D1StrokeStyle(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Layer : ID2D1Resource
{
    public ID2D1Layer(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Geometry : ID2D1Resource
{
    public ID2D1Geometry(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1PathGeometry : ID2D1Geometry
{
    public ID2D1PathGeometry(nint nativePtr) : base(nativePtr) { }
    public ID2D1GeometrySink Open() => throw Native.Missing(nameof(Open));
}

public class ID2D1GeometrySink : ComObject
{
    public ID2D1GeometrySink(nint nativePtr) : base(nativePtr) { }
    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => throw Native.Missing(nameof(BeginFigure));
    public void AddLine(Vector2 point) => throw Native.Missing(nameof(AddLine));
    public void AddArc(ArcSegment arc) => throw Native.Missing(nameof(AddArc));
    public void EndFigure(FigureEnd figureEnd) => throw Native.Missing(nameof(EndFigure));
    public void Close() => throw Native.Missing(nameof(Close));
}

public class ID2D1DeviceContext : ID2D1Resource
{
    public ID2D1DeviceContext(nint nativePtr) : base(nativePtr) { }

    public TextAntialiasMode TextAntialiasMode
    {
        get => throw Native.Missing(nameof(TextAntialiasMode));
        set => throw Native.Missing(nameof(TextAntialiasMode));
    }
    public ID2D1Image? Target
    {
        get => throw Native.Missing(nameof(Target));
        set => throw Native.Missing(nameof(Target));
    }
    public Matrix3x2 Transform
    {
        get => throw Native.Missing(nameof(Transform));
        set => throw Native.Missing(nameof(Transform));
    }

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 properties) =>
        throw Native.Missing(nameof(CreateBitmapFromDxgiSurface));
    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 properties) =>
        throw Native.Missing(nameof(CreateBitmap));
    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => throw Native.Missing(nameof(CreateSolidColorBrush));
    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] stops) =>
        throw Native.Missing(nameof(CreateGradientStopCollection));
    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties,
        ID2D1GradientStopCollection stops) => throw Native.Missing(nameof(CreateLinearGradientBrush));

    public void BeginDraw() => throw Native.Missing(nameof(BeginDraw));
    public void EndDraw() => throw Native.Missing(nameof(EndDraw));
    public void Clear(Color4 color) => throw Native.Missing(nameof(Clear));
    public void FillRectangle(RawRectF rect, ID2D1Brush brush) => throw Native.Missing(nameof(FillRectangle));
    public void FillRoundedRectangle(RoundedRectangle rect, ID2D1Brush brush) => throw Native.Missing(nameof(FillRoundedRectangle));
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) => throw Native.Missing(nameof(FillGeometry));
    public void DrawRectangle(RawRectF rect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle) =>
        throw Native.Missing(nameof(DrawRectangle));
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle) =>
        throw Native.Missing(nameof(DrawGeometry));
    public void DrawTextLayout(Vector2 origin, IDWriteTextLayout layout, ID2D1Brush brush,
        DrawTextOptions options = DrawTextOptions.None) => throw Native.Missing(nameof(DrawTextLayout));
    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF? destination, float opacity, InterpolationMode mode,
        RawRectF? source, Matrix4x4? perspective) => throw Native.Missing(nameof(DrawBitmap));
    public void PushLayer(ref LayerParameters1 parameters, ID2D1Layer? layer) => throw Native.Missing(nameof(PushLayer));
    public void PopLayer() => throw Native.Missing(nameof(PopLayer));
    public void PushAxisAlignedClip(RawRectF clip, AntialiasMode mode) => throw Native.Missing(nameof(PushAxisAlignedClip));
    public void PopAxisAlignedClip() => throw Native.Missing(nameof(PopAxisAlignedClip));
}
