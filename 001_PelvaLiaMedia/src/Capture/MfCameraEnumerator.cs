using PelvaLia.Core.Cameras;
using Windows.Devices.Enumeration;

namespace PelvaLia.Media.Capture;

/// <summary>A local video capture device: its stable id, display name, symbolic link (the device
/// interface path Media Foundation opens it by) and kind.</summary>
public sealed record MfCameraInfo(Guid Id, string Name, string SymbolicLink, LocalCameraType Type);

/// <summary>Lists the video capture devices Windows reports as enabled.</summary>
public static class MfCameraEnumerator
{
    public static List<MfCameraInfo> Enumerate()
    {
        var result = new List<MfCameraInfo>();
        try
        {
            var devices = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().GetAwaiter().GetResult();
            foreach (var d in devices)
            {
                if (!d.IsEnabled) continue;
                // The interface path is the identity, compared case-insensitively.
                var link = d.Id;
                result.Add(new MfCameraInfo(SourceIdentity.LocalCameraId(link.ToLowerInvariant()), d.Name, link,
                    LocalCameraClassifier.Classify(d.Name)));
            }
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or UnauthorizedAccessException
                                       or PlatformNotSupportedException or TypeInitializationException) { }
        return result;
    }
}
