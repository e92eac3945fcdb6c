/*
 * A WPF dialog that holds a proposed circuit layout for one panel schedule in memory and turns it
 * into slot moves in the Revit model only when Apply is confirmed. LoadPanel reads a PanelModel
 * from the chosen schedule view and starts an Arrangement that matches it. Every edit (grid cell,
 * Move, Swap, Up/Down, Sort, Compact, Reset) changes or replaces _arrangement, then
 * SyncRowsFromArrangement copies the proposed start slots into the grid rows and RefreshPlan asks
 * ArrangementPlanner.PlanMoves whether the result can be applied. Apply plans again, asks for
 * confirmation, runs PanelScheduleTools.ApplyMovePlan, reports the result and reloads the panel
 * from the model. The _isInitialized flag keeps the event handlers quiet while the constructor
 * fills the controls and while the panel picker is reset in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PELBEZA.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElementPlacement;
using CadWallImport;
using Alignment;

namespace PELBEZA.UI
{
    /// <summary>
    /// "Panel Circuits" — a dialog for arranging the circuits of an electrical
    /// panel: reorder them, park spare slots at the bottom, move or swap a
    /// circuit into an exact slot.
    ///
    /// One panel is arranged at a time, chosen from a picker. Each circuit
    /// carries a "Slot" field you can type into; Move and Swap act on the
    /// circuit selected in the table. The plan re-renders as the current
    /// arrangement without touching the model — nothing is written until
    /// Apply, and Apply refuses to run if the plan has any problem left.
    /// </summary>
    public partial class PanelCircuitArrangerWindow : Window
    {
        /// <summary>
        /// Kept only to read the active view when choosing which schedule to open first.
        /// </summary>
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// Null when the window is built without a UIDocument; the constructor then loads no
        /// schedules and the grid stays empty.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Index-aligned with PanelPicker.Items, because LoadSchedules adds one picker entry per
        /// schedule in the same order, so a picker index is used directly as an index here.
        /// </summary>
        private List<PanelScheduleView> _schedules = new List<PanelScheduleView>();
        /// <summary>
        /// Schedule view whose panel is currently shown; Reload, Apply and Add Circuit all act on
        /// it.
        /// </summary>
        private PanelScheduleView _view;
        /// <summary>
        /// Snapshot of the panel as read from the model when it was loaded; it is not re-read until
        /// LoadPanel runs again.
        /// </summary>
        private PanelModel _panel;
        /// <summary>
        /// Proposed start slot for each item; Sort, Compact and Reset replace the whole object, so
        /// any manual edits made before them are discarded.
        /// </summary>
        private Arrangement _arrangement;
        /// <summary>
        /// Rebuilt as a new list by RebuildRows, but only updated in place by
        /// SyncRowsFromArrangement, which relies on the rows having the same keys as _panel.Items.
        /// </summary>
        private List<PanelCircuitRow> _rows = new List<PanelCircuitRow>();

        /// <summary>
        /// False during construction and while the picker is reset in code; the selection, text and
        /// cell-edit handlers return early while it is false.
        /// </summary>
        private bool _isInitialized;

        /// <summary>True when the window has closed because Pick was clicked.</summary>
        public bool PickRequested { get; private set; }

        /// <summary>Panel schedule to reopen when the picker is relaunched.</summary>
        public ElementId ReopenOnViewId { get; private set; }

        /// <summary>
        /// Passing null means there is no preferred schedule, so LoadSchedules falls back to the
        /// active view when it is a panel schedule.
        /// </summary>
        public PanelCircuitArrangerWindow(UIDocument uiDoc) : this(uiDoc, null) { }

        public PanelCircuitArrangerWindow(UIDocument uiDoc, ElementId reopenOnViewId)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uiDoc = uiDoc;
            _doc = uiDoc?.Document;

            // The order of these entries matters: SortButton_Click maps indices 1, 2 and 3 to sort
            // orders, and index 0 falls through to the default order.
            SortByPicker.Items.Add("Load name");
            SortByPicker.Items.Add("Circuit number");
            SortByPicker.Items.Add("Load classification");
            SortByPicker.Items.Add("Poles (largest first)");
            SortByPicker.SelectedIndex = 0;

            // Starts bound to an empty list; RebuildRows swaps in the real rows once a panel is
            // loaded.
            SlotsGrid.ItemsSource = _rows;

            if (_doc != null)
            {
                // Runs while _isInitialized is still false, so setting PanelPicker.SelectedIndex
                // inside it does not load a panel through the selection handler.
                LoadSchedules(reopenOnViewId);
            }

            _isInitialized = true;
        }

        // ── loading ─────────────────────────────────────────────────────────

        private void LoadSchedules(ElementId preferViewId)
        {
            // Entries are added to the picker in list order, which keeps picker indices and
            // _schedules indices the same.
            _schedules = PanelScheduleTools.GetPanelScheduleViews(_doc);
            PanelPicker.Items.Clear();
            foreach (PanelScheduleView s in _schedules)
            {
                PanelPicker.Items.Add(PanelScheduleTools.GetPanelScheduleSortName(s));
            }

            // With no schedules, no panel is loaded and _panel stays null, so the handlers that
            // check _panel return without doing anything.
            if (_schedules.Count == 0)
            {
                StatusText.Text = "This model has no panel schedules. Create one from "
                                  + "an electrical panel first.";
                ApplyButton.IsEnabled = false;
                return;
            }

            int pick = 0;
            // An explicit preferred view takes priority over the active view; if that view is not
            // found, pick stays 0 and the active view is not checked at all.
            if (preferViewId != null && preferViewId != ElementId.InvalidElementId)
            {
                int idx = _schedules.FindIndex(s => s.Id == preferViewId);
                if (idx >= 0) pick = idx;
            }
            else if (_uiDoc?.ActiveView is PanelScheduleView active)
            {
                int idx = _schedules.FindIndex(s => s.Id == active.Id);
                if (idx >= 0) pick = idx;
            }

            PanelPicker.SelectedIndex = pick;

            // The selection handler ignores changes made before the window is
            // initialized, so the first panel is loaded here.
            if (!_isInitialized)
            {
                LoadPanel(_schedules[pick]);
            }
        }

        /// <summary>
        /// Switching to a schedule throws away the current arrangement, because a new Arrangement
        /// is built from the freshly read model.
        /// </summary>
        private void LoadPanel(PanelScheduleView view)
        {
            _view = view;
            _panel = PanelScheduleTools.BuildPanelModel(_doc, view);
            _arrangement = new Arrangement(_panel);
            // Must run after _arrangement is set, because each row reads its proposed slot from
            // it.
            RebuildRows();

            // The count includes only Circuit occupants, so spares and other kinds of slot
            // occupant are left out of the circuit total.
            PanelInfoText.Text = _panel.NumberOfSlots + " slots · "
                                 + LayoutText(_panel.Layout) + " · "
                                 + _panel.Items.Count(i => i.Kind == SlotOccupant.Circuit)
                                 + " circuits";

            // Only the first read warning is shown; the message gives the total number.
            if (_panel.ReadWarnings.Count > 0)
            {
                StatusText.Text = "Loaded with " + _panel.ReadWarnings.Count
                                  + " warning(s): " + _panel.ReadWarnings[0];
            }
            else
            {
                StatusText.Text = "Loaded " + _panel.PanelName + ".";
            }

            // Enabled here and then possibly disabled again by RefreshPlan if the unchanged
            // arrangement already has problems.
            ApplyButton.IsEnabled = true;
            RefreshPlan();
        }

        /// <summary>
        /// Any layout other than the two named cases falls to the odd-left / even-right wording.
        /// </summary>
        private static string LayoutText(SlotLayout layout)
        {
            switch (layout)
            {
                case SlotLayout.OneColumn:
                    return "one column";
                case SlotLayout.TwoColumnsDown:
                    return "two columns, numbered down";
                default:
                    return "two columns, odd left / even right";
            }
        }

        /// <summary>
        /// Grid rows are listed in the order of each item's current slot in the model, not its
        /// proposed slot, so rows do not jump around while the arrangement is being edited.
        /// </summary>
        private void RebuildRows()
        {
            _rows = new List<PanelCircuitRow>();
            if (_panel == null)
            {
                SlotsGrid.ItemsSource = _rows;
                return;
            }

            foreach (PanelItem item in _panel.Items.OrderBy(i => i.CurrentStartSlot))
            {
                // For non-circuit items the load-name column shows the kind text, so spare and
                // space rows are not left blank.
                _rows.Add(new PanelCircuitRow
                {
                    Key = item.Key,
                    CurrentSlot = item.CurrentStartSlot,
                    ProposedSlot = _arrangement.StartSlotOf(item.Key),
                    Description = item.Describe(),
                    CircuitNumber = item.CircuitNumber,
                    LoadName = item.Kind == SlotOccupant.Circuit ? item.LoadName : item.KindText,
                    KindText = item.KindText,
                    Rating = item.Rating,
                    LoadText = item.LoadText,
                    LoadClassification = item.LoadClassification,
                    Locked = item.Locked
                });
            }

            // Clearing ItemsSource first forces the grid to drop its view of the old list and bind
            // to the new one.
            SlotsGrid.ItemsSource = null;
            SlotsGrid.ItemsSource = _rows;
        }

        /// <summary>
        /// Called after every change to the arrangement so that the grid and the plan text always
        /// reflect _arrangement.
        /// </summary>
        private void SyncRowsFromArrangement()
        {
            if (_panel == null || _arrangement == null) return;
            foreach (PanelCircuitRow row in _rows)
            {
                row.ProposedSlot = _arrangement.StartSlotOf(row.Key);
            }
            RefreshPlan();
        }

        /// <summary>
        /// Recomputes feasibility from scratch on each call; row statuses are cleared first so that
        /// old step texts do not remain.
        /// </summary>
        private void RefreshPlan()
        {
            if (_panel == null || _arrangement == null) return;

            foreach (PanelCircuitRow row in _rows)
            {
                row.Status = "";
            }

            MovePlan plan = ArrangementPlanner.PlanMoves(_panel, _arrangement);
            if (!plan.Ok)
            {
                // At most four problems are listed here, while the Apply path shows all of them;
                // Apply is disabled until the plan is feasible.
                PlanText.Text = "Cannot apply yet:" + Environment.NewLine + Environment.NewLine
                                + string.Join(Environment.NewLine + Environment.NewLine, plan.Problems.Take(4).ToArray());
                ApplyButton.IsEnabled = false;
                foreach (PanelCircuitRow row in _rows.Where(r => r.Moved))
                {
                    row.Status = "part of a blocked arrangement";
                }
                return;
            }

            // Apply stays enabled even with zero changes; ApplyButton_Click then reports that
            // there is nothing to apply.
            ApplyButton.IsEnabled = _panel.Items.Count > 0;

            // Counts items whose proposed slot differs from the current one. This can be lower
            // than plan.Moves.Count when parking moves are added; for example, 2 changed items
            // with 3 moves gives "2 circuits will move, in 3 steps."
            int count = _arrangement.ChangedItems().Count();
            if (count == 0)
            {
                PlanText.Text = "No changes yet.";
                return;
            }

            // ToDictionary throws if two items share a Key, so keys have to be unique within the
            // panel.
            var byKey = _panel.Items.ToDictionary(i => i.Key);
            foreach (PanelCircuitRow row in _rows)
            {
                if (row.Moved && byKey.TryGetValue(row.Key, out PanelItem item))
                {
                    row.Status = "slot " + item.CurrentStartSlot + " to " + row.ProposedSlot;
                }
            }

            string text = count + " circuit" + (count == 1 ? "" : "s") + " will move, in "
                          + plan.Moves.Count + " step" + (plan.Moves.Count == 1 ? "" : "s") + ".";
            if (plan.ParkingMoveCount > 0)
            {
                text += Environment.NewLine + Environment.NewLine
                        + plan.ParkingMoveCount + " of those are temporary moves used to "
                        + "free a slot. Revit cannot swap two circuits directly, so the "
                        + "tool routes them through an empty slot.";
            }
            if (plan.UsedSacrificialPlaceholder)
            {
                text += Environment.NewLine + Environment.NewLine + plan.SacrificeNote;
            }
            text += Environment.NewLine + Environment.NewLine
                    + "Circuit numbers are recomputed by Revit from the slot position, "
                    + "so " + count + " number(s) will change.";

            PlanText.Text = text;
        }

        // ── panel picking ───────────────────────────────────────────────────

        private void PanelPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            int idx = PanelPicker.SelectedIndex;
            if (idx < 0 || idx >= _schedules.Count) return;

            // When the user declines to discard, the picker is put back on the loaded view with
            // the flag cleared, so the change made in code does not re-enter this handler.
            if (HasPendingChanges() && !ConfirmDiscard())
            {
                _isInitialized = false;
                PanelPicker.SelectedIndex = _schedules.IndexOf(_view);
                _isInitialized = true;
                return;
            }
            LoadPanel(_schedules[idx]);
        }

        /// <summary>
        /// Pending means at least one item has a proposed slot that differs from the model; a null
        /// arrangement counts as no changes.
        /// </summary>
        private bool HasPendingChanges()
        {
            return _arrangement != null && _arrangement.ChangedItems().Any();
        }

        private bool ConfirmDiscard()
        {
            return MessageBox.Show(
                       "Discard the arrangement you have set up and load a different panel?",
                       "PELBEZA — Panel Circuit Arranger",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Re-reads the same schedule from the model, which also throws away the current
        /// arrangement after confirmation.
        /// </summary>
        private void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_view == null) return;
            if (HasPendingChanges() && !ConfirmDiscard())
            {
                return;
            }
            LoadPanel(_view);
        }

        // ── acting on selected circuits ─────────────────────────────────────

        private PanelCircuitRow SelectedRow()
        {
            return SlotsGrid.SelectedItem as PanelCircuitRow;
        }

        /// <summary>
        /// Accepts surrounding whitespace and only positive integers; for example, " 7 " gives 7
        /// and true, while "0" or "x" give false. No upper bound is checked here; CanPlace is left
        /// to judge the slot.
        /// </summary>
        private bool TargetSlot(out int slot)
        {
            slot = 0;
            return int.TryParse((TargetSlotBox.Text ?? "").Trim(), out slot) && slot > 0;
        }

        private void TargetSlotBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateMoveHint();
        }

        private void SlotsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateMoveHint();
        }

        /// <summary>
        /// Only gives feedback; it never changes the arrangement, and it reruns whenever the
        /// selection or the target text changes.
        /// </summary>
        private void UpdateMoveHint()
        {
            if (_panel == null) return;
            PanelCircuitRow row = SelectedRow();
            if (row == null)
            {
                MoveHintText.Text = "Select a row first.";
                return;
            }
            if (!TargetSlot(out int slot))
            {
                MoveHintText.Text = "Type the slot number to move it to.";
                return;
            }

            PanelItem item = _panel.Items.FirstOrDefault(i => i.Key == row.Key);
            if (item == null) return;

            // CanPlace checks the proposed arrangement, not the model, so a slot freed by an
            // earlier unapplied move counts as free here.
            if (_arrangement.CanPlace(item, slot, out string why))
            {
                MoveHintText.Text = "Slot " + slot + " is free. Move will place "
                                    + item.Describe() + " there.";
            }
            else
            {
                MoveHintText.Text = why + ". Use Swap to exchange the two.";
            }
        }

        /// <summary>
        /// Typing a number into the Slot column moves that circuit the same
        /// way the Move button does. The model is not touched until Apply.
        /// </summary>
        private void SlotsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored; only a committed edit can change the arrangement.
            if (!_isInitialized || e.EditAction != DataGridEditAction.Commit) return;
            if (!(e.Row?.Item is PanelCircuitRow row) || _panel == null || _arrangement == null) return;
            if (!(e.EditingElement is System.Windows.Controls.TextBox box)) return;

            // Non-numeric input puts the previous proposed slot back into the box so the row does
            // not keep the bad text.
            if (!int.TryParse((box.Text ?? "").Trim(), out int slot))
            {
                StatusText.Text = "Type a slot number.";
                box.Text = row.ProposedSlot.ToString();
                return;
            }
            // Retyping the current proposed slot is a no-op and sets no status.
            if (slot == row.ProposedSlot) return;

            PanelItem item = _panel.Items.FirstOrDefault(i => i.Key == row.Key);
            if (item == null) return;

            // Unlike TargetSlot, no positive-number check is made here, so zero or negative values
            // reach CanPlace directly.
            if (!_arrangement.CanPlace(item, slot, out string why))
            {
                StatusText.Text = why + ".";
                box.Text = row.ProposedSlot.ToString();
                return;
            }

            // The arrangement changes immediately; only the grid refresh is deferred.
            _arrangement.Place(item.Key, slot);

            // Refresh once the edit has committed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SyncRowsFromArrangement();
                StatusText.Text = item.Describe() + " will move to slot " + slot + ".";
            }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Same path as a cell edit, but the slot comes from TargetSlotBox and CanPlace failures
        /// are shown without reverting anything.
        /// </summary>
        private void MoveButton_Click(object sender, RoutedEventArgs e)
        {
            PanelCircuitRow row = SelectedRow();
            if (row == null)
            {
                StatusText.Text = "Select a circuit first.";
                return;
            }
            if (!TargetSlot(out int slot))
            {
                StatusText.Text = "Type a target slot number.";
                return;
            }

            PanelItem item = _panel.Items.FirstOrDefault(i => i.Key == row.Key);
            if (item == null) return;

            if (!_arrangement.CanPlace(item, slot, out string why))
            {
                StatusText.Text = why + ".";
                return;
            }

            _arrangement.Place(item.Key, slot);
            SyncRowsFromArrangement();
            StatusText.Text = item.Describe() + " will move to slot " + slot + ".";
        }

        /// <summary>
        /// Swap works on the proposed arrangement. The typed slot has to be occupied by a
        /// different, unlocked item with the same pole count as the selected one, so the two
        /// footprints can trade places.
        /// </summary>
        private void SwapButton_Click(object sender, RoutedEventArgs e)
        {
            PanelCircuitRow row = SelectedRow();
            if (row == null)
            {
                StatusText.Text = "Select a circuit first.";
                return;
            }
            if (!TargetSlot(out int slot))
            {
                StatusText.Text = "Type a target slot number.";
                return;
            }

            PanelItem a = _panel.Items.FirstOrDefault(i => i.Key == row.Key);
            if (a == null) return;
            // The lock is checked here because Swap bypasses CanPlace, which is where Move and
            // Nudge get their validation.
            if (a.Locked)
            {
                StatusText.Text = a.Describe() + " is locked in Revit.";
                return;
            }

            // Occupancy reflects the proposed layout, so it finds whatever the arrangement
            // currently puts at that slot, which is not always what the model holds.
            var occ = _arrangement.Occupancy();
            if (!occ.TryGetValue(slot, out PanelItem b))
            {
                StatusText.Text = "Slot " + slot + " is empty — use Move instead of Swap.";
                return;
            }
            if (b.Key == a.Key)
            {
                StatusText.Text = "That circuit is already there.";
                return;
            }
            if (b.Locked)
            {
                StatusText.Text = b.Describe() + " is locked in Revit.";
                return;
            }
            if (a.Poles != b.Poles)
            {
                StatusText.Text = "Cannot swap a " + a.Poles + "-pole with a " + b.Poles
                                  + "-pole — their footprints differ.";
                return;
            }

            // Both start slots are read before either Place call, because after the first call
            // StartSlotOf(a) would return slotOfB; for example, with a at 3 and b at 7, a goes to
            // 7 and b to 3.
            int slotOfA = _arrangement.StartSlotOf(a.Key);
            int slotOfB = _arrangement.StartSlotOf(b.Key);
            _arrangement.Place(a.Key, slotOfB);
            _arrangement.Place(b.Key, slotOfA);

            SyncRowsFromArrangement();
            StatusText.Text = "Swapped " + a.Describe() + " with " + b.Describe() + ".";
        }

        private void UpButton_Click(object sender, RoutedEventArgs e) => Nudge(-1);
        private void DownButton_Click(object sender, RoutedEventArgs e) => Nudge(1);

        /// <summary>
        /// Moves the selected circuit towards the top (direction -1) or the
        /// bottom (direction +1) of the panel, skipping occupied footprints.
        /// </summary>
        private void Nudge(int direction)
        {
            PanelCircuitRow row = SelectedRow();
            if (row == null)
            {
                StatusText.Text = "Select a circuit first.";
                return;
            }
            PanelItem item = _panel.Items.FirstOrDefault(i => i.Key == row.Key);
            if (item == null) return;
            // Locked items are refused before searching so that no candidate slot is tried for
            // them.
            if (item.Locked)
            {
                StatusText.Text = item.Describe() + " is locked in Revit.";
                return;
            }

            int current = _arrangement.StartSlotOf(item.Key);
            int step = _panel.PoleStep;

            int candidate = current + direction * step;
            // The loop ends at slot 1 or at NumberOfSlots, so the item never leaves the panel's
            // slot range.
            while (candidate >= 1 && candidate <= _panel.NumberOfSlots)
            {
                if (_arrangement.CanPlace(item, candidate, out _))
                {
                    _arrangement.Place(item.Key, candidate);
                    SyncRowsFromArrangement();
                    StatusText.Text = item.Describe() + " moved to slot "
                                      + candidate + ".";
                    return;
                }
                candidate += direction * step;
            }

            StatusText.Text = "No free slot " + (direction < 0 ? "above" : "below")
                              + " for " + item.Describe() + ".";
        }

        // ── arrangement playbooks and utilities ─────────────────────────────

        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds a whole new arrangement from the model, so manual edits made before sorting
            // are replaced.
            if (_panel == null) return;

            ArrangementPlanner.SortOrder key;
            switch (SortByPicker.SelectedIndex)
            {
                case 1:
                    key = ArrangementPlanner.SortOrder.ByCircuitNumber;
                    break;
                case 2:
                    key = ArrangementPlanner.SortOrder.ByClassification;
                    break;
                case 3:
                    key = ArrangementPlanner.SortOrder.PolesDescending;
                    break;
                default:
                    key = ArrangementPlanner.SortOrder.Default;
                    break;
            }

            // A checkbox in the indeterminate (null) state is treated as unchecked.
            _arrangement = ArrangementPlanner.BuildArrangement(_panel, key,
                                  SparesLastCheck.IsChecked.GetValueOrDefault(),
                                  DescendingCheck.IsChecked.GetValueOrDefault());
            SyncRowsFromArrangement();

            StatusText.Text = "Panel sorted. Review the target slots, then press Apply.";
        }

        private void CompactButton_Click(object sender, RoutedEventArgs e)
        {
            if (_panel == null) return;

            // Replaces the arrangement with one built by ArrangeBySlot, again discarding manual
            // edits.
            _arrangement = ArrangementPlanner.ArrangeBySlot(_panel);
            SyncRowsFromArrangement();

            StatusText.Text = "Gaps closed. Review the target slots, then press Apply.";
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (_panel == null) return;
            // Same starting arrangement as LoadPanel builds, but without re-reading the model.
            _arrangement = new Arrangement(_panel);
            SyncRowsFromArrangement();
            StatusText.Text = "Back to what the model holds.";
        }

        // ── applying ────────────────────────────────────────────────────────

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_panel == null || _view == null || _arrangement == null) return;

            // Plans again from the current state rather than relying on the last RefreshPlan, and
            // lists every problem instead of only the first four.
            MovePlan plan = ArrangementPlanner.PlanMoves(_panel, _arrangement);
            if (!plan.Ok)
            {
                MessageBox.Show(string.Join(Environment.NewLine + Environment.NewLine,
                                            plan.Problems.ToArray()),
                                "PELBEZA — cannot apply",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            if (plan.Moves.Count == 0)
            {
                StatusText.Text = "Nothing to apply — the arrangement matches the model.";
                return;
            }

            // The number of circuits that change slot; plan.Moves.Count can be larger because of
            // parking moves, so both numbers appear in the prompt.
            int circuitsMoving = _arrangement.ChangedItems().Count();
            string message = "Move " + circuitsMoving + " circuit(s) in " + _panel.PanelName + "?"
                             + Environment.NewLine + Environment.NewLine
                             + "This runs " + plan.Moves.Count + " slot move(s) and changes "
                             + circuitsMoving + " circuit number(s). Those numbers may already be "
                             + "on drawings and tags."
                             + Environment.NewLine + Environment.NewLine
                             + "The whole run is one undo step — press Ctrl+Z in Revit to take it back.";
            if (plan.UsedSacrificialPlaceholder)
            {
                message += Environment.NewLine + Environment.NewLine + plan.SacrificeNote;
            }

            if (MessageBox.Show(message,
                                "PELBEZA — Panel Circuit Arranger",
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            // Apply is disabled and the wait cursor is set so that the button cannot be pressed
            // again while the synchronous apply runs on the UI thread.
            ApplyButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;

            ApplyResult result;
            try
            {
                // The progress callback sets the status and then pumps the dispatcher at Render
                // priority, so each message is drawn even though the UI thread is busy with the
                // apply.
                result = PanelScheduleTools.ApplyMovePlan(_doc, _view, _panel, plan, msg =>
                {
                    StatusText.Text = msg;
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                });
            }
            catch (Exception ex)
            {
                // On an exception the cursor and the Apply button are restored and no report or
                // reload follows, so the grid keeps the unapplied arrangement.
                Mouse.OverrideCursor = null;
                ApplyButton.IsEnabled = true;
                Notifier.ShowError(
                    "Panel Circuits",
                    "The arrangement was rolled back — no circuit was moved.",
                    ex,
                    _doc);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // The report lists at most ten failures and ten Revit warnings, plus every note; the
            // status line shows only the summary.
            StatusText.Text = result.Summary();
            string report = result.Summary();
            if (result.Failures.Count > 0)
            {
                report += Environment.NewLine + Environment.NewLine + "Problems:" + Environment.NewLine
                          + string.Join(Environment.NewLine, result.Failures.Take(10).ToArray());
            }
            if (result.Warnings.Count > 0)
            {
                report += Environment.NewLine + Environment.NewLine + "Revit warnings:" + Environment.NewLine
                          + string.Join(Environment.NewLine, result.Warnings.Take(10).ToArray());
            }
            foreach (string note in result.Notes)
            {
                report += Environment.NewLine + Environment.NewLine + note;
            }

            // A warning icon is used when any move failed or the run was rolled back; otherwise an
            // information icon is used.
            MessageBox.Show(report,
                            "PELBEZA — Panel Circuit Arranger",
                            MessageBoxButton.OK,
                            result.Failed > 0 || result.RolledBack
                                ? MessageBoxImage.Warning
                                : MessageBoxImage.Information);

            // Reload from the model so the grid reflects reality.
            LoadPanel(_view);
            // Set after LoadPanel, so it overrides whatever enabled state RefreshPlan chose during
            // the reload.
            ApplyButton.IsEnabled = true;
        }

        /// <summary>
        /// Closes the window with PickRequested and ReopenOnViewId set, so the code that opened it
        /// can run element picking and then reopen on the same schedule through the constructor
        /// that takes a view id.
        /// </summary>
        private void AddCircuitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_view == null)
            {
                StatusText.Text = "Load a panel first.";
                return;
            }

            // Picking elements closes this window, so pending edits would be
            // lost without any warning. Ask first.
            if (HasPendingChanges()
                && MessageBox.Show(
                       "You have an arrangement set up that has not been applied."
                       + Environment.NewLine + Environment.NewLine
                       + "Picking elements closes this window, so those changes would be lost. Continue?",
                       "PELBEZA — Panel Circuit Arranger",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Both properties are set before Close so they can be read once the window has closed.
            PickRequested = true;
            ReopenOnViewId = _view.Id;
            Close();
        }

        /// <summary>
        /// Closes without asking about pending changes, and PickRequested stays false.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
