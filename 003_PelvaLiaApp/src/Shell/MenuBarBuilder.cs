/*
 * Turns the shared menu model into WinUI menu bar items for the view model's current effective
 * control level. Rebuild clears the bar and walks each top-level title, and Fill recurses through
 * the entries. For each entry kind Fill picks a native item and wires its click to the view
 * model's command router. Dynamic entries come from the window, recent-file, create or registered
 * builders and are spliced in through AddDynamic. Checked and enabled states are read once while
 * building, so the bar shows newer state only after another Rebuild. Stray separators, empty model
 * submenus and empty titles are pruned, so no dead rows remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;

using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Profiles;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>Builds the menu bar from the shared menu model, at the current control level.</summary>
public sealed class MenuBarBuilder
{
    private readonly ShellViewModel _vm;
    private readonly MenuBar _bar;
    /// <summary>
    /// Called on every language menu build, so the checked language follows the latest choice
    /// rather than the one at construction.
    /// </summary>
    private readonly Func<string> _currentLanguage;
    private readonly Action<string?> _setLanguage;

    // Alt access keys for the top-level titles.
    private static readonly Dictionary<string, string> AccessKeys = new()
    {
        ["menu.file"] = "F",
        ["menu.edit"] = "E",
        ["menu.live"] = "L",
        ["menu.create"] = "C",
        ["menu.setup"] = "S",
        ["menu.snapsuite"] = "N",
        ["menu.view"] = "V",
        ["menu.window"] = "W",
        ["menu.help"] = "H",
    };

    public MenuBarBuilder(ShellViewModel vm, MenuBar bar, Func<string> currentLanguage, Action<string?> setLanguage)
    {
        _vm = vm;
        _bar = bar;
        _currentLanguage = currentLanguage;
        _setLanguage = setLanguage;
    }

    public void Rebuild()
    {
        var level = _vm.Level.Effective;
        // Clearing first means every Rebuild replaces the whole bar; nothing built at an earlier
        // level survives.
        _bar.Items.Clear();
        foreach (var title in MenuModel.Bar)
        {
            if (!title.IsVisibleAt(level) || title.Children is null) continue;
            var native = new MenuBarItem { Title = L10n.Get(title.Title) };
            if (AccessKeys.TryGetValue(title.Id, out var accessKey)) native.AccessKey = accessKey;
            Fill(native.Items, title.Children, title, level);
            // An empty title shows nothing rather than a dead drop-down - reachable when EVERY
            // child is gated off at this level.
            if (native.Items.Count > 0) _bar.Items.Add(native);
        }
    }

    /// <summary>
    /// Adds the visible entries to into, recursing for submenus; parent is passed along only so
    /// Title can fill a "%@" placeholder.
    /// </summary>
    private void Fill(IList<MenuFlyoutItemBase> into, IReadOnlyList<MenuEntry> entries, MenuEntry parent, ControlLevel level)
    {
        foreach (var entry in entries)
        {
            if (!entry.IsVisibleAt(level)) continue;
            switch (entry.Kind)
            {
                // Together with the tail trim below, no group starts with, doubles or ends on a
                // divider: for [Separator, A, Separator, Separator, B hidden] only A remains.
                case MenuKind.Separator:
                    // A separator over an already-empty group reads as a stray divider: skip it.
                    if (into.Count > 0 && into[^1] is not MenuFlyoutSeparator)
                        into.Add(new MenuFlyoutSeparator());
                    break;
                case MenuKind.Toggle:
                    {
                        var toggle = new ToggleMenuFlyoutItem
                        {
                            Text = Title(entry, parent),
                            IsChecked = _vm.Router.IsChecked(entry.Id),
                            IsEnabled = _vm.Router.CanExecute(entry.Id),
                        };
                        Decorate(toggle, entry);
                        // The lambda captures this iteration's entry, so each item executes its
                        // own id through the router.
                        toggle.Click += (_, _) => _vm.Router.Execute(entry.Id);
                        into.Add(toggle);
                    }
                    break;
                case MenuKind.Radio:
                    {
                        // Radio rows get no Decorate call, so they show no shortcut text or
                        // tooltip; a missing group falls back to the empty group name.
                        var radio = new RadioMenuFlyoutItem
                        {
                            Text = Title(entry, parent),
                            GroupName = entry.Group ?? "",
                            IsChecked = _vm.Router.IsChecked(entry.Id),
                            IsEnabled = _vm.Router.CanExecute(entry.Id),
                        };
                        radio.Click += (_, _) => _vm.Router.Execute(entry.Id);
                        into.Add(radio);
                    }
                    break;
                // Uses L10n.Get directly instead of Title, so a "%@" placeholder in a header is
                // not filled.
                case MenuKind.Header:
                    // Non-clickable group title.
                    into.Add(new MenuFlyoutItem { Text = L10n.Get(entry.Title), IsEnabled = false, FontWeight = FontWeights.SemiBold });
                    break;
                case MenuKind.Submenu:
                    // A group with nothing to show renders as an empty drop-down - skip it whole.
                    var sub = new MenuFlyoutSubItem { Text = Title(entry, parent) };
                    // Null children are treated as an empty list, so such a submenu is dropped by
                    // the count check below.
                    Fill(sub.Items, entry.Children ?? Array.Empty<MenuEntry>(), entry, level);
                    if (sub.Items.Count > 0) into.Add(sub);
                    break;
                case MenuKind.Languages:
                    into.Add(LanguageMenu(entry));
                    break;
                case MenuKind.Dynamic:
                    // The checks run in order: window list, recent files, create menus, registered
                    // dynamic builders, then a disabled placeholder; an id matched earlier never
                    // reaches a later builder.
                    if (entry.Id == "window.list")
                    {
                        // One row per secondary window; clicking it brings that window forward.
                        foreach (var (title, activate) in SecondaryWindows.List())
                        {
                            var row = new MenuFlyoutItem { Text = title };
                            row.Click += (_, _) => activate();
                            into.Add(row);
                        }
                    }
                    else if (entry.Id == "file.openRecent")
                    {
                        into.Add(PelvaLia.App.Panels.Profiles.Registration.OpenRecent(_vm, Title(entry, parent)));
                    }
                    else if (CreateMenus.Handles(entry.Id))
                    {
                        var created = CreateMenus.Build(_vm, entry.Id);
                        if (created is not null) into.Add(created);
                    }
                    else if (_vm.DynamicMenus.IsRegistered(entry.Id))
                    {
                        // A null result from a registered builder adds nothing at all, not even
                        // the disabled placeholder.
                        var built = _vm.DynamicMenus.Build(entry.Id);
                        if (built is not null)
                        {
                            // Inline content splices its rows straight in; the rest nest under
                            // the entry's own title.
                            if (built.Inline) AddDynamic(into, built.Items);
                            else
                            {
                                var group = new MenuFlyoutSubItem { Text = built.Title ?? Title(entry, parent) };
                                AddDynamic(group.Items, built.Items);
                                // Unlike a model submenu, an empty non-inline group stays visible
                                // with a disabled "None" row.
                                if (group.Items.Count == 0) group.Items.Add(new MenuFlyoutItem { Text = L10n.Get("None"), IsEnabled = false });
                                into.Add(group);
                            }
                        }
                    }
                    else
                    {
                        // Nothing owns this entry right now: show it, disabled.
                        into.Add(new MenuFlyoutItem { Text = Title(entry, parent), IsEnabled = false });
                    }
                    break;
                default:
                    {
                        var item = new MenuFlyoutItem
                        {
                            Text = Title(entry, parent),
                            IsEnabled = _vm.Router.CanExecute(entry.Id),
                        };
                        Decorate(item, entry);
                        item.Click += (_, _) => _vm.Router.Execute(entry.Id);
                        into.Add(item);
                    }
                    break;
            }
        }
        // A separator before a section that turned out empty leaves a stray divider at the tail.
        while (into.Count > 0 && into[^1] is MenuFlyoutSeparator) into.RemoveAt(into.Count - 1);
    }

    /// <summary>Splices builder-supplied rows in.</summary>
    internal static void AddDynamic(IList<MenuFlyoutItemBase> into, IReadOnlyList<DynamicMenuItem> items)
    {
        // Follows Fill's separator rules, including the trailing trim, and recurses for nested
        // children. Unlike Fill, it keeps a submenu even when its children are empty, and it uses
        // titles and tooltips as given, without L10n.
        foreach (var item in items)
        {
            if (item.IsSeparator)
            {
                if (into.Count > 0 && into[^1] is not MenuFlyoutSeparator)
                    into.Add(new MenuFlyoutSeparator());
                continue;
            }

            MenuFlyoutItemBase menuItem;
            if (item.Children is { } children)
            {
                var sub = new MenuFlyoutSubItem { Text = item.Title, IsEnabled = item.Enabled };
                AddDynamic(sub.Items, children);
                menuItem = sub;
            }
            else
            {
                // A non-null Checked makes a check-box row, otherwise a plain row; either is
                // enabled only when Enabled is set and a Run action exists.
                if (item.Checked is { } on)
                {
                    var toggle = new ToggleMenuFlyoutItem
                    {
                        Text = item.Title,
                        IsChecked = on,
                        IsEnabled = item.Enabled && item.Run is not null,
                    };
                    // Copying Run to a local fixes the action at build time; the null-conditional
                    // invoke makes a click on an action-less row do nothing.
                    var run = item.Run;
                    toggle.Click += (_, _) => run?.Invoke();
                    menuItem = toggle;
                }
                else
                {
                    var plain = new MenuFlyoutItem
                    {
                        Text = item.Title,
                        IsEnabled = item.Enabled && item.Run is not null,
                    };
                    // A row with neither an action nor Enabled is drawn semi-bold, like the
                    // model's Header rows.
                    if (item.Run is null && !item.Enabled) plain.FontWeight = FontWeights.SemiBold;
                    var run = item.Run;
                    plain.Click += (_, _) => run?.Invoke();
                    menuItem = plain;
                }
            }
            if (item.Tooltip is not null) ToolTipService.SetToolTip(menuItem, item.Tooltip);
            into.Add(menuItem);
        }
        while (into.Count > 0 && into[^1] is MenuFlyoutSeparator) into.RemoveAt(into.Count - 1);
    }

    /// <summary>The title to print. A "%@" in the title takes the parent's localized title
    /// followed by " Pack".</summary>
    private static string Title(MenuEntry e, MenuEntry parent)
        => e.Title.Contains("%@", StringComparison.Ordinal) ? L10n.Get(e.Title, L10n.Get(parent.Title) + " Pack") : L10n.Get(e.Title);

    /// <summary>Shows the entry's shortcut text and its localized tooltip.</summary>
    private static void Decorate(MenuFlyoutItem item, MenuEntry e)
    {
        // The shortcut is only display text through KeyboardAcceleratorTextOverride; no keyboard
        // accelerator is registered here.
        if (e.Shortcut is { } key) item.KeyboardAcceleratorTextOverride = key.Display;
        if (e.Tooltip is not null) ToolTipService.SetToolTip(item, L10n.Get(e.Tooltip));
    }

    /// <summary>The Language menu, filled from the app's language list each time the bar is built.</summary>
    private MenuFlyoutSubItem LanguageMenu(MenuEntry e)
    {
        var menu = new MenuFlyoutSubItem { Text = L10n.Get(e.Title) };
        // Every radio in this menu shares the group name "language." plus the entry id, so picking
        // one unchecks the others.
        FillLanguages(menu.Items, $"language.{e.Id}", _currentLanguage(), _setLanguage);
        return menu;
    }

    /// <summary>The picker's items, callback shared with the toolbar's globe. Radio (not check-box):
    /// exactly one language is ever active.</summary>
    public static void FillLanguages(IList<MenuFlyoutItemBase> into, string group, string current, Action<string?> set)
    {
        // System Default is checked when current is null or empty, for example "", and picking it
        // passes null to set.
        var system = new RadioMenuFlyoutItem
        {
            Text = L10n.Get("System Default"),
            GroupName = group,
            IsChecked = string.IsNullOrEmpty(current),
        };
        system.Click += (_, _) => set(null);
        into.Add(system);
        into.Add(new MenuFlyoutSeparator());

        // Codes compare case-insensitively, so "de" matches a code "DE"; a non-empty current that
        // matches no code leaves every radio unchecked.
        foreach (var language in AppLanguages.All)
        {
            // Copied to a local so each click hands its own language code to set.
            var code = language.Code;
            var menuItem = new RadioMenuFlyoutItem
            {
                Text = language.NativeName,
                GroupName = group,
                IsChecked = string.Equals(current, code, StringComparison.OrdinalIgnoreCase),
            };
            menuItem.Click += (_, _) => set(code);
            into.Add(menuItem);
        }
    }

    /// <summary>The globe button's tooltip: the chosen language's native name, or
    /// "System Default" when no explicit choice is made.</summary>
    public static string LanguageTooltip(string current)
        => AppLanguages.All.FirstOrDefault(l => string.Equals(l.Code, current, StringComparison.OrdinalIgnoreCase))?.NativeName
            ?? L10n.Get("System Default");
}
