/*
 * Lists the displays a video source provider reports, marks each against the hidden and active
 * capture id sets kept in app settings, and changes those sets when a display is added, stopped or
 * hidden. The provider is fetched through the delegate on every use and may be null, and every
 * list, count and text is rebuilt on each read. Each change invokes the changed callback after
 * settings are updated.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cameras;

public sealed record ScreenSourceRow(
    Guid Id, string Name, string KindText, bool IsHidden, bool IsActive, bool IsCapturing)
{
    public string BadgeText => IsHidden ? L10n.Get("Hidden") : IsActive ? L10n.Get("Active") : "";
}

public sealed class ScreenSourcesViewModel
{
    private readonly Func<IVideoSourceProvider?> _provider;
    private readonly AppSettings _settings;
    private readonly Action _changed;

    public ScreenSourcesViewModel(Func<IVideoSourceProvider?> provider, AppSettings settings, Action changed)
    {
        _provider = provider; _settings = settings; _changed = changed;
    }

    public ScreenSourcesViewModel(Studio studio)
        : this(() => studio.Sources, studio.Settings, studio.SettingsChanged)
    {
    }

    /// <summary>
    /// A null provider gives an empty list. Rows are sorted by name ignoring case in the current
    /// culture, and a row counts as capturing when the provider currently holds a source for that
    /// id.
    /// </summary>
    public IReadOnlyList<ScreenSourceRow> All =>
        (_provider()?.Displays ?? Array.Empty<DiscoveredDisplay>())
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(d => new ScreenSourceRow(
                d.Id, d.Name, L10n.Get("Display"),
                _settings.HiddenScreenCaptureIds.Contains(d.Id),
                _settings.ActiveScreenCaptureIds.Contains(d.Id),
                _provider()?.GetSource(d.Id) != null))
            .ToList();

    public IReadOnlyList<ScreenSourceRow> Added => All.Where(r => r.IsActive && !r.IsHidden).ToList();
    public int HiddenCount => All.Count(r => r.IsHidden);

    public string Summary
    {
        get
        {
            int added = Added.Count;
            string text = added == 0 ? L10n.Get("None added") : L10n.Get("%lld added", added);
            // With two added and one hidden rows this reads as the localized "2 added · 1 hidden";
            // the hidden part is dropped when the hidden count is zero.
            return HiddenCount > 0 ? $"{text} · {L10n.Get("%lld hidden", HiddenCount)}" : text;
        }
    }

    public string AddTooltip => HiddenCount > 0
        ? L10n.Get("Add a display or window, or restore a hidden one")
        : L10n.Get("Add a display or window");

    public void Refresh() => (_provider() as ISourceRefresh)?.RefreshDisplays();

    public bool Add(Guid id)
    {
        var provider = _provider();
        // With no provider or an id not among its displays, this returns false before settings are
        // touched.
        if (provider == null || provider.Displays.All(d => d.Id != id)) return false;
        _settings.HiddenScreenCaptureIds.Remove(id);
        if (!_settings.ActiveScreenCaptureIds.Contains(id)) _settings.ActiveScreenCaptureIds.Add(id);
        // Capture starts only when the provider has no source for the id, so a repeated Add does
        // not start it again.
        if (provider.GetSource(id) == null) provider.StartDisplay(id);
        _changed();
        return true;
    }
    public void Start(Guid id) => Add(id);

    public void Stop(Guid id)
    {
        _provider()?.Stop(id);
        _settings.ActiveScreenCaptureIds.Remove(id);
        _changed();
    }

    /// <summary>
    /// Unlike Stop, this also records the id as hidden; a later Add removes it from the hidden set
    /// again.
    /// </summary>
    public void Hide(Guid id)
    {
        _provider()?.Stop(id);
        _settings.ActiveScreenCaptureIds.Remove(id);
        if (!_settings.HiddenScreenCaptureIds.Contains(id)) _settings.HiddenScreenCaptureIds.Add(id);
        _changed();
    }
}
