using System;

namespace PelvaLia.App.Panels.Settings;

/// <summary>Inline setup for elements built in one expression.</summary>
internal static class ElementExtensions
{
    /// <summary>Runs <paramref name="set"/> on the element and hands the same element back.</summary>
    public static T With<T>(this T element, Action<T> set)
    {
        set(element);
        return element;
    }
}
