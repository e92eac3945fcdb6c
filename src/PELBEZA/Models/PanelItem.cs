namespace PELBEZA.Models
{
    /// <summary>
    /// What occupies a panel from its start slot: a circuit (over Poles slots) or a one-slot
    /// spare or space. Key is unique within the panel.
    /// </summary>
    public sealed class PanelItem
    {
        public string Key { get; set; } = "";
        public SlotOccupant Kind { get; set; }
        public int Poles { get; set; } = 1;
        public int CurrentStartSlot { get; set; }
        public bool Locked { get; set; }

        public string CircuitIdText { get; set; } = "";
        public string CircuitNumber { get; set; } = "";
        public string LoadName { get; set; } = "";
        public string LoadClassification { get; set; } = "";
        public double ApparentLoadVa { get; set; }
        public string Rating { get; set; } = "";
        public string LoadText { get; set; } = "";

        /// <summary>A locked item stays where it is.</summary>
        public bool IsMovable { get { return !Locked; } }

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case SlotOccupant.Circuit: return "Circuit";
                    case SlotOccupant.Spare: return "Spare";
                    case SlotOccupant.Space: return "Space";
                    default: return "Free";
                }
            }
        }

        public string Describe()
        {
            if (Kind != SlotOccupant.Circuit)
                return KindText + " at slot " + CurrentStartSlot;
            string name = "Circuit " + (string.IsNullOrEmpty(CircuitNumber) ? CircuitIdText : CircuitNumber);
            return string.IsNullOrEmpty(LoadName) ? name : name + " (" + LoadName + ")";
        }
    }
}
