/*
 * Immutable data for one colour-correction slider, including its value formatted for display.
 */
namespace PelvaLia.Core.ViewModels.Scenes;

using System.Globalization;
using PelvaLia.Core;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

public sealed record ColorEffectRow(string Id, string Label, double Min, double Max, double Default, double Value)
{
    /// <summary>
    /// One decimal place with an invariant-culture '.' separator, so 1.06 shows as "1.1".
    /// </summary>
    public string ValueText => Value.ToString("0.0", CultureInfo.InvariantCulture);
}
