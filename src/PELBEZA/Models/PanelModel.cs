using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// A panel schedule as read from the model: its slots and what sits in them.
    /// </summary>
    public sealed class PanelModel
    {
        public string PanelName { get; set; } = "";
        public string ScheduleType { get; set; } = "";
        public SlotLayout Layout { get; set; } = SlotLayout.TwoColumnsAcross;
        public int NumberOfSlots { get; set; }
        public string ViewIdText { get; set; } = "";

        public readonly List<PanelSlot> Slots = new List<PanelSlot>();
        public readonly List<PanelItem> Items = new List<PanelItem>();
        public readonly List<string> ReadWarnings = new List<string>();

        /// <summary>
        /// The number step between a slot and the one below it on the same side: 2 when slots
        /// are numbered across the two columns, otherwise 1.
        /// </summary>
        public int PoleStep
        {
            get { return Layout == SlotLayout.TwoColumnsAcross ? 2 : 1; }
        }

        public PanelSlot SlotAt(int number)
        {
            return Slots.FirstOrDefault(s => s.Number == number);
        }

        /// <summary>
        /// The slots an item of <paramref name="poles"/> poles covers from
        /// <paramref name="startSlot"/>, going down one side; empty when one of them does not
        /// exist or lies on the other side.
        /// </summary>
        public List<int> Footprint(int startSlot, int poles)
        {
            var result = new List<int>();
            PanelSlot first = SlotAt(startSlot);
            if (first == null) return result;
            for (int k = 0; k < System.Math.Max(1, poles); k++)
            {
                PanelSlot slot = SlotAt(startSlot + k * PoleStep);
                if (slot == null || slot.Side != first.Side) return new List<int>();
                result.Add(slot.Number);
            }
            return result;
        }
    }
}
