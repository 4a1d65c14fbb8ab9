// Stand-in for LiveKit.Proto (the LiveKit client SDK's wire enums), which is not served here: the
// values 001_PelvaLiaMedia names, in the real namespace.
namespace LiveKit.Proto;

public enum TrackKind { KindUnknown = 0, KindAudio = 1, KindVideo = 2 }
public enum TrackSource { SourceUnknown = 0, Camera = 1, SourceMicrophone = 2, SourceScreenshare = 3, SourceScreenshareAudio = 4 }
public enum VideoBufferType { Rgba = 0, Abgr = 1, Argb = 2, Bgra = 3, Rgb24 = 4, I420 = 5, Nv12 = 10 }
public enum VideoRotation { _0 = 0, _90 = 1, _180 = 2, _270 = 3 }
public enum EncryptionType { None = 0, Gcm = 1, Custom = 2 }
public enum DisconnectReason { UnknownReason = 0, ClientInitiated = 1, ServerShutdown = 3 }
