namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Exposure modes of a JVC camera.</summary>
public enum JvcExposureMode { Auto, Manual, IrisPriority, ShutterPriority }

/// <summary>White-balance modes of a JVC camera.</summary>
public enum JvcWhiteBalanceMode { Auto, Indoor, Outdoor, OnePush, Manual }

/// <summary>The studio tally state.</summary>
public enum JvcTally { Off, Program, Preview }

/// <summary>Auto-tracking modes.</summary>
public enum JvcTrackingMode { Standard, Stage, Area, WideArea, FineAdjustment }

/// <summary>Why a JVC transaction failed.</summary>
public enum JvcErrorKind
{
    /// <summary>The camera answered 401.</summary>
    AuthFailed,
    /// <summary>The sign-in carried no session id.</summary>
    NoSession,
    /// <summary>The reply held no Response object.</summary>
    BadResponse,
}

/// <summary>The HTTP exchanges a <see cref="JvcCamera"/> makes.</summary>
public interface IJvcHttp
{
    Task<JvcHttpReply> GetAsync(string path, CancellationToken ct = default);
    Task<JvcHttpReply> PostJsonAsync(string path, byte[] body, CancellationToken ct = default);
}
