using System.Collections.Generic;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One write to a BirdDog-class camera: an endpoint and the fields of its body.
/// </summary>
public sealed record BirdDogWrite(BirdDogEndpoint Endpoint, IReadOnlyDictionary<string, string> Fields);
