using System.Runtime.InteropServices;
using PelvaLia.Media.Capture;
using WinRT;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Hands a swap chain (or none, with 0) to a XAML SwapChainPanel through its
/// ISwapChainPanelNative::SetSwapChain. The panel is passed as object, so this part needs no UI
/// framework reference.
/// </summary>
internal static class SwapChainPanelBinding
{
    public static unsafe void Bind(object panel, nint swapChain, Guid panelNativeIid)
    {
        if (panel is not IWinRTObject winrt)
            throw new ArgumentException("The panel is not a XAML SwapChainPanel.", nameof(panel));
        Marshal.QueryInterface(winrt.NativeObject.ThisPtr, in panelNativeIid, out var native).ThrowIfFailed();
        try
        {
            // Slot 3, after IUnknown: SetSwapChain(IDXGISwapChain*).
            var set = (delegate* unmanaged[Stdcall]<nint, nint, int>)(*(*(void***)native + 3));
            set(native, swapChain).ThrowIfFailed();
        }
        finally { Marshal.Release(native); }
    }
}

public sealed partial class SwapChainPresenter
{
    private static void Bind(object panel, nint swapChain) =>
        SwapChainPanelBinding.Bind(panel, swapChain, SwapChainPanelNative);
}

public sealed partial class SwapChainPreviewFactory
{
    private static void Bind(object panel, nint swapChain) =>
        SwapChainPanelBinding.Bind(panel, swapChain, SwapChainPanelNative);
}
