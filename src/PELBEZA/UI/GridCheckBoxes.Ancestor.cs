using System.Windows;
using System.Windows.Media;

namespace PELBEZA.UI
{
    internal static partial class GridCheckBoxes
    {
        /// <summary>
        /// The element itself or the nearest visual (or logical) parent of type T; null when none.
        /// </summary>
        internal static T FindAncestorOrSelf<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match) return match;
                DependencyObject parent = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current) : null;
                current = parent ?? LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
