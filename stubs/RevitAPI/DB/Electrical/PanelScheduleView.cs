// Stand-in for Revit's API (host not available here): a panel schedule view; its slots, spares, spaces and locks are kept in memory and its circuits are the document's ElectricalSystems fed by the panel.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public class PanelScheduleView : View
    {
        private const int LeftColumn = 1;
        private const int RightColumn = 3;

        private readonly PanelScheduleData _data;
        private readonly HashSet<int> _spares = new HashSet<int>();
        private readonly HashSet<int> _spaces = new HashSet<int>();
        private readonly HashSet<int> _locked = new HashSet<int>();
        private ElementId _panelId;

        /// <summary>Stand-in only: a schedule of the given panel element; add it with doc.AddElement.</summary>
        public PanelScheduleView(ElementId panelId, PanelScheduleData data = null)
        {
            _panelId = panelId ?? ElementId.InvalidElementId;
            _data = data ?? new PanelScheduleData();
        }

        public ElementId GetPanel() => _panelId;
        /// <summary>
        /// Always false in this stub, whereas in Revit this reports whether the view is a panel
        /// schedule template.
        /// </summary>
        public bool IsPanelScheduleTemplate() => false;

        /// <summary>The schedule's layout data (the same object, so a change to it shows here).</summary>
        public PanelScheduleData GetTableData() => _data;

        public void GetCellsBySlotNumber(int slotNumber, out IList<int> rowArr, out IList<int> colArr)
        {
            rowArr = new List<int>();
            colArr = new List<int>();
            if (!IsSlot(slotNumber)) return;
            CellOf(slotNumber, out int row, out int col);
            rowArr.Add(row);
            colArr.Add(col);
        }

        /// <summary>The circuit in the slot at the cell; invalid for an empty slot, a spare or a space.</summary>
        public ElementId GetCircuitIdByCell(int nRow, int nCol)
        {
            int slot = SlotOf(nRow, nCol);
            return slot > 0 ? CircuitAt(slot)?.Id ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
        }

        public bool IsSpare(int nRow, int nCol) => _spares.Contains(SlotOf(nRow, nCol));
        public bool IsSpace(int nRow, int nCol) => _spaces.Contains(SlotOf(nRow, nCol));
        public bool IsSlotLocked(int nRow, int nCol) => _locked.Contains(SlotOf(nRow, nCol));

        public void SetLockSlot(int nRow, int nCol, bool bLock)
        {
            int slot = RequireSlot(nRow, nCol);
            if (bLock) _locked.Add(slot); else _locked.Remove(slot);
        }

        public void AddSpare(int nRow, int nCol) => AddPlaceholder(_spares, nRow, nCol, "spare");
        public void AddSpace(int nRow, int nCol) => AddPlaceholder(_spaces, nRow, nCol, "space");
        public void RemoveSpare(int nRow, int nCol) => RemovePlaceholder(_spares, nRow, nCol, "spare");
        public void RemoveSpace(int nRow, int nCol) => RemovePlaceholder(_spaces, nRow, nCol, "space");

        /// <summary>Whether what sits in the moving slot can be moved so that it starts in the target slot:
        /// neither footprint locked, the new footprint inside the panel and free of anything else.</summary>
        public bool CanMoveSlotTo(int nMovingRow, int nMovingCol, int nTargetRow, int nTargetCol) =>
            PlanMove(SlotOf(nMovingRow, nMovingCol), SlotOf(nTargetRow, nTargetCol), out _, out _, out _);

        public void MoveSlotTo(int nMovingRow, int nMovingCol, int nTargetRow, int nTargetCol)
        {
            int from = SlotOf(nMovingRow, nMovingCol);
            int to = SlotOf(nTargetRow, nTargetCol);
            if (!PlanMove(from, to, out ElectricalSystem circuit, out HashSet<int> placeholders, out int newStart))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Slot " + from + " cannot be moved to slot " + to + ".");
            if (circuit != null)
            {
                circuit.StartSlot = newStart;
            }
            else
            {
                placeholders.Remove(from);
                placeholders.Add(newStart);
            }
        }

        // ---- slot layout ----

        private int NumberOfSlots => System.Math.Max(0, _data.NumberOfSlots);
        private int HalfSlots => (NumberOfSlots + 1) / 2;
        private bool IsSlot(int slot) => slot >= 1 && slot <= NumberOfSlots;
        private int Step => _data.PanelConfiguration == PanelConfiguration.TwoColumnsCircuitsAcross ? 2 : 1;

        private void CellOf(int slot, out int row, out int col)
        {
            switch (_data.PanelConfiguration)
            {
                case PanelConfiguration.OneColumn:
                    row = slot; col = LeftColumn; break;
                case PanelConfiguration.TwoColumnsCircuitsDown:
                    if (slot <= HalfSlots) { row = slot; col = LeftColumn; }
                    else { row = slot - HalfSlots; col = RightColumn; }
                    break;
                default:
                    row = (slot + 1) / 2; col = slot % 2 == 1 ? LeftColumn : RightColumn; break;
            }
        }

        /// <summary>The slot at a cell, or 0 when the cell holds no slot.</summary>
        private int SlotOf(int row, int col)
        {
            int slot;
            switch (_data.PanelConfiguration)
            {
                case PanelConfiguration.OneColumn:
                    slot = col == LeftColumn ? row : 0; break;
                case PanelConfiguration.TwoColumnsCircuitsDown:
                    slot = col == LeftColumn ? (row <= HalfSlots ? row : 0) : col == RightColumn ? row + HalfSlots : 0; break;
                default:
                    slot = col == LeftColumn ? 2 * row - 1 : col == RightColumn ? 2 * row : 0; break;
            }
            return row >= 1 && IsSlot(slot) ? slot : 0;
        }

        private int RequireSlot(int row, int col)
        {
            int slot = SlotOf(row, col);
            if (slot <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The cell (" + row + ", " + col + ") is not a slot of the panel schedule.");
            return slot;
        }

        /// <summary>The slots a circuit of the given poles uses from its start slot, or null if it does not fit.</summary>
        private List<int> Footprint(int start, int poles)
        {
            poles = System.Math.Max(1, poles);
            var slots = Enumerable.Range(0, poles).Select(k => start + k * Step).ToList();
            if (!slots.All(IsSlot)) return null;
            if (_data.PanelConfiguration == PanelConfiguration.TwoColumnsCircuitsDown && (start <= HalfSlots) != (slots.Last() <= HalfSlots)) return null;
            return slots;
        }

        // ---- occupants ----

        private IEnumerable<ElectricalSystem> Circuits() =>
            Document == null
                ? Enumerable.Empty<ElectricalSystem>()
                : new FilteredElementCollector(Document).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                    .Where(c => c.PanelId == _panelId && c.StartSlot > 0);

        private ElectricalSystem CircuitAt(int slot) =>
            Circuits().FirstOrDefault(c => (Footprint(c.StartSlot, c.PolesNumber) ?? new List<int> { c.StartSlot }).Contains(slot));

        private bool IsTaken(int slot, ElementId exceptCircuit, int exceptPlaceholder)
        {
            if (slot != exceptPlaceholder && (_spares.Contains(slot) || _spaces.Contains(slot))) return true;
            var circuit = CircuitAt(slot);
            return circuit != null && circuit.Id != exceptCircuit;
        }

        private bool PlanMove(int from, int to, out ElectricalSystem circuit, out HashSet<int> placeholders, out int newStart)
        {
            circuit = null; placeholders = null; newStart = 0;
            if (from <= 0 || to <= 0 || from == to) return false;
            List<int> oldFootprint, newFootprint;
            if (_spares.Contains(from) || _spaces.Contains(from))
            {
                placeholders = _spares.Contains(from) ? _spares : _spaces;
                newStart = to;
                oldFootprint = new List<int> { from };
                newFootprint = new List<int> { to };
            }
            else
            {
                circuit = CircuitAt(from);
                if (circuit == null) return false;
                oldFootprint = Footprint(circuit.StartSlot, circuit.PolesNumber) ?? new List<int> { circuit.StartSlot };
                newStart = to - oldFootprint.IndexOf(from) * Step;
                newFootprint = newStart >= 1 ? Footprint(newStart, circuit.PolesNumber) : null;
                if (newFootprint == null) return false;
            }
            if (oldFootprint.Any(_locked.Contains) || newFootprint.Any(_locked.Contains)) return false;
            var exceptCircuit = circuit?.Id ?? ElementId.InvalidElementId;
            int exceptPlaceholder = circuit == null ? from : 0;
            return newFootprint.All(s => !IsTaken(s, exceptCircuit, exceptPlaceholder));
        }

        private void AddPlaceholder(HashSet<int> set, int row, int col, string what)
        {
            int slot = RequireSlot(row, col);
            if (_locked.Contains(slot) || IsTaken(slot, ElementId.InvalidElementId, 0))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A " + what + " cannot be added to slot " + slot + ": it is locked or not empty.");
            set.Add(slot);
        }

        private void RemovePlaceholder(HashSet<int> set, int row, int col, string what)
        {
            int slot = RequireSlot(row, col);
            if (!set.Contains(slot))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Slot " + slot + " holds no " + what + ".");
            if (_locked.Contains(slot))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Slot " + slot + " is locked.");
            set.Remove(slot);
        }

        // ---- used by ElectricalSystem ----

        internal static PanelScheduleView ForPanel(Document document, ElementId panelId) =>
            document == null ? null
                : new FilteredElementCollector(document).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                    .FirstOrDefault(v => v._panelId == panelId);

        /// <summary>The slots of a circuit of the panel (a panel without a schedule counts as 42 slots, two columns across).</summary>
        internal static IList<int> FootprintOf(Document document, ElementId panelId, int start, int poles)
        {
            var view = ForPanel(document, panelId) ?? new PanelScheduleView(panelId);
            return view.Footprint(start, poles) ?? Enumerable.Range(0, System.Math.Max(1, poles)).Select(k => start + k * view.Step).ToList();
        }

        /// <summary>The lowest start slot where a circuit of the given poles fits, or 0 when the panel is full.</summary>
        internal static int FirstFreeStart(Document document, ElementId panelId, int poles, ElementId circuitId)
        {
            var view = ForPanel(document, panelId);
            if (view == null)
            {
                view = new PanelScheduleView(panelId);
                view.Document = document;
            }
            for (int start = 1; start <= view.NumberOfSlots; start++)
            {
                var footprint = view.Footprint(start, poles);
                if (footprint != null && footprint.All(s => !view._locked.Contains(s) && !view.IsTaken(s, circuitId, 0))) return start;
            }
            return 0;
        }
    }
}
