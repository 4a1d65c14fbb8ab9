/*
 * Settings row models that hold no value of their own: each reads and writes its setting through
 * caller-supplied delegates, so a row always shows the backing setting's current value.
 */
namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>A labelled slider row (title + value readout + caption).</summary>
public sealed class SettingSlider
{
    public SettingSlider(string title, string caption, double min, double max, double step,
        Func<double> get, Action<double> set, Func<double, string> display)
    {
        Title = title; Caption = caption; Min = min; Max = max; Step = step;
        _get = get; _set = set; _display = display;
    }

    private readonly Func<double> _get;
    private readonly Action<double> _set;
    private readonly Func<double, string> _display;

    public string Title { get; }
    public string Caption { get; }
    public double Min { get; }
    public double Max { get; }
    public double Step { get; }
    /// <summary>
    /// Calls the getter on every read, so nothing is cached.
    /// </summary>
    public double Value => _get();
    /// <summary>
    /// Clamps to [Min, Max] before storing; for example, with Min 0 and Max 1, a value of 1.4
    /// stores 1. Step is not applied here.
    /// </summary>
    public void Set(double value) => _set(Math.Min(Max, Math.Max(Min, value)));
    public string Text(double value) => _display(value);
}

/// <summary>A labelled on/off setting.</summary>
public sealed record SettingToggle(string Title, string? Help, Func<bool> Get, Action<bool> Set);

/// <summary>A labelled picker over a fixed list.</summary>
public sealed record SettingChoice<T>(string Title, string? Caption, IReadOnlyList<T> Items,
    Func<T> Get, Action<T> Set, Func<T, string> Name);
