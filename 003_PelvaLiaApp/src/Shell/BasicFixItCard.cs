using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Shell;

/// <summary>
/// The big-button mode's Fix It card: the current problem in one sentence, its fix, its details, and a step to the
/// next problem when there are several. Hidden when there is nothing to fix or outside big-button mode.
/// </summary>
public sealed class BasicFixItCard : UserControl
{
    private readonly BasicFixItViewModel _vm;
    private readonly DispatcherQueueTimer _poll;

    public BasicFixItCard(ShellViewModel shell)
    {
        _vm = new BasicFixItViewModel(shell);
        _vm.Changed += () => DispatcherQueue.TryEnqueue(Render);
        // The problems are read from the studio's state, which has no single change event: it is re-read each second.
        _poll = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _poll.Interval = TimeSpan.FromSeconds(1);
        _poll.Tick += (_, _) => _vm.Refresh();
        Loaded += (_, _) => { _vm.Refresh(); _poll.Start(); };
        Unloaded += (_, _) => _poll.Stop();
        _vm.Refresh();
    }

    private void Render()
    {
        Visibility = _vm.Visible ? Visibility.Visible : Visibility.Collapsed;
        if (!_vm.Visible || _vm.Current is not { } problem)
        {
            Content = null;
            return;
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var fix = new Button
        {
            Content = problem.FixLabel ?? L10n.Get("Fix It"),
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        fix.Click += (_, _) => _vm.Fix();
        buttons.Children.Add(fix);
        if (_vm.HasDetails)
        {
            var details = new Button { Content = L10n.Get("Details") };
            details.Click += (_, _) => _vm.ShowDetails();
            buttons.Children.Add(details);
        }
        if (_vm.ShowsCounter)
        {
            var next = new Button { Content = L10n.Get("Next Problem") };
            next.Click += (_, _) => _vm.Next();
            buttons.Children.Add(next);
            buttons.Children.Add(new TextBlock { Text = _vm.Counter, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });
        }
        Content = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["StatusWarningBrush"],
            Background = (Brush)Application.Current.Resources["TileBrush"],
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = problem.Sentence, TextWrapping = TextWrapping.WrapWholeWords, FontWeight = FontWeights.SemiBold },
                    buttons,
                },
            },
        };
    }
}
