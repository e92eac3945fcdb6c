using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PELBEZA.Models;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// The button. Type a few letters, run the tool.
    ///
    /// The list is worked out once when the window opens, and nothing here reaches a server.
    /// Nothing here may throw while it opens.
    /// </summary>
    public partial class ToolPaletteWindow : Window
    {
        private readonly List<ToolEntry> _all;
        private bool _isInitialized;
        public ToolEntry Chosen { get; private set; }

        public ToolPaletteWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            // The catalog is read into a list once, and every search filters that copy.
            _all = new List<ToolEntry>(ToolCatalog.ToolList);
            // Called directly because Search_Changed ignores changes until _isInitialized is set.
            Apply("");

            // Ready to type the moment it opens - the whole point is speed.
            Loaded += delegate { try { SearchBox.Focus(); } catch { } };
            _isInitialized = true;
        }

        private void Apply(string query)
        {
            List<ToolEntry> shown = _all.Where(t => t.Matches(query)).ToList();

            ToolList.ItemsSource = null;
            ToolList.ItemsSource = shown;
            // The first match is preselected so Enter runs it without touching the list.
            if (shown.Count > 0) ToolList.SelectedIndex = 0;

            CountText.Text = shown.Count == _all.Count
                ? _all.Count.ToString() + " tools"
                : shown.Count.ToString() + " of " + _all.Count.ToString() + " tools";

            // An empty result replaces the count with a hint to clear the box.
            if (shown.Count == 0)
                CountText.Text = "Nothing matches that. Clear the box to see all " + _all.Count.ToString() + ".";

            SearchHint.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;
            // Run is disabled when nothing matches. Choose also returns quietly when nothing is
            // selected.
            RunButton.IsEnabled = shown.Count > 0;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;   // fires while the window is being built, before the list exists
            Apply((SearchBox.Text ?? string.Empty).Trim());
        }

        private void Search_KeyDown(object sender, KeyEventArgs e)
        {
            // The arrow keys move through the list from the search box, wrapping at the ends.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                int count = ToolList.Items.Count;
                if (count > 0)
                {
                    int next = ToolList.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    // Wraps at both ends. With 5 items, Down from index 4 goes to 0, and Up from
                    // 0, or from no selection at -1, goes to 4.
                    ToolList.SelectedIndex = next < 0 ? count - 1 : (next >= count ? 0 : next);
                    ToolList.ScrollIntoView(ToolList.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                Choose();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // In a window shown with ShowDialog, setting DialogResult also closes it.
                DialogResult = false;
                e.Handled = true;
            }
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on the list and a double-click do the same thing.
            if (e.Key == Key.Enter) { Choose(); e.Handled = true; }
            else if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        }

        private void List_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            Choose();
        }

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            Choose();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Choose()
        {
            if (!(ToolList.SelectedItem is ToolEntry entry)) return;
            Chosen = entry;
            DialogResult = true;
        }
    }
}
