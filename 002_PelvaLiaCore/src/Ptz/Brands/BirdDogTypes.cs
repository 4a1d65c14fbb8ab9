namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The BirdDog models, in the order <see cref="BirdDogModelInfo.Detect"/> tries them.</summary>
public enum BirdDogModel
{
    X1, X1Ultra, X4Ultra, X5Ultra, MakiUltra, Max,
    P100, P110, P120, Pf120,
    P200A2A3, P200A4A5, A200Gen1, A200Gen2, A300Gen1, A300Gen2,
    P240, P400, P4k,
}

/// <summary>The camera's REST endpoints; <see cref="BirdDogCamera.Path"/> gives each path.</summary>
public enum BirdDogEndpoint { About, Exposure, WhiteBalance, Picture, Advanced, Encode, Tally }

/// <summary>The frame-rate class a video format falls in.</summary>
public enum BirdDogFrameRate { F24, F50, F60 }

/// <summary>How a model drives its tally lamp.</summary>
public enum BirdDogTallyKind
{
    /// <summary>The encoder's tally mode switch.</summary>
    EncodeMode,
    /// <summary>An onboard lamp with its own state and idle colour.</summary>
    Onboard,
}

/// <summary>The panel's connection state.</summary>
public enum BirdDogLink { Probing, Connected, Failed }
