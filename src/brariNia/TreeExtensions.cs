using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace brariNia;

public static class TreeExtensions
{
    /// <summary>The element itself and every element below it — logical children (available before the first
    /// layout pass) and visual children (template parts), each once.</summary>
    public static IEnumerable<DependencyObject> GetSelfAndAllDescendants(this DependencyObject root)
    {
        var seen = new HashSet<DependencyObject>();
        var todo = new Stack<DependencyObject>();
        todo.Push(root);
        while (todo.Count > 0)
        {
            var o = todo.Pop();
            if (!seen.Add(o)) continue;
            yield return o;
            var kids = LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>().ToList();
            if (o is Visual || o is Visual3D)
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(o); i < n; i++) kids.Add(VisualTreeHelper.GetChild(o, i));
            for (int i = kids.Count - 1; i >= 0; i--) todo.Push(kids[i]);
        }
    }
}
