using System.Linq;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Tilt-shift miniature look: blur away from the focus band and lift contrast in it.</summary>
public sealed record TiltShiftOp(double Focus, double Band, double Blur, double Pop) : EffectOp;
