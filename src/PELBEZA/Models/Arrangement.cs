/*
 * Holds a planned start slot for each item of a panel, seeded from each item's current start slot,
 * so moves can be tried out before anything is applied. Clone copies the slot map but shares the
 * panel. Place overwrites a key's slot, and ChangedItems compares the plan with each item's
 * current slot. CanPlace tests a proposed start against item and slot locks, the panel's slot
 * range and footprint, and the occupancy the plan implies at that moment.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    public sealed class Arrangement
    {
        private readonly PanelModel _panel;
        /// <summary>
        /// Planned start slot per item key; a key missing here reads as slot 0 through StartSlotOf.
        /// </summary>
        private readonly Dictionary<string, int> _startSlot = new Dictionary<string, int>();

        public Arrangement(PanelModel panel)
        {
            _panel = panel;
            foreach (PanelItem item in panel.Items)
                _startSlot[item.Key] = item.CurrentStartSlot;
        }

        private Arrangement(PanelModel panel, Dictionary<string, int> slots)
        {
            _panel = panel;
            // The dictionary is copied, so Place on a clone leaves the source arrangement
            // unchanged.
            _startSlot = new Dictionary<string, int>(slots);
        }

        /// <summary>An independent copy to plan against.</summary>
        public Arrangement Clone()
        {
            return new Arrangement(_panel, _startSlot);
        }

        public int StartSlotOf(string key)
        {
            int slot;
            // An unknown key yields 0 rather than throwing.
            return _startSlot.TryGetValue(key, out slot) ? slot : 0;
        }

        public void Place(string key, int startSlot)
        {
            _startSlot[key] = startSlot;
        }

        public bool HasChanged(PanelItem item)
        {
            return StartSlotOf(item.Key) != item.CurrentStartSlot;
        }

        public IEnumerable<PanelItem> ChangedItems()
        {
            return _panel.Items.Where(HasChanged);
        }

        /// <summary>Who holds each slot numbered in this arrangement.</summary>
        public Dictionary<int, PanelItem> Occupancy()
        {
            var map = new Dictionary<int, PanelItem>();
            foreach (PanelItem item in _panel.Items)
            {
                // Slots come from the planned start, not the item's current one. Where two
                // footprints overlap, the later item in panel order takes the slot.
                foreach (int slot in _panel.Footprint(StartSlotOf(item.Key), item.Poles))
                    map[slot] = item;
            }
            return map;
        }

        /// <summary>May <paramref name="item"/> start at <paramref name="startSlot"/>?</summary>
        public bool CanPlace(PanelItem item, int startSlot, out string reason)
        {
            reason = "";

            if (item.Locked)
            {
                reason = item.Describe() + " is locked in Revit";
                return false;
            }

            if (_panel.SlotAt(startSlot) == null)
            {
                reason = "Slot " + startSlot + " does not exist (panel has " +
                         _panel.NumberOfSlots + ")";
                return false;
            }

            var footprint = _panel.Footprint(startSlot, item.Poles);
            // An empty footprint is read as the poles running off the panel from this start.
            if (footprint.Count == 0)
            {
                reason = item.Poles + "-pole needs " + item.Poles +
                         " slots on one side starting at " + startSlot +
                         "; it would run off the panel";
                return false;
            }

            // Occupancy is rebuilt on each call, so the check reflects every Place made so far on
            // this arrangement.
            var occupancy = Occupancy();
            foreach (int slot in footprint)
            {
                var slotObj = _panel.SlotAt(slot);
                if (slotObj.Locked)
                {
                    reason = "Slot " + slot + " is locked in Revit";
                    return false;
                }

                PanelItem holder;
                // Slots held by the item itself are allowed, so an item can shift onto slots that
                // its own planned footprint already covers.
                if (occupancy.TryGetValue(slot, out holder) && holder.Key != item.Key)
                {
                    reason = "Slot " + slot + " is taken by " + holder.Describe();
                    return false;
                }
            }
            return true;
        }
    }
}
