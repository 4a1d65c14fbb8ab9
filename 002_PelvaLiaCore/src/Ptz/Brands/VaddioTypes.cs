namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Why a Vaddio command failed.</summary>
public enum VaddioErrorKind
{
    /// <summary>The camera asked for a login and none is set.</summary>
    NoLogin,
    /// <summary>The camera answered with an error.</summary>
    Rejected,
}

/// <summary>The Vaddio panel's connection state.</summary>
public enum VaddioLink { Connecting, Connected, NoLogin, Failed }
