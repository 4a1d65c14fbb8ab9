/*
 * Builds the global Live Captions settings pane from a view model over the studio, stacking its
 * title, explanation, vocabulary box and inheritance lines into one scrollable column; an optional
 * callback is subscribed to the view model's VocabularyChanged event.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Captions;

namespace PelvaLia.App.Panels.Captions;

/// <summary>
/// The global half of the Live Captions settings pane — vocabulary + explanations.
/// The language half lives in <see cref="LiveCaptionsEditorPane"/>.
/// </summary>
public sealed class LiveCaptionsSettingsPane :
    Microsoft.UI.Xaml.Controls.UserControl
{
    public LiveCaptionsSettingsPane(Studio studio,
                                    Action<string>? pushVocabulary = null)
    {
        LiveCaptionsGlobalSettingsViewModel vm = new(studio);

        // With no callback, nothing outside the view model is attached to VocabularyChanged here.
        if (pushVocabulary != null)
            vm.VocabularyChanged += pushVocabulary;

        StackPanel panel =
            Kit.VStack(spacing: 12);
        panel.Padding = new Thickness(16);

        panel.Children.Add(Kit.Label(vm.VocabularyTitle, 13, bold: true));
        panel.Children.Add(Kit.Caption(vm.Explanation, 11, 0.7));

        // The field starts from vm.Vocabulary, and the lambda writes edited text back to it.
        TextBox vocabulary = Kit.Field("", vm.Vocabulary,
            v => vm.Vocabulary = v, multiline: true);
        vocabulary.MinHeight = 180;
        panel.Children.Add(vocabulary);
        panel.Children.Add(Kit.Caption(vm.VocabularyCaption, 11, 0.7));

        panel.Children.Add(Kit.Divider());
        panel.Children.Add(Kit.Label(vm.InheritanceTitle, 13, bold: true));

        // Captions follow the view model's order; an empty list leaves only the title below the
        // divider.
        foreach (string line in vm.InheritanceLines)
            panel.Children.Add(Kit.Caption(line, 12, 0.8));

        // The ScrollViewer keeps the 180-high vocabulary box and every inheritance line reachable
        // when the pane is shorter than its content.
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }
}
