/*
 * Turns a Revit panel schedule view into a PanelModel of slots and the items that occupy them, and
 * writes changes back to that panel. BuildPanelModel reads the slot cells first and then
 * classifies each slot as spare, space or circuit, merging the slots of a multi-pole circuit into
 * one item. CreateCircuit and ApplyMovePlan each change the document inside their own transaction.
 * Both attach a FailureMessageCollector, which gathers Revit's warnings and error texts into the
 * returned result. Most Revit calls are wrapped so that one unreadable value becomes a default or
 * a warning instead of ending the read.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Reads a Revit PanelScheduleView and builds the editor's PanelModel view-model:
    /// slot occupancies plus each circuit already in the panel. Also creates circuits on a panel
    /// and applies move plans to its schedule.
    /// </summary>
    public static class PanelScheduleTools
    {
        /// <summary>
        /// Parameter id read by GetLoadText; it is used as given and its value is never checked
        /// here.
        /// </summary>
        static readonly BuiltInParameter LoadTextParameter = (BuiltInParameter)(-1140004);
        /// <summary>
        /// Parameter id read by GetRatingText, handled the same way as LoadTextParameter.
        /// </summary>
        static readonly BuiltInParameter RatingTextParameter = (BuiltInParameter)(-1140038);
        /// <summary>
        /// Fallback system type passed to ElectricalSystem.Create when GetCircuitSystemType finds
        /// no defined electrical connector type.
        /// </summary>
        static readonly ElectricalSystemType DefaultCircuitSystemType = (ElectricalSystemType)6;

        /// <summary>Non-template panel schedule views in the document.</summary>
        public static List<PanelScheduleView> GetPanelScheduleViews(Document doc)
        {
            // An empty list comes back for a null document, so callers can bind to the result
            // without a null check.
            var result = new List<PanelScheduleView>();
            if (doc == null) return result;
            foreach (PanelScheduleView v in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
            {
                bool isTemplate;
                // If the template check throws, the view is treated as a template and skipped, so
                // a view that can't be classified never shows up as a choice.
                try { isTemplate = v.IsPanelScheduleTemplate(); } catch { isTemplate = true; }
                if (isTemplate) continue;
                if (v.IsTemplate) continue; // view template object, not a real schedule
                result.Add(v);
            }
            // Names are compared case-insensitively, and the placeholder names from
            // GetPanelScheduleSortName sort alongside real names.
            return result.OrderBy(GetPanelScheduleSortName, System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Display name that never throws: "(none)" for a null view, and "(unnamed panel schedule)"
        /// when the name is empty or can't be read.
        /// </summary>
        public static string GetPanelScheduleSortName(PanelScheduleView v)
        {
            if (v == null) return "(none)";
            try { return string.IsNullOrEmpty(v.Name) ? "(unnamed panel schedule)" : v.Name; }
            catch { return "(unnamed panel schedule)"; }
        }

        /// <summary>Build the PanelModel for a given panel schedule view.</summary>
        public static PanelModel BuildPanelModel(Document doc, PanelScheduleView view)
        {
            // On any early return the caller gets this partly filled model, with whatever reasons
            // were gathered in ReadWarnings.
            PanelModel m = new PanelModel();
            if (doc == null || view == null) return m;
            m.ViewIdText = ElementSelection.ToIdText(view.Id);

            PanelScheduleData data = null;
            try { data = view.GetTableData(); }
            catch (System.Exception ex) { m.ReadWarnings.Add("PanelScheduleView.GetTableData failed: " + ex.Message); }
            // Without table data there is no slot count, so no slots or items can be read.
            if (data == null) return m;

            // If this read fails, NumberOfSlots keeps the model's default, which decides how many
            // slots the loop below asks for.
            try { m.NumberOfSlots = data.NumberOfSlots; } catch { }
            try { m.ScheduleType = data.ScheduleType.ToString(); } catch { m.ScheduleType = "Circuit"; }
            try { m.Layout = MapLayout(data.PanelConfiguration); } catch { m.Layout = SlotLayout.TwoColumnsAcross; }

            // Panel owner name.
            try
            {
                // GetPanel may return an id for a panel that isn't placed; GetElement then gives
                // null and the view's own name is used instead.
                Element panel = doc.GetElement(view.GetPanel());
                m.PanelName = panel != null ? panel.Name : GetPanelScheduleSortName(view);
            }
            catch { m.PanelName = GetPanelScheduleSortName(view); }

            // ---- collect the cells that form each slot. The first row/col listed per slot is not
            //      always the left column, so the LEFT SIDE is the side with a slot of
            //      column == min(Cols). All slots are read first, then sides are decided by the
            //      minimum column actually present. ----
            int minCol = int.MaxValue;
            // Slots whose cells can't be read are left out of this list. Slot numbers in m.Slots
            // can therefore have gaps, and later lookups by number must allow for that.
            var slotCells = new List<PanelSlot>();
            for (int n = 1; n <= m.NumberOfSlots; n++)
            {
                IList<int> cRows, cCols;
                try { view.GetCellsBySlotNumber(n, out cRows, out cCols); }
                catch (System.Exception ex)
                {
                    m.ReadWarnings.Add("GetCellsBySlotNumber failed for slot " + n + " (" + ex.GetType().Name + ") — slot skipped");
                    continue;
                }
                if (cRows == null || cCols == null || cRows.Count == 0 || cCols.Count == 0)
                {
                    m.ReadWarnings.Add("Slot " + n + " has no cells — on a split-bus (Siemens) board some slots only exist on one bus; slot skipped");
                    continue;
                }

                // Row and Col keep the first cell Revit lists for the slot. Every later per-slot
                // query (spare, space, circuit, lock), and TryGetCell during moves, uses this same
                // cell.
                PanelSlot ps = new PanelSlot { Number = n, Row = cRows[0], Col = cCols[0] };
                ps.Rows.AddRange(cRows);
                ps.Cols.AddRange(cCols);
                try { ps.Locked = view.IsSlotLocked(ps.Row, ps.Col); } catch { }
                slotCells.Add(ps);
                if (ps.Col < minCol) minCol = ps.Col;
            }
            // Example: with slots at columns 1 and 5, minCol is 1, so column-1 slots get Side 0
            // and column-5 slots get Side 1. In a single-column layout every slot gets Side 0.
            foreach (PanelSlot ps in slotCells) { ps.Side = ps.Col > minCol ? 1 : 0; m.Slots.Add(ps); }

            // For each slot, figure out what sits in it now.
            var circuitItems = new Dictionary<string, PanelItem>(); // key = "c" + circuit id
            foreach (PanelSlot ps in m.Slots)
            {
                // A failed query leaves the flag false, so a slot Revit can't describe falls
                // through to the circuit check or is left empty.
                bool spare = false, space = false;
                try { spare = view.IsSpare(ps.Row, ps.Col); } catch { }
                try { space = view.IsSpace(ps.Row, ps.Col); } catch { }

                // A slot that is neither spare, space nor circuited gets no item at all, and the
                // model treats it as empty.
                ElementId cid = ElementId.InvalidElementId;
                try { cid = view.GetCircuitIdByCell(ps.Row, ps.Col); } catch { }
                bool hasCircuit = cid != null && cid != ElementId.InvalidElementId;

                // Spare and space win over a circuit id reported for the same cell. When both
                // flags are set, the key and kind follow spare. Keys are "sp" or "pk" plus the
                // slot number, so they are unique per slot.
                if (spare || space)
                {
                    m.Items.Add(new PanelItem
                    {
                        Key = (spare ? "sp" : "pk") + ps.Number,
                        Kind = spare ? SlotOccupant.Spare : SlotOccupant.Space,
                        Poles = 1,
                        CurrentStartSlot = ps.Number,
                        Locked = ps.Locked,
                    });
                }
                else if (hasCircuit)
                {
                    // Each slot of a multi-pole circuit returns the same circuit id. The key folds
                    // them into one item, and the dictionary finds the item created by an earlier
                    // slot.
                    string key = "c" + ElementSelection.ToIdText(cid);
                    PanelItem existing;
                    if (circuitItems.TryGetValue(key, out existing))
                    {
                        // Slots are visited in ascending number, but the minimum is still kept.
                        // The start slot is the lowest slot seen, unless the circuit's own
                        // StartSlot overrode it below.
                        if (ps.Number < existing.CurrentStartSlot) existing.CurrentStartSlot = ps.Number;
                        if (ps.Locked) existing.Locked = true;
                    }
                    else
                    {
                        // The item is still created when the element isn't an ElectricalSystem; it
                        // then keeps one pole and empty texts.
                        ElectricalSystem circuit = doc.GetElement(cid) as ElectricalSystem;
                        PanelItem item = new PanelItem
                        {
                            Key = key,
                            Kind = SlotOccupant.Circuit,
                            CircuitIdText = ElementSelection.ToIdText(cid),
                            CurrentStartSlot = ps.Number,
                            Locked = ps.Locked,
                            Poles = 1,
                        };
                        if (circuit != null)
                        {
                            try { item.CircuitNumber = circuit.CircuitNumber ?? string.Empty; } catch { }
                            try { item.LoadName = circuit.LoadName ?? string.Empty; } catch { }
                            // Poles is at least 1, so a zero or negative pole count can't produce
                            // an empty footprint.
                            try { item.Poles = System.Math.Max(1, circuit.PolesNumber); } catch { }
                            try { item.LoadClassification = circuit.LoadClassifications ?? string.Empty; } catch { }
                            try { item.ApparentLoadVa = circuit.ApparentLoad; } catch { }
                            try { item.Rating = GetRatingText(circuit); } catch { }
                            try { item.LoadText = GetLoadText(circuit); } catch { }
                            // Revit's own start slot is preferred when positive, because it
                            // doesn't depend on which of the circuit's cells happened to be
                            // visited first.
                            try { if (circuit.StartSlot > 0) item.CurrentStartSlot = circuit.StartSlot; } catch { }
                        }
                        circuitItems[key] = item;
                        m.Items.Add(item);
                    }
                }
            }

            // A multi-pole item counts as locked when any slot of its footprint is locked.
            foreach (PanelItem it in m.Items.Where(i => i.Poles > 1))
            foreach (int s in m.Footprint(it.CurrentStartSlot, it.Poles))
            {
                // Footprint may give slot numbers that were skipped while reading, so SlotAt can
                // return null and is checked.
                PanelSlot cell = m.SlotAt(s);
                if (cell != null && cell.Locked)
                {
                    it.Locked = true;
                    // Breaks only out of the slot loop; checking then moves on to the next
                    // multi-pole item.
                    break;
                }
            }
            return m;
        }

        /// <summary>
        /// Only two configurations map explicitly; every other PanelConfiguration value becomes
        /// TwoColumnsAcross.
        /// </summary>
        static SlotLayout MapLayout(PanelConfiguration c)
        {
            switch (c)
            {
                case PanelConfiguration.OneColumn: return SlotLayout.OneColumn;
                case PanelConfiguration.TwoColumnsCircuitsDown: return SlotLayout.TwoColumnsDown;
                default: return SlotLayout.TwoColumnsAcross;
            }
        }

        /// <summary>
        /// Returns the parameter's display string, or an empty string if the parameter is missing,
        /// has no value or fails to format.
        /// </summary>
        static string GetLoadText(ElectricalSystem es)
        {
            Parameter p = es.get_Parameter(LoadTextParameter);
            if (p == null) return string.Empty;
            try { return p.AsValueString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Same pattern as GetLoadText, using the rating parameter id.
        /// </summary>
        static string GetRatingText(ElectricalSystem es)
        {
            Parameter p = es.get_Parameter(RatingTextParameter);
            if (p == null) return string.Empty;
            try { return p.AsValueString() ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>The physical panel element behind the view (FamilyInstance), or null if the panel isn't placed.</summary>
        public static FamilyInstance FindPanelInstance(Document doc, PanelScheduleView view)
        {
            // Null comes back when the panel element is missing or isn't a FamilyInstance.
            // CreateCircuit reports this as a panel that isn't placed.
            if (doc == null || view == null) return null;
            try { return doc.GetElement(view.GetPanel()) as FamilyInstance; }
            catch { return null; }
        }

        // True when the element owns at least one UNCONNECTED electrical connector.
        public static bool HasUnconnectedElectricalConnector(Element owner)
        {
            // Any element that isn't a FamilyInstance with an MEP model returns false, just like
            // an element whose connectors are all connected. CreateCircuit counts both as already
            // having a circuit.
            FamilyInstance fi = owner as FamilyInstance;
            if (fi == null || fi.MEPModel == null) return false;
            ConnectorManager cm;
            try { cm = fi.MEPModel.ConnectorManager; } catch { return false; }
            if (cm == null) return false;
            try
            {
                // Non-electrical connectors are ignored; one free electrical connector is enough
                // for true. An exception while enumerating gives false.
                foreach (Connector c in cm.Connectors)
                    if (c.Domain == Domain.DomainElectrical && !c.IsConnected) return true;
            }
            catch { }
            return false;
        }

        // The system type for a new circuit: the element's own electrical connector's
        // ElectricalSystemType when readable, otherwise the default circuit type.
        static ElectricalSystemType GetCircuitSystemType(Element owner)
        {
            // The first electrical connector with a defined system type decides the type;
            // undefined connectors are passed over, and the search goes on.
            FamilyInstance fi = owner as FamilyInstance;
            if (fi == null || fi.MEPModel == null) return DefaultCircuitSystemType;
            try
            {
                foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                    if (c.Domain == Domain.DomainElectrical)
                    {
                        ElectricalSystemType st = c.ElectricalSystemType;
                        if (st != ElectricalSystemType.UndefinedSystemType) return st;
                    }
            }
            catch { }
            return DefaultCircuitSystemType;
        }

        /// <summary>
        /// Result returned to the caller. Succeeded stays false on every failure path, and Message
        /// then says why; CircuitNumber may be empty even on success.
        /// </summary>
        public sealed class CircuitCreationResult
        {
            public bool Succeeded;
            public string Message = string.Empty;
            public string CircuitNumber = string.Empty;
        }

        /// <summary>
        /// Create a new circuit from the given family elements, assign it to this panel, and
        /// return its CircuitNumber. The whole creation runs in its own transaction.
        /// </summary>
        public static CircuitCreationResult CreateCircuit(
            Document doc, PanelScheduleView view, IList<ElementId> elementIds)
        {
            // The input checks run before any transaction starts, so a rejected request leaves the
            // document and its undo history untouched.
            CircuitCreationResult res = new CircuitCreationResult();
            if (doc == null || view == null || elementIds == null || elementIds.Count == 0)
            {
                res.Message = "Coordinates unavailable for circuit creation.";
                return res;
            }

            FamilyInstance owner = FindPanelInstance(doc, view);
            if (owner == null)
            {
                res.Message = "The panel element is not placed in the project — can't create a circuit for it.";
                return res;
            }

            // Only the first element is checked for existence and used to choose the system type.
            // The others are looked up only for the circuit check below, where missing ones are
            // dropped.
            Element projection = doc.GetElement(elementIds[0]);
            if (projection == null)
            {
                res.Message = "The equipment element is no longer in the document.";
                return res;
            }
            // Example: with three ids, one of which has no free electrical connector, the count is
            // 1 and nothing is created.
            List<Element> alreadyAssigned = elementIds
                .Select(doc.GetElement)
                .Where(e => e != null && !HasUnconnectedElectricalConnector(e))
                .ToList();
            if (alreadyAssigned.Count > 0)
            {
                res.Message = alreadyAssigned.Count + " selected instance(s) already have a circuit — abort.";
                return res;
            }

            // The collector is attached before any change, so warnings raised during Create,
            // SelectPanel or Commit all end up in the success message.
            FailureMessageCollector pre = new FailureMessageCollector();
            using (Transaction tx = new Transaction(doc, "HWN: Create circuit on " + owner.Name))
            {
                tx.Start();
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(pre);
                // With clear-after-rollback set, a rolled-back attempt leaves no pending failure
                // messages behind.
                fho.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(fho);

                ElectricalSystem circuit;
                try
                {
                    // The circuit takes all the given elements at once. Its system type comes only
                    // from the first element's connectors.
                    circuit = ElectricalSystem.Create(doc, elementIds, GetCircuitSystemType(projection));
                }
                catch (System.Exception ex)
                {
                    // Each failure path rolls back explicitly before returning, so a half-built
                    // circuit never reaches Commit.
                    tx.RollBack();
                    res.Message = "Circuit creation failed: " + ex.Message;
                    return res;
                }
                if (circuit == null)
                {
                    tx.RollBack();
                    res.Message = "Circuit creation failed: element creation returned nothing.";
                    return res;
                }

                // Assigning the panel happens in the same transaction as creation. If it fails,
                // the rollback removes the new circuit too.
                try { circuit.SelectPanel(owner); }
                catch (System.Exception ex)
                {
                    tx.RollBack();
                    res.Message = "The circuit was created but could not be assigned to panel " +
                        owner.Name + ": " + ex.Message;
                    return res;
                }
                // The document is regenerated before the circuit number is read; if regeneration
                // fails, the read still happens.
                try { doc.Regenerate(); } catch { }

                // Capture while the transaction is still current.
                try { res.CircuitNumber = circuit.CircuitNumber ?? string.Empty; } catch { }

                // A commit that doesn't return Committed (for example because of unresolved
                // errors) is reported as a failure, and any number read earlier is discarded by
                // the early return.
                TransactionStatus st = tx.Commit();
                if (st != TransactionStatus.Committed)
                {
                    res.Message = "Circuit creation failed — transaction " + st + ".";
                    return res;
                }
            }
            res.Succeeded = true;
            // Only the first collected Revit message is appended, even when several were gathered.
            res.Message = "Created circuit " + (string.IsNullOrEmpty(res.CircuitNumber) ? string.Empty : res.CircuitNumber) +
                " on " + owner.Name + " for " + elementIds.Count +
                " selected instance(s)" +
                (pre.CollectedMessages.Count > 0 ? " — Revit warned: " + pre.CollectedMessages[0] : string.Empty);
            return res;
        }

        /// <summary>
        /// Execute a verified move plan inside one transaction within its own transaction group.
        /// A bail-out or a failed commit rolls the whole move back.
        /// </summary>
        public static ApplyResult ApplyMovePlan(Document doc, PanelScheduleView view, PanelModel model,
            MovePlan plan, System.Action<string> progress)
        {
            // RolledBack marks runs that changed nothing. The early returns for missing input or a
            // failed plan set it, but the empty-plan return leaves it false and only adds a note.
            ApplyResult res = new ApplyResult();
            if (doc == null || view == null || model == null || plan == null)
            {
                res.RolledBack = true;
                res.Failures.Add("Missing document / view / panel model / plan.");
                return res;
            }
            // A plan that failed verification is never executed; its problem list becomes the
            // failure list as it stands.
            if (!plan.Ok)
            {
                res.RolledBack = true;
                foreach (string p in plan.Problems) res.Failures.Add(p);
                return res;
            }
            if (plan.Moves.Count == 0)
            {
                res.Notes.Add("Nothing to do — every instance is already in the right spot.");
                return res;
            }

            FailureMessageCollector pre = new FailureMessageCollector();
            // All edits happen in one transaction inside this group. Assimilating the group leaves
            // the whole reorder as one undo step, and rolling it back discards everything.
            using (TransactionGroup tg = new TransactionGroup(doc, "HWN: Edit panel order"))
            {
                tg.Start();
                try
                {
                    using (Transaction tx = new Transaction(doc, "HWN: Edit panel order — " + model.PanelName))
                    {
                        tx.Start();
                        FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(pre);
                        fho.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(fho);

                        int step = 0;
                        bool bailOut = false;

                        // Moves run strictly in plan order. Unlock steps must come before the
                        // moves that depend on them, and relock steps after them; this loop
                        // doesn't reorder anything.
                        foreach (PlannedMove pm in plan.Moves)
                        {
                            // A bail-out set during the previous step stops the loop here, since
                            // the unlock branch itself ends with continue.
                            if (bailOut) break;
                            step++;
                            if (progress != null) progress("Move " + step + " of " + plan.Moves.Count + " — " + pm.ItemDescription);

                            int fr, fc, tr, tc;
                            // A slot that cannot be unlocked aborts the whole plan.
                            if (pm.Kind == PlannedMove.MoveKind.UnlockSlot)
                            {
                                // Unlock failures are fatal because later moves rely on the slot
                                // being free. Setting bailOut makes the whole transaction roll
                                // back after the loop.
                                if (!TryGetCell(view, pm.FromSlot, out fr, out fc))
                                { res.Failures.Add("Unlock failed: slot " + pm.FromSlot + " could not be located."); bailOut = true; continue; }
                                // MissingMethodException is caught separately, for a runtime where
                                // SetLockSlot isn't available, and produces its own message.
                                try { view.SetLockSlot(fr, fc, false); }
                                catch (System.MissingMethodException)
                                { res.Failures.Add("This Revit version has no API to unlock a slot — enable Tools ▸ Unlock All Locks in Revit instead."); bailOut = true; }
                                catch (System.Exception ex)
                                { res.Failures.Add("Unlock failed for slot " + pm.FromSlot + " — " + ex.GetType().Name + ": " + ex.Message); bailOut = true; }
                                continue;
                            }
                            if (pm.Kind == PlannedMove.MoveKind.RelockSlot)
                            {
                                // Re-locking is best effort. A slot that can't be found or
                                // re-locked gives a warning at most, and the commit still goes
                                // ahead.
                                if (TryGetCell(view, pm.FromSlot, out fr, out fc))
                                {
                                    try { view.SetLockSlot(fr, fc, true); }
                                    catch (System.Exception ex)
                                    { res.Warnings.Add("Re-lock skipped for slot " + pm.FromSlot + " — " + ex.Message); }
                                }
                                continue;
                            }
                            if (pm.Kind == PlannedMove.MoveKind.RemovePlaceholder)
                            {
                                // Placeholder removal failures are counted and skipped. Unlike an
                                // unlock failure, they don't stop later moves or prevent the
                                // commit.
                                if (!TryGetCell(view, pm.FromSlot, out fr, out fc))
                                { res.Failed++; res.Failures.Add("Slot " + pm.FromSlot + ": could not remove the " + (pm.WasSpare ? "spare" : "space") + " — skipped."); continue; }
                                try
                                {
                                    if (pm.WasSpare) view.RemoveSpare(fr, fc);
                                    else view.RemoveSpace(fr, fc);
                                }
                                catch (System.Exception ex)
                                { res.Failed++; res.Failures.Add((pm.WasSpare ? "Remove spare" : "Remove space") + " failed for slot " + pm.FromSlot + " — " + ex.GetType().Name + ": " + ex.Message); }
                                continue;
                            }
                            if (pm.Kind == PlannedMove.MoveKind.AddPlaceholder)
                            {
                                // Added placeholders use the target slot, while removals use the
                                // source slot.
                                if (!TryGetCell(view, pm.ToSlot, out tr, out tc))
                                { res.Failed++; res.Failures.Add("Slot " + pm.ToSlot + ": target position has no cells — can't place the " + (pm.WasSpare ? "spare" : "space") + " — skipped."); continue; }
                                try
                                {
                                    if (pm.WasSpare) view.AddSpare(tr, tc);
                                    else view.AddSpace(tr, tc);
                                }
                                catch (System.Exception ex)
                                { res.Failed++; res.Failures.Add((pm.WasSpare ? "Add spare" : "Add space") + " failed for slot " + pm.ToSlot + " — " + ex.GetType().Name + ": " + ex.Message); }
                                continue;
                            }
                            // The || short-circuits: if the source can't be found, the target
                            // lookup isn't tried, and tr/tc are left at the zeros TryGetCell set.
                            if (!TryGetCell(view, pm.FromSlot, out fr, out fc) ||
                                !TryGetCell(view, pm.ToSlot, out tr, out tc))
                            {
                                res.Failed++;
                                res.Failures.Add(pm.ItemDescription + ": could not locate slot " + pm.FromSlot +
                                    " or slot " + pm.ToSlot + " — skipped.");
                                continue;
                            }

                            // Belt and braces: ask Revit's own predicate whether this combination is legal.
                            bool canMove;
                            // The check runs on the cells as they are now, after every earlier
                            // move in this loop, so its answer depends on the order of the plan.
                            try { canMove = view.CanMoveSlotTo(fr, fc, tr, tc); }
                            catch (System.Exception ex)
                            { res.Failed++; res.Failures.Add(pm.ItemDescription + ": Revit can't evaluate this move — " + ex.GetType().Name + ": " + ex.Message); continue; }
                            if (!canMove)
                            { res.Failed++; res.Failures.Add(pm.ItemDescription + ": Revit says slot " + pm.FromSlot + " can't move to " + pm.ToSlot + " — skipped."); continue; }

                            try
                            {
                                view.MoveSlotTo(fr, fc, tr, tc);
                                // Parking moves (temporary hops) still run but aren't counted in
                                // Moved, so Moved counts only the items placed on the way to their
                                // final spot.
                                if (!pm.IsParking) res.Moved++;
                            }
                            catch (System.Exception ex)
                            { res.Failed++; res.Failures.Add(pm.ItemDescription + " — " + ex.GetType().Name + ": " + ex.Message); }
                        }

                        // Failed individual moves don't force a rollback. Only a bail-out or a
                        // failed commit does, so a partly applied plan can be committed.
                        if (bailOut)
                        {
                            tx.RollBack();
                            res.RolledBack = true;
                        }
                        else
                        {
                            try { doc.Regenerate(); } catch { }

                            // If the commit doesn't end in Committed, RolledBack is set, and the
                            // group below is rolled back as well.
                            TransactionStatus st = tx.Commit();
                            if (st != TransactionStatus.Committed)
                            {
                                res.RolledBack = true;
                                res.Failures.Add("Edit panel order failed — transaction " + st + ". The panel was left unchanged.");
                            }
                        }
                    }
                    // The group is closed in exactly one way, so it never stays open after this
                    // block.
                    if (res.RolledBack) tg.RollBack();
                    else tg.Assimilate();
                }
                catch (System.Exception ex)
                {
                    res.RolledBack = true;
                    res.Failures.Add(ex.GetType().Name + ": " + ex.Message);
                    // An unexpected exception from anywhere in the group is turned into a failure
                    // entry. The group is rolled back only if it is still open, and a failure
                    // during that rollback is swallowed.
                    try { if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); } catch { }
                }
            }

            // Revit's messages are copied out even after a rollback, so the caller can see why a
            // commit failed.
            foreach (string w in pre.CollectedMessages) res.Warnings.Add(w);
            // The note appears only for a mix of successes and failures; a run where every move
            // failed doesn't get it.
            if (res.Failed > 0 && res.Moved > 0)
                res.Notes.Add("Some moves reported warnings and were skipped (mostly bus-split boards that need a second pass).");
            return res;
        }

        /// <summary>
        /// Resolves a slot number to its first cell, matching PanelSlot.Row/Col in BuildPanelModel.
        /// Returns false with 0,0 when the slot has no cells or the lookup throws.
        /// </summary>
        static bool TryGetCell(PanelScheduleView view, int slot, out int row, out int col)
        {
            row = 0; col = 0;
            try
            {
                IList<int> rows, cols;
                view.GetCellsBySlotNumber(slot, out rows, out cols);
                if (rows == null || cols == null || rows.Count == 0 || cols.Count == 0) return false;
                row = rows[0]; col = cols[0];
                return true;
            }
            catch { return false; }
        }

        // ---------------- preprocessors ----------------

        // Collects failure descriptions: warnings are recorded and dismissed, other failures are
        // recorded with a prefix and left for Revit to handle.
        private sealed class FailureMessageCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// One instance is attached for the whole transaction, so messages collect across all
            /// failure rounds; the Contains checks stop a repeated text from being added twice.
            /// </summary>
            public readonly List<string> CollectedMessages = new List<string>();

            /// <summary>
            /// Warnings are deleted so they don't stop the transaction. Errors are only recorded,
            /// with the "Error: " prefix, and left in place. Returning Continue hands the remaining
            /// errors back to Revit's normal processing, which can still roll the commit back.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    string text;
                    try { text = message.GetDescriptionText(); }
                    catch { text = "(no description)"; }
                    // A description that can't be read is stored as "(no description)"; such texts
                    // merge into one entry per severity.
                    if (message.GetSeverity() == FailureSeverity.Warning)
                    {
                        if (!CollectedMessages.Contains(text)) CollectedMessages.Add(text);
                        failuresAccessor.DeleteWarning(message);
                    }
                    else if (!CollectedMessages.Contains("Error: " + text))
                    {
                        CollectedMessages.Add("Error: " + text);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
