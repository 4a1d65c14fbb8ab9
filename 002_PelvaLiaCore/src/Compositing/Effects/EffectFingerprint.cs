using System;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// A colour cube as the raster a producer samples from, and the key that names it.
/// </summary>
public sealed record CubeRef(string Key, Func<ColorCube> Build);

/// <summary>
/// Something an effect does to the frame, in the closed set the writer knows how to draw.
/// </summary>
public abstract record EffectOp;

/// <summary>
/// The frame scaled about an anchor point, as a dolly zoom draws it.
/// </summary>
public sealed record DollyOp(double Scale, double AnchorX, double AnchorY) : EffectOp;
