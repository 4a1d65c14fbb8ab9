using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using Windows.System;

namespace PelvaLia.App.Panels.Settings
{
  /// <summary>
  ///   The General preferences body, hosted by the settings window -- not a window
  ///   of its own.
  ///
  ///   Staleness: this pane reads settings when it is built and writes them as they
  ///   change. It rebuilds when the control level changes; other settings edited
  ///   elsewhere while it is open are not reflected here.
  /// </summary>
  public sealed class GeneralSettingsPane : UserControl
  {
    private readonly ShellViewModel _shell;
    private readonly GeneralSettingsViewModel _vm;
    private readonly StackPanel _body = Kit.VStack(16);
    private string _unlockError = "";

    public GeneralSettingsPane(ShellViewModel shell)
    {
      _shell = shell;
      _vm = new GeneralSettingsViewModel(shell.Studio, shell.Level);

      _body.Padding = new Thickness(16);
      Content = RecordingUi.Scroll(_body);
      Rebuild();

      // The level can be changed elsewhere, so rebuild when it does.
      var queue = DispatcherQueue;
      // The queue is captured here, on the UI thread, because Changed can be raised from
      // elsewhere; Rebuild is posted to this queue rather than run inside the handler.
      void OnLevelChanged() => RecordingUi.Post(queue, Rebuild);
      shell.Level.Changed += OnLevelChanged;
      // Without this, the shell's event would keep a closed pane alive and still rebuilding.
      Unloaded += (_, _) => shell.Level.Changed -= OnLevelChanged;
    }

    private ControlLevel Level => _shell.Level.Effective;

    /// <summary>Rebuilds every section from the General model.</summary>
    private void Rebuild()
    {
      // Everything is rebuilt from scratch, so text typed but not saved, such as a passcode, is
      // dropped.
      _body.Children.Clear();
      // Hub sections are filtered by the effective level on each rebuild, then split at Order 100:
      // a section with Order 99 goes before Appearance, and one with Order 100 goes after
      // Language.
      var sections = GeneralSettingsHub.All().Where(Visible).ToList();
      // Build runs on every rebuild, so a section gets fresh controls and reads the shell anew
      // each time.
      foreach (var s in sections.Where(s => s.Order < 100)) _body.Children.Add(s.Build(_shell));
      _body.Children.Add(Appearance());
      if (_vm.IsMore) _body.Children.Add(Layout());
      _body.Children.Add(Behavior());
      if (_vm.IsMore) _body.Children.Add(Workspace());
      _body.Children.Add(Alerts());
      _body.Children.Add(Interface());
      _body.Children.Add(Language());
      foreach (var s in sections.Where(s => s.Order >= 100)) _body.Children.Add(s.Build(_shell));
    }

    private UIElement Appearance() =>
      RecordingUi.Group(L10n.Get("Appearance"),
        Kit.Segmented(_vm.Appearances, _vm.Appearance, GeneralSettingsViewModel.AppearanceName,
          a => _vm.Appearance = a));

    private UIElement Layout() =>
      RecordingUi.Group(L10n.Get("Layout"),
        Kit.Row(L10n.Get("Window Layout"),
          Kit.Combo(_vm.Layouts, _vm.Layout, GeneralSettingsViewModel.LayoutName, l => _vm.Layout = l)));

    /// <summary>SetLevel reports whether the level changed; if not, the picker is rebuilt to show the current one.</summary>
    private UIElement Behavior()
    {
      var rows = new List<UIElement>
      {
        Kit.Row(L10n.Get("Controls"),
          Kit.Segmented(_vm.Levels, _vm.Level, GeneralSettingsViewModel.LevelName,
            l => { if (!_vm.SetLevel(l)) Rebuild(); })),
        Kit.Caption(_vm.LevelCaption, 11, 0.7),
        // The consequence of the level, separate from what the level is.
        Kit.Caption(_vm.LevelNote),
      };

      if (_vm.IsLocked)
      {
        rows.Add(UnlockRow());
      }
      else
      {
        var lockToggle = Kit.Toggle(L10n.Get("Lock this profile to Basic"), _vm.LockToBasic, on =>
        { _vm.LockToBasic = on; Rebuild(); });
        lockToggle.IsEnabled = _vm.CanLock;
        rows.Add(lockToggle);

        var pass = new PasswordBox { PlaceholderText = _vm.PasscodePlaceholder, MaxWidth = 200 };
        var save = Kit.TextButton(L10n.Get("Save Passcode"),
          () => { _vm.SavePasscode(pass.Password); pass.Password = ""; Rebuild(); });
        // The button waits until there is something to save.
        save.IsEnabled = false;
        pass.PasswordChanged += (_, _) => save.IsEnabled = pass.Password.Length > 0;
        rows.Add(Kit.HStack(8, pass, save));
        rows.Add(Kit.Caption(_vm.LockHelp));
      }

      if (_vm.IsMore)
      {
        var number = new NumberBox { Value = _vm.CalloutLimit, Minimum = GeneralSettingsViewModel.CalloutLimitRange.Item1,
                                     Maximum = GeneralSettingsViewModel.CalloutLimitRange.Item2,
                                     SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, Width = 110 };
        var label = Kit.Label(_vm.CalloutLabel, 11, false, 0.8);
        // A cleared box reports NaN, which is ignored and keeps the last value. Fractions
        // truncate, so 7.9 becomes 7. The label is updated in place instead of rebuilding, so the
        // box keeps focus while editing.
        number.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) { _vm.CalloutLimit = (int)e.NewValue; label.Text = _vm.CalloutLabel; } };
        rows.Add(Kit.HStack(8, number, label));
      }

      rows.Add(Kit.Row(L10n.Get("Show Tips"),
        Kit.Combo(_vm.TipFrequencies, _vm.Tips, GeneralSettingsViewModel.TipFrequencyName,
          f => _vm.Tips = f)));
      rows.Add(Kit.Caption(_vm.TipsCaption));
      return RecordingUi.Group(L10n.Get("Behavior"), [.. rows]);
    }

    /// <summary>The passcode gate shown in place of the lock controls.</summary>
    private UIElement UnlockRow()
    {
      var pass = new PasswordBox { PlaceholderText = L10n.Get("Passcode"), MaxWidth = 200 };
      // The error is kept in a field so it survives a rebuild caused by something else while the
      // gate is shown.
      var error = RecordingUi.Colored(_unlockError, "LiveBrush", 11, true);

      void TryUnlock()
      {
        if (_vm.Unlock(pass.Password))
        {
          // Cleared first so a later gate starts without the old message.
          _unlockError = "";
          Rebuild();
        }
        else
        {
          _unlockError = _vm.WrongPasscode;
          // On failure only the text changes; there is no rebuild, so the passcode box keeps what
          // was typed.
          error.Text = _unlockError;
        }
      }

      pass.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) TryUnlock(); };

      // Cancel just rebuilds, which discards the typed passcode.
      return SportsTile(Kit.VStack(6,
        Kit.Label(_vm.UnlockMessage, 11),
        Kit.HStack(8,
          pass,
          Kit.TextButton(L10n.Get("Unlock"), TryUnlock, true),
          Kit.TextButton(L10n.Get("Cancel"), Rebuild)),
        error));
    }

    /// <summary>A padded, rounded tile behind its content.</summary>
    private static UIElement SportsTile(UIElement child) =>
      new Border
      {
        Child = child,
        Padding = new Thickness(12, 8, 12, 8),
        CornerRadius = new CornerRadius(8),
        Background = RecordingUi.Brush("TileBrush"),
      };

    private UIElement Workspace() =>
      RecordingUi.Group(L10n.Get("Workspace"),
        Kit.Toggle(L10n.Get("Pause When Inactive"), _vm.PauseWhenInactive, on => _vm.PauseWhenInactive = on, L10n.Get("Pause When App Is Inactive")));

    private UIElement Alerts() =>
      RecordingUi.Group(L10n.Get("Notifications"),
        Kit.Toggle(L10n.Get("Flash Taskbar Icon When Something Needs You"), _vm.FlashTaskbar, on => _vm.FlashTaskbar = on),
        Kit.Toggle(L10n.Get("Show Notifications When Something Needs You"), _vm.Notifications, on => _vm.Notifications = on));

    private UIElement Interface()
    {
      var rows = new List<UIElement>
      {
        Kit.SliderRow(L10n.Get("Font Size"), GeneralSettingsViewModel.FontScaleRange.Item1,
          GeneralSettingsViewModel.FontScaleRange.Item2, GeneralSettingsViewModel.FontScaleRange.Item3, _vm.FontScale,
          v => _vm.FontScale = v, v => $"{v:0.0}×"),
        Kit.Toggle(L10n.Get("Show Tooltips"), _vm.ShowTooltips, on => { _vm.ShowTooltips = on; Rebuild(); }),
      };

      // A stored delay that is not one of the choices shows as the nearest one. With choices 500
      // and 1000, 700 shows as 500, and a tie goes to the earlier choice. Nothing is written until
      // a choice is picked. TooltipDelays must not be empty, or First throws.
      if (_vm.ShowTooltips)
        rows.Add(Kit.Row(L10n.Get("Tooltip Delay"),
          Kit.Combo(GeneralSettingsViewModel.TooltipDelays,
            GeneralSettingsViewModel.TooltipDelays.OrderBy(d => Math.Abs(d - _vm.TooltipDelay)).First(),
            GeneralSettingsViewModel.TooltipDelayLabel, d => _vm.TooltipDelay = d)));

      if (_vm.IsFull)
      {
        rows.Add(Kit.SliderRow(L10n.Get("Setup Checklist banner"), GeneralSettingsViewModel.BannerRange.Item1,
          GeneralSettingsViewModel.BannerRange.Item2, GeneralSettingsViewModel.BannerRange.Item3, _vm.BannerSeconds,
          v => _vm.BannerSeconds = v, v => $"{(int)v} s"));
        rows.Add(Kit.Caption(_vm.BannerHelp));

        var (cMin, cMax, cStep) = GeneralSettingsViewModel.ConfirmationRange;
        // Invariant culture keeps the decimal point, so 1.5 always reads "1.5", never "1,5".
        rows.Add(Kit.SliderRow(L10n.Get("Confirmations"), cMin, cMax, cStep, _vm.ConfirmationSeconds,
          v => _vm.ConfirmationSeconds = v,
          v => L10n.Get("%@ sec", v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))));
        rows.Add(Kit.Caption(L10n.Get("How long a confirmation such as \"Saved\" stays on screen.")));
      }

      return RecordingUi.Group(L10n.Get("Interface"), [.. rows]);
    }

    // The picker's rows are language codes, with null first meaning "System Default":
    // follow the OS. The native name is shown for each language, so a user stuck in a
    // wrong language can still find their own.
    private UIElement Language()
    {
      var host = AppHost.Instance;
      List<string?> codes = [null];   // null is "System Default"
      codes.AddRange(AppLanguages.All.Select(l => l.Code));

      // A stored code the app does not know has no row of its own, so it shows as the
      // system default.
      string? current = host.CurrentLanguage is { Length: > 0 } pref
          ? AppLanguages.Find(pref)?.Code
          : null;

      return RecordingUi.Group(L10n.Get("Language"),
        Kit.Row(L10n.Get("App Language"),
          Kit.Combo(codes, current, Name,
            code => host.SetLanguage(code), 220)));
    }

    /// <summary>The picker row: a language's own name in its own script, or "System Default".</summary>
    internal static string Name(string? code) =>
        code == null ? L10n.Get("System Default")
                     : AppLanguages.Find(code)?.NativeName ?? code;

    /// <summary>
    /// This relies on ControlLevel ordering: a section shows at its MinLevel and at every level
    /// above it.
    /// </summary>
    private bool Visible(GeneralSettingsHub.Section s) => Level >= s.MinLevel;
  }
}
