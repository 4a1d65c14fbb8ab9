using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Shell;

/// <summary>Finds an element's actual parent whatever container kind holds it — a Panel, a Border,
/// a ContentControl or ContentPresenter (which hold their child as CONTENT rather than as a Child),
/// or a Viewbox — and detaches the element from it.
/// `VisualTreeHelper.GetParent` is only the fallback: the logical parent is asked first, because the
/// visual parent is null while the tree has not finished being built.</summary>
public static class UiTree
{
    public static void Detach(UIElement element)
    {
        // The logical parent is asked first; a null parent, or a container not listed below,
        // leaves the element where it is without throwing.
        var parent = (element as FrameworkElement)?.Parent ?? VisualTreeHelper.GetParent(element);
        switch (parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            // The reference check clears the slot only when this element is what it holds, so a
            // stale parent never loses a different child.
            case Border { Child: var bordered } when ReferenceEquals(bordered, element):
                ((Border)parent).Child = null;
                break;
            case ContentControl { Content: var content } when ReferenceEquals(content, element):
                ((ContentControl)parent).Content = null;
                break;
            case ContentPresenter { Content: var present } when ReferenceEquals(present, element):
                ((ContentPresenter)parent).Content = null;
                break;
            case Viewbox { Child: var boxed } when ReferenceEquals(boxed, element):
                ((Viewbox)parent).Child = null;
                break;
        }
    }
}
