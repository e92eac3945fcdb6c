using System;
using System.Collections.Generic;
using System.Linq;

using App.Resources;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// This plans slot-by-slot moves between a panel's current layout and an arrangement, and
    /// builds arrangements automatically.
    /// </summary>
    public static class ArrangementPlanner
    {
        // ------------------------------------------------------------------ //
        //  Public entry: plan the moves that realise an arrangement.           //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Produces a time-ordered list of single-cell moves that transforms
        /// the real panel into an arrangement assignment.
        ///
        /// The result is a PLAN, not a blueprint: if the scratch area is too
        /// small the problem is reported, never hidden. The plan respects
        /// mobility - an immovable item the arrangement wants elsewhere is a
        /// problem, not a move order.
        ///
        /// When the direct plan runs out of scratch space, a plan that
        /// borrows an existing spare or space as scratch is tried instead.
        /// </summary>
        public static MovePlan PlanMoves(PanelModel panel, Arrangement arrangement)
        {
            MovePlan plan = PlanMovesCore(panel, arrangement);

            // The direct plan stopped because there was no room to work in,
            // not because something was immovable. Try the other strategy.
            if (!plan.Ok && plan.ScratchExhausted)
            {
                // Null means no spare or space made the plan work, so the direct plan and its
                // problems are returned.
                MovePlan alternative = PlanMovesWithSacrifice(panel, arrangement);
                if (alternative != null)
                    return alternative;
            }
            return plan;
        }

        // ------------------------------------------------------------------ //
        //  The default strategy: direct moves into free scratch space.        //
        // ------------------------------------------------------------------ //

        private static MovePlan PlanMovesCore(PanelModel panel, Arrangement arrangement)
        {
            MovePlan plan = new MovePlan();
            if (panel == null || arrangement == null)
            {
                plan.Problems.Add(StringTable.CachedString828());
                return plan;
            }

            // This returns true only when no problem was recorded; every problem is collected
            // before returning.
            if (!ConsistencyProblems(panel, arrangement, plan))
                return plan;

            List<PanelItem> mobile = panel.Items.Where(arrangement.HasChanged).Where(i => i.IsMovable).ToList();
            foreach (PanelItem stuck in panel.Items.Where(arrangement.HasChanged).Where(i => !i.IsMovable).ToList())
                plan.Problems.Add(stuck.Describe() + StringTable.CachedString829());

            if (plan.Problems.Count > 0) return plan;   // nothing is guessed at
            if (mobile.Count == 0) return plan;         // labels only - nothing to move

            // Every item is recorded here, including unchanged and immovable ones, so they block
            // moves and scratch space.
            Dictionary<int, string> occupied = new Dictionary<int, string>();        // slot -> item key
            foreach (PanelItem item in panel.Items)
                foreach (int slot in panel.Footprint(item.CurrentStartSlot, item.Poles))
                    occupied[slot] = item.Key;

            Dictionary<string, int> position = new Dictionary<string, int>();          // item key -> start slot
            foreach (PanelItem item in panel.Items)
                position[item.Key] = item.CurrentStartSlot;

            // ToDictionary throws on a duplicate key, so item keys must be unique.
            Dictionary<string, PanelItem> items = panel.Items.ToDictionary(i => i.Key);
            HashSet<string> pending = new HashSet<string>(mobile.Select(i => i.Key)); // still to place in final form

            // Move anything that already fits in its final place, in rounds,
            // since a move may free a target for the next one.
            bool progress = true;
            while (progress && pending.Count > 0)
            {
                progress = false;
                // The loop iterates over a snapshot because keys are removed from pending inside
                // it.
                foreach (string key in pending.ToList())
                {
                    PanelItem item = items[key];
                    int start = arrangement.StartSlotOf(key);
                    // FootprintFree ignores slots held by the item itself, so an item can shift
                    // onto a footprint that overlaps its own current one.
                    if (FootprintFree(panel, occupied, start, item.Poles, key))
                    {
                        ApplyMove(plan, occupied, position, panel, item, start, parking: false);
                        pending.Remove(key);
                        progress = true;
                    }
                }
            }
            if (pending.Count == 0) return plan;

            // Everything left is blocked. Shuffle through scratch space
            // until it is all in place or no free scratch block is big enough.
            int rounds = 0;
            // This caps the parking rounds so that shuffling cannot cycle forever; for 3 pending
            // items it allows 3*4+16 = 28 rounds. Hitting it counts as running out of scratch, so
            // PlanMoves still tries the placeholder fallback.
            int safetyLimit = pending.Count * 4 + 16;

            while (pending.Count > 0)
            {
                if (++rounds > safetyLimit)
                {
                    plan.ScratchExhausted = true;
                    plan.Problems.Add(StringTable.CachedString830() + pending.Count.ToString() + StringTable.CachedString831());
                    return plan;
                }

                // Take the smallest remaining item first: a small item is the
                // easiest thing to make room for, a big one the hardest.
                string key = pending.OrderBy(k => items[k].Poles).First();
                PanelItem item = items[key];

                int spot = FindScratch(panel, occupied, arrangement, item, position[key]);
                // FindScratch returns 0 when no start slot qualifies.
                if (spot <= 0)
                {
                    plan.ScratchExhausted = true;
                    plan.Problems.Add(StringTable.CachedString832() + item.Describe() +
                                      StringTable.CachedString833() + (item.Poles > 1 ? StringTable.CachedString834() + item.Poles.ToString() + StringTable.CachedString835() + item.Poles.ToString() + StringTable.CachedString836() : "") + StringTable.CachedString837());
                    return plan;
                }

                // The parked item stays pending; the sweep below moves it from scratch to its
                // target once that target is free.
                ApplyMove(plan, occupied, position, panel, item, spot, parking: true);

                // The parked item may have been blocking somebody else,
                // so sweep again.
                progress = true;
                while (progress && pending.Count > 0)
                {
                    progress = false;
                    foreach (string k in pending.ToList())
                    {
                        PanelItem it = items[k];
                        int start = arrangement.StartSlotOf(k);
                        if (FootprintFree(panel, occupied, start, it.Poles, k))
                        {
                            ApplyMove(plan, occupied, position, panel, it, start, parking: false);
                            pending.Remove(k);
                            progress = true;
                        }
                    }
                }
            }

            return plan;
        }

        // ------------------------------------------------------------------ //
        //  The fallback: borrow an EXISTING placeholder as scratch space.     //
        //  Unlocked placeholders are tried first, then by start slot.         //
        // ------------------------------------------------------------------ //

        private static MovePlan PlanMovesWithSacrifice(PanelModel panel, Arrangement arrangement)
        {
            // Unlocked placeholders come first because borrowing them needs no unlock and relock
            // steps; the first plan that succeeds is used.
            foreach (PanelItem placeholder in panel.Items
                .Where(i => i.Kind == SlotOccupant.Spare || i.Kind == SlotOccupant.Space)
                .OrderBy(i => i.Locked ? 1 : 0)
                .ThenBy(i => i.CurrentStartSlot)
                .ToList())
            {
                MovePlan alt = PlanDroppingFixedItem(panel, arrangement, placeholder);
                if (alt != null)
                    return alt;
            }
            return null;
        }

        /// <summary>
        /// Unlock <paramref name="drop"/> if needed, take it away, plan the
        /// rest with its slot acting as scratch, then put a placeholder back
        /// in the first free unlocked slot of the final layout.
        /// </summary>
        private static MovePlan PlanDroppingFixedItem(PanelModel panel, Arrangement arrangement, PanelItem drop)
        {
            bool wasLocked = drop.Locked;

            PanelModel trial = new PanelModel
            {
                PanelName = panel.PanelName,
                ScheduleType = panel.ScheduleType,
                Layout = panel.Layout,
                NumberOfSlots = panel.NumberOfSlots,
                ViewIdText = panel.ViewIdText
            };
            foreach (PanelSlot s in panel.Slots)
                trial.Slots.Add(wasLocked && s.Number == drop.CurrentStartSlot ? Unlocked(s) : s);
            // Without the dropped placeholder, its footprint counts as free scratch and has no
            // target to protect.
            trial.Items.AddRange(panel.Items.Where(i => i.Key != drop.Key));

            // This calls PlanMovesCore rather than PlanMoves, so one sacrifice never triggers
            // another.
            MovePlan rest = PlanMovesCore(trial, arrangement);
            // Any failure, not only lack of scratch, rules out this placeholder.
            if (!rest.Ok)
                return null;

            // Find an UNLOCKED slot in the final state to give the dropped
            // item a placeholder.
            HashSet<int> taken = new HashSet<int>();
            // Occupancy here is taken from target positions, because the placeholder returns only
            // after every other move.
            foreach (PanelItem i in trial.Items)
                foreach (int s in trial.Footprint(arrangement.StartSlotOf(i.Key), i.Poles))
                    taken.Add(s);

            int returnSlot = 0;
            for (int n = 1; n <= panel.NumberOfSlots; n++)
            {
                PanelSlot s = trial.SlotAt(n);
                // The trial copy has the dropped slot unlocked, so a locked placeholder slot can
                // be picked as its own return slot; the RelockSlot step then restores the lock.
                if (s != null && !s.Locked && !taken.Contains(n))
                {
                    returnSlot = n;
                    break;
                }
            }
            // If no unlocked slot is left for the placeholder, this placeholder is rejected.
            if (returnSlot == 0)
                return null;

            string made = drop.Kind == SlotOccupant.Spare ? StringTable.CachedString839() : StringTable.CachedString838();
            MovePlan plan = new MovePlan();

            // The order matters: unlock before removing, remove before the other moves so the
            // freed slots can serve as scratch, add the placeholder only once every item is final,
            // and relock last.
            if (wasLocked)
                plan.Moves.Add(new PlannedMove { Kind = PlannedMove.MoveKind.UnlockSlot, FromSlot = drop.CurrentStartSlot, ItemDescription = StringTable.CachedString840() + drop.CurrentStartSlot.ToString() });
            plan.Moves.Add(new PlannedMove { Kind = PlannedMove.MoveKind.RemovePlaceholder, FromSlot = drop.CurrentStartSlot, ItemDescription = drop.Describe(), WasSpare = drop.Kind == SlotOccupant.Spare });
            plan.Moves.AddRange(rest.Moves);
            plan.Moves.Add(new PlannedMove { Kind = PlannedMove.MoveKind.AddPlaceholder, ToSlot = returnSlot, ItemDescription = drop.Kind == SlotOccupant.Spare ? StringTable.CachedString842() : StringTable.CachedString841(), WasSpare = drop.Kind == SlotOccupant.Spare });
            if (wasLocked)
                plan.Moves.Add(new PlannedMove { Kind = PlannedMove.MoveKind.RelockSlot, FromSlot = drop.CurrentStartSlot, ItemDescription = StringTable.CachedString843() + drop.CurrentStartSlot.ToString() });

            plan.UsedSacrificialPlaceholder = true;
            plan.SacrificeNote = StringTable.CachedString844() + made + StringTable.CachedString845() + drop.CurrentStartSlot.ToString() +
                (wasLocked ? StringTable.CachedString847() : StringTable.CachedString846()) + StringTable.CachedString848() + made + StringTable.CachedString849() + returnSlot.ToString() +
                (returnSlot == drop.CurrentStartSlot ? StringTable.CachedString850() : "") +
                (wasLocked ? StringTable.CachedString851() : StringTable.StringAt434());
            return plan;
        }

        /// <summary>
        /// This copies the slot with Locked cleared, so the real panel's slot keeps its lock while
        /// the trial plans around it.
        /// </summary>
        private static PanelSlot Unlocked(PanelSlot s)
        {
            PanelSlot copy = new PanelSlot { Number = s.Number, Row = s.Row, Col = s.Col, Side = s.Side, Locked = false };
            copy.Rows.AddRange(s.Rows);
            copy.Cols.AddRange(s.Cols);
            return copy;
        }

        // ------------------------------------------------------------------ //
        //  Helpers.                                                            //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Checks the arrangement itself: every target footprint must fit,
        /// no item may be moved onto a locked slot, and no two items may
        /// claim the same slot.
        /// </summary>
        private static bool ConsistencyProblems(PanelModel panel, Arrangement arrangement, MovePlan plan)
        {
            Dictionary<int, PanelItem> occupying = new Dictionary<int, PanelItem>();
            foreach (PanelItem item in panel.Items)
            {
                int start = arrangement.StartSlotOf(item.Key);
                List<int> fp = panel.Footprint(start, item.Poles);
                if (fp.Count == 0)
                {
                    plan.Problems.Add(item.Describe() + StringTable.CachedString852() + start.ToString() + StringTable.CachedString853() + item.Poles.ToString() + StringTable.CachedString854() + item.Poles.ToString() + StringTable.CachedString855());
                    continue;
                }
                foreach (int slot in fp)
                {
                    // A locked slot is allowed only when the item keeps its current start slot.
                    if (panel.SlotAt(slot).Locked && item.CurrentStartSlot != start)
                    {
                        plan.Problems.Add(item.Describe() + StringTable.CachedString856() + slot.ToString() + StringTable.CachedString857());
                        // A slot with a problem is not recorded as occupied, so it does not also
                        // raise an overlap report.
                        continue;
                    }
                    if (occupying.TryGetValue(slot, out PanelItem other) && other.Key != item.Key)
                    {
                        plan.Problems.Add(StringTable.CachedString858() + slot.ToString() + StringTable.CachedString859() + other.Describe() + StringTable.CachedString764() + item.Describe() + StringTable.StringAt434());
                        continue;
                    }
                    occupying[slot] = item;
                }
            }

            return plan.Problems.Count == 0;
        }

        private static bool FootprintFree(PanelModel panel, Dictionary<int, string> occupied,
            int startSlot, int poles, string ownKey)
        {
            List<int> footprint = panel.Footprint(startSlot, poles);
            // An empty footprint means the item does not fit at that start, so it is never free.
            if (footprint.Count == 0) return false;
            foreach (int slot in footprint)
            {
                if (panel.SlotAt(slot).Locked) return false;
                if (occupied.TryGetValue(slot, out string occupant) && occupant != ownKey)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds a start slot whose footprint for the mover is currently free
        /// and is not part of any item's target footprint in the arrangement.
        /// </summary>
        private static int FindScratch(PanelModel panel, Dictionary<int, string> occupied,
            Arrangement arrangement, PanelItem mover, int excludeSlot)
        {
            // Every target footprint is reserved, including those of items that do not move, so a
            // parked item never blocks any item's final place.
            HashSet<int> sacred = new HashSet<int>();
            foreach (PanelItem item in panel.Items)
                foreach (int slot in panel.Footprint(arrangement.StartSlotOf(item.Key), item.Poles))
                    sacred.Add(slot);

            foreach (PanelSlot slot in panel.Slots.OrderBy(s => s.Number))
            {
                // Parking at the item's current start slot would not move it.
                if (slot.Number == excludeSlot) continue;
                List<int> fp = panel.Footprint(slot.Number, mover.Poles);
                if (fp.Count == 0) continue;
                if (fp.Any(sacred.Contains)) continue;
                if (FootprintFree(panel, occupied, slot.Number, mover.Poles, mover.Key))
                    return slot.Number;
            }
            // Slot numbers start at 1, so 0 means none.
            return 0;
        }

        private static void ApplyMove(MovePlan plan, Dictionary<int, string> occupied,
            Dictionary<string, int> position, PanelModel panel, PanelItem item, int newStart, bool parking)
        {
            int oldStart = position[item.Key];
            // Only slots still owned by this item are cleared, and the old footprint is cleared
            // before the new one is claimed, so a move that overlaps itself keeps the shared
            // slots.
            foreach (int slot in panel.Footprint(oldStart, item.Poles))
                if (occupied.TryGetValue(slot, out string k) && k == item.Key)
                    occupied.Remove(slot);
            foreach (int slot in panel.Footprint(newStart, item.Poles))
                occupied[slot] = item.Key;
            position[item.Key] = newStart;

            plan.Moves.Add(new PlannedMove
            {
                ItemKey = item.Key,
                ItemDescription = item.Describe(),
                FromSlot = oldStart,
                ToSlot = newStart,
                IsParking = parking
            });
        }

        // ------------------------------------------------------------------ //
        //  Automatic arrangement builder                                       //
        // ------------------------------------------------------------------ //

        public enum SortOrder
        {
            Default = 0,          // load name, then current slot
            ByCircuitNumber = 1,
            ByClassification = 2,
            PolesDescending = 3
        }

        /// <summary>
        /// Builds an arrangement that places the movable items in the chosen
        /// order into the first free slots of the panel.
        /// </summary>
        /// <param name="circuitsFirst">
        /// When true, circuits are placed before every other kind of item.
        /// </param>
        /// <param name="reverse">When true, the sorted order is reversed.</param>
        public static Arrangement BuildArrangement(PanelModel panel, SortOrder order,
            bool circuitsFirst, bool reverse)
        {
            Arrangement arrangement = new Arrangement(panel);

            List<PanelItem> movable = panel.Items.Where(i => i.IsMovable).ToList();
            if (movable.Count == 0)
                return arrangement;

            IOrderedEnumerable<PanelItem> ordered;
            switch (order)
            {
                case SortOrder.ByCircuitNumber:
                    // ParseCirc sorts circuits without a number last; ties fall back to the raw
                    // text.
                    ordered = movable.OrderBy(i => ParseCirc(i.CircuitNumber)).ThenBy(i => i.CircuitNumber ?? "", StringComparer.OrdinalIgnoreCase);
                    break;
                case SortOrder.ByClassification:
                    ordered = movable.OrderBy(i => i.LoadClassification ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(i => i.LoadName ?? "", StringComparer.OrdinalIgnoreCase);
                    break;
                case SortOrder.PolesDescending:
                    ordered = movable.OrderByDescending(i => i.Poles).ThenBy(i => i.LoadName ?? "", StringComparer.OrdinalIgnoreCase);
                    break;
                default:
                    ordered = movable.OrderBy(i => i.LoadName ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(i => i.CurrentStartSlot);
                    break;
            }

            List<PanelItem> sequence = ordered.ToList();
            // Reversal happens before the circuit split, so circuits still lead when the order is
            // reversed.
            if (reverse)
                sequence.Reverse();

            if (circuitsFirst)
            {
                // Where keeps the sorted order, so each group stays in sequence.
                List<PanelItem> mono = sequence.Where(i => i.Kind == SlotOccupant.Circuit).ToList();
                List<PanelItem> others = sequence.Where(i => i.Kind != SlotOccupant.Circuit).ToList();
                sequence = mono.Concat(others).ToList();
            }

            Place(panel, arrangement, sequence);
            return arrangement;
        }

        private static void Place(PanelModel panel, Arrangement arrangement, List<PanelItem> sequence)
        {
            // Immovable items' current footprints and locked slots are blocked before any
            // placement.
            HashSet<int> used = new HashSet<int>();
            foreach (PanelItem locked in panel.Items.Where(i => !i.IsMovable))
                foreach (int s in panel.Footprint(locked.CurrentStartSlot, locked.Poles))
                    used.Add(s);
            foreach (PanelSlot locked in panel.Slots.Where(s => s.Locked))
                used.Add(locked.Number);

            HashSet<int> taken = new HashSet<int>(used);

            foreach (PanelItem item in sequence)
            {
                int start = 0;
                // First fit: the lowest-numbered start slot whose whole footprint is untaken.
                foreach (PanelSlot slot in panel.Slots.OrderBy(s => s.Number))
                {
                    List<int> fp = panel.Footprint(slot.Number, item.Poles);
                    if (fp.Count == 0) continue;
                    if (fp.Any(taken.Contains)) continue;
                    start = slot.Number;
                    foreach (int s in fp) taken.Add(s);
                    break;
                }

                if (start == 0)
                {
                    // No free footprint left: fall back to the current
                    // position rather than throwing on an unusual panel.
                    start = item.CurrentStartSlot;
                    foreach (int s in panel.Footprint(start, item.Poles))
                        taken.Add(s);
                }

                arrangement.Place(item.Key, start);
            }
        }

        /// <summary>
        /// This returns the first run of digits, e.g. "L12-3" gives 12. Empty input, input without
        /// digits, or a digit run too large for int gives int.MaxValue.
        /// </summary>
        private static int ParseCirc(string circuit)
        {
            if (string.IsNullOrEmpty(circuit)) return int.MaxValue;
            int i = 0;
            while (i < circuit.Length && !char.IsDigit(circuit[i])) i++;
            int start = i;
            while (i < circuit.Length && char.IsDigit(circuit[i])) i++;
            if (i == start) return int.MaxValue;
            return int.TryParse(circuit.Substring(start, i - start), out int v) ? v : int.MaxValue;
        }

        /// <summary>
        /// Places the movable items in their current slot order into the
        /// first free slots of the panel.
        /// </summary>
        public static Arrangement ArrangeBySlot(PanelModel panel)
        {
            Arrangement arrangement = new Arrangement(panel);

            List<PanelItem> movable = panel.Items
                .Where(i => i.IsMovable).OrderBy(i => i.CurrentStartSlot).ToList();

            Place(panel, arrangement, movable);
            return arrangement;
        }
    }
}
