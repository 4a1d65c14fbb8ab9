// Stand-in for Vortice.WIC (the Windows Imaging Component codecs): the types and members that
// 001_PelvaLiaMedia calls, in the real namespace. Creating the imaging factory throws
// PlatformNotSupportedException, so no decoder exists in this build.
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.WIC;

/// <summary>
/// Here the factory's methods and every member below throw from Native.Missing, where Vortice calls
/// into the native WIC component to open a decoder, create a converter or scaler, read a size or
/// copy pixels.
/// </summary>
public enum DecodeOptions { CacheOnDemand = 0, CacheOnLoad = 1 }
public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, Fant = 3, HighQualityCubic = 4 }

/// <summary>WIC pixel format GUIDs (GUID_WICPixelFormat*).</summary>
public static class PixelFormat
{
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}

public class IWICImagingFactory : ComObject
{
    /// <summary>Creates the WIC imaging factory (CLSID_WICImagingFactory); not available here.</summary>
    public IWICImagingFactory() : base(nint.Zero) => throw Native.Missing("WICImagingFactory");
    public IWICImagingFactory(nint nativePtr) : base(nativePtr) { }
    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess, DecodeOptions options) =>
        throw Native.Missing(nameof(CreateDecoderFromFileName));
    public IWICFormatConverter CreateFormatConverter() => throw Native.Missing(nameof(CreateFormatConverter));
    public IWICBitmapScaler CreateBitmapScaler() => throw Native.Missing(nameof(CreateBitmapScaler));
}

public class IWICBitmapDecoder : ComObject
{
    public IWICBitmapDecoder(nint nativePtr) : base(nativePtr) { }
    public IWICBitmapFrameDecode GetFrame(uint index) => throw Native.Missing(nameof(GetFrame));
}

public class IWICBitmapSource : ComObject
{
    public IWICBitmapSource(nint nativePtr) : base(nativePtr) { }
    public SizeI Size => throw Native.Missing(nameof(Size));
    public void CopyPixels(uint stride, byte[] buffer) => throw Native.Missing(nameof(CopyPixels));
}

public class IWICBitmapFrameDecode : IWICBitmapSource
{
    public IWICBitmapFrameDecode(nint nativePtr) : base(nativePtr) { }
}

public class IWICFormatConverter : IWICBitmapSource
{
    public IWICFormatConverter(nint nativePtr) : base(nativePtr) { }
    public void Initialize(IWICBitmapSource source, Guid destinationFormat) => throw Native.Missing(nameof(Initialize));
}

public class IWICBitmapScaler : IWICBitmapSource
{
    public IWICBitmapScaler(nint nativePtr) : base(nativePtr) { }
    public void Initialize(IWICBitmapSource source, uint width, uint height, BitmapInterpolationMode mode) =>
        throw Native.Missing(nameof(Initialize));
}
