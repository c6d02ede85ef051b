using System.Windows;
using System.Windows.Media;

namespace IxroVio.Views;

/// <summary>Walks up from what was clicked, for the lists that pick only on a click inside a row.</summary>
public static class VisualTree
{
    /// <summary>
    /// The nearest <typeparamref name="T" /> at or above <paramref name="from" />, or null when there is
    /// none (a click on a scrollbar or empty list space). A run of text has no visual parent, so its
    /// logical one is taken.
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? from) where T : DependencyObject
    {
        while (from != null && from is not T)
            from = from is Visual ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from);
        return from as T;
    }
}
