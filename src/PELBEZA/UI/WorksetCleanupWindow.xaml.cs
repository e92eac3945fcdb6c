/*
 * A WPF dialog that lists old worksets, lets the user tick the ones to delete and pick a leftovers
 * workset, then returns the choice through Rows, LeftoverName, UndoRun and DialogResult. Each
 * row's PropertyChanged and the combo's SelectionChanged call Refresh, which rebuilds the summary
 * and error text and decides whether OK is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    public partial class WorksetCleanupWindow : Window
    {
        private readonly List<OldWorksetRow> _rows;
        /// <summary>
        /// Stays false until the grid and combo are filled, so the SelectionChanged fired by
        /// preselecting the combo makes Refresh return early.
        /// </summary>
        private readonly bool _isInitialized;

        public List<OldWorksetRow> Rows => _rows;
        public string LeftoverName { get; private set; } = "";
        public bool UndoRun { get; private set; }

        /// <summary>
        /// Builds an empty dialog with fromRun true, so the Undo button shows and there is nothing
        /// to tick.
        /// </summary>
        public WorksetCleanupWindow()
            : this(new List<OldWorksetRow>(), new List<string>(), "", true)
        {
        }

        public WorksetCleanupWindow(List<OldWorksetRow> rows, List<string> kept, string suggestedLeftover,
                                    bool fromRun)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);

            if (fromRun)
            {
                UndoRunButton.Visibility = Visibility.Visible;
                IntroText.Text = "The new worksets are created and the elements are on them. These worksets are " +
                    "not in the package - tick the ones to delete. No element is ever deleted: anything still on " +
                    "a deleted workset moves to the leftovers workset below. Not what you expected? Undo the whole run.";
            }

            // A null list becomes empty, and each row is subscribed so any tick, from the grid or
            // the buttons, reruns Refresh.
            _rows = rows ?? new List<OldWorksetRow>();
            foreach (OldWorksetRow r in _rows)
                r.PropertyChanged += Row_PropertyChanged;
            OldGrid.ItemsSource = _rows;

            // The suggested leftover is preselected only when it appears in the kept names.
            List<string> sorted = (kept ?? new List<string>()).OrderBy(n => n).ToList();
            LeftoverCombo.ItemsSource = sorted;
            if (!string.IsNullOrEmpty(suggestedLeftover) && sorted.Contains(suggestedLeftover))
                LeftoverCombo.SelectedItem = suggestedLeftover;

            _isInitialized = true;
            // This is the first Refresh that actually runs, so the texts and OK state are right
            // before any user action.
            Refresh();
        }

        private void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected") Refresh();
        }

        private void LeftoverCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (!_isInitialized) return;

            var ticked = _rows.Where(r => r.IsSelected).ToList();
            int holding = ticked.Sum(r => r.Elements);
            // Counts every row, ticked or not: two ticked rows holding 3 and 0 elements plus one
            // undeletable row give "2 workset(s)... 3 element(s)... 1 cannot be deleted".
            int blocked = _rows.Count(r => !r.CanDelete);

            SummaryText.Text = ticked.Count == 0
                ? "Nothing ticked - nothing will be deleted."
                : ticked.Count.ToString() + " workset(s) will be deleted" +
                  (holding > 0
                      ? ", and " + holding.ToString("N0") + " element(s) still on them will move to the leftovers workset."
                      : ", all of them empty.") +
                  (blocked > 0 ? "  " + blocked.ToString() + " cannot be deleted (see Status)." : "");

            ErrorText.Text = holding > 0 && LeftoverCombo.SelectedItem == null
                ? "Pick a leftovers workset - the ticked worksets still hold elements." : "";

            // OK needs at least one tick and, whenever ticked worksets hold elements, a chosen
            // leftovers workset.
            OkButton.IsEnabled = ticked.Count > 0 && ErrorText.Text.Length == 0;
        }

        private void TickEmpty_Click(object sender, RoutedEventArgs e)
        {
            // Also unticks every non-empty row, not only ticks the empty ones.
            foreach (OldWorksetRow r in _rows) r.IsSelected = r.Elements == 0;
        }

        private void TickAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (OldWorksetRow r in _rows) r.IsSelected = true;
        }

        private void UntickAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (OldWorksetRow r in _rows) r.IsSelected = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Stays empty when nothing is picked, which Refresh allows only if the ticked worksets
            // hold no elements.
            LeftoverName = LeftoverCombo.SelectedItem as string ?? "";
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // cancel so the caller knows to undo the freshly-created package
        private void UndoRun_Click(object sender, RoutedEventArgs e)
        {
            // Set before closing so the caller can tell this apart from a plain Cancel, which also
            // returns false.
            UndoRun = true;
            DialogResult = false;
        }
    }
}
