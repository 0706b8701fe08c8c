/*
 * Reports whether a WPF element tree holds any HwndHost, checking the root itself, then walking
 * logical and visual children depth-first. The visited set stops elements reached through both
 * trees from being processed twice, and the search ends at the first hit.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FlightDeck;

internal static class NativeSurfacePolicy
{
    public static bool ContainsNativeSurface(DependencyObject root)
    {
        var pending = new Stack<DependencyObject>();
        var visited = new HashSet<DependencyObject>();
        pending.Push(root);
        while (pending.TryPop(out var item))
        {
            if (!visited.Add(item)) continue;
            if (item is HwndHost) return true;
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>())
                pending.Push(child);
            if (item is Visual)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
                    pending.Push(VisualTreeHelper.GetChild(item, i));
        }
        return false;
    }
}
