using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>
    /// One numbered slot of a panel schedule: the cells it covers (Row/Col is the anchor cell),
    /// its side of the panel (0 = left column) and whether Revit has it locked.
    /// </summary>
    public sealed class PanelSlot
    {
        public int Number { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public int Side { get; set; }
        public bool Locked { get; set; }

        public readonly List<int> Rows = new List<int>();
        public readonly List<int> Cols = new List<int>();
    }
}
