using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PELBEZA.UI
{
    /// <summary>
    /// One way to work every checkbox grid in the PELBEZA windows.
    /// </summary>
    /// <remarks>
    /// In a DataGrid a clicked checkbox only ever changes the ROW IT SITS IN — the
    /// selected rows around it are left alone, even though selection clearly does
    /// span them. Select a band of rows, click one box, and the run should follow.
    /// 
    /// This turns ONE box into the whole run:
    ///   - the clicked row carries the new value; the other selected rows are SET to
    ///     that same value, not toggled — so the run ends up uniform;
    ///   - holding Shift instead sets every row from the last clicked row (the anchor)
    ///     through the clicked one, in the order of the grid's source;
    ///   - a click that is not on a checkbox falls back to the grid's own behaviour
    ///     untouched.
    /// </remarks>
    internal static partial class GridCheckBoxes
    {
        /// <returns>true when the run was applied and the click is handled.</returns>
        public static bool Toggle<T>(DataGrid grid, MouseButtonEventArgs e,
            Func<T, bool> read, Action<T, bool> write, ref T anchor) where T : class
        {
            if (grid == null || e == null || read == null || write == null) return false;

            // Which row did the click land on — and was it on a checkbox at all? A click
            // on the ROW (name cell, blank space at the end of the row) has to keep its
            // normal selection behaviour, so only a checkbox click is taken over.
            CheckBox box = FindAncestorOrSelf<CheckBox>(e.OriginalSource as DependencyObject);
            if (box == null) return false;
            // Only checkboxes bound to a T row are taken over; any other checkbox keeps its
            // default behaviour.
            if (!(box.DataContext is T clicked)) return false;

            // The new value is the inverse of the clicked row alone, and other rows are set to it
            // whatever they held. Clicking an unticked row in a mixed band of three ticks all
            // three.
            bool target = !read(clicked);

            // The selected rows, and every row in the order of the grid's source.
            List<T> selected = grid.SelectedItems.Cast<object>().OfType<T>().ToList();
            List<T> ordered = (grid.ItemsSource?.Cast<object>().OfType<T>().ToList()) ?? new List<T>();

            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            int from = -1, to = -1;
            // A Shift-click on the anchor itself, or with no anchor yet, falls through to the
            // selection rule.
            if (shift && anchor != null && !ReferenceEquals(anchor, clicked))
            {
                from = ordered.IndexOf(anchor);
                to = ordered.IndexOf(clicked);
            }

            // If the anchor is no longer in the source, IndexOf gives -1 and the range is skipped.
            if (from >= 0 && to >= 0)
            {
                // Shift-click: set every row from the anchor to here.
                int lo = Math.Min(from, to);
                int hi = Math.Max(from, to);
                for (int i = lo; i <= hi; i++) write(ordered[i], target);
            }
            else if (selected.Count > 1 && selected.Contains(clicked))
            {
                // Plain click inside a selection: spread it to every selected row.
                foreach (T row in selected) write(row, target);
            }
            else
            {
                // A single selected row, or a click outside the selection, changes only the
                // clicked row.
                write(clicked, target);
            }

            // Every handled click moves the anchor, so the next Shift-click ranges from this one.
            anchor = clicked;
            e.Handled = true;
            return true;
        }
    }
}
