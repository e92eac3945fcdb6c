using System.Windows;
using System.Windows.Media;

namespace PELBEZA.UI
{
    internal static partial class GridCheckBoxes
    {
        /// <summary>The element itself or its nearest ancestor of type T, or null.</summary>
        internal static T FindAncestorOrSelf<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T found) return found;
                // Text elements (a Run inside a TextBlock) are not visuals, so they climb the
                // logical tree.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
