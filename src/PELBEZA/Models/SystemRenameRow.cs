using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>One line of the rename preview - what a linked system would become here.</summary>
    public class SystemRenameRow
    {
        public string LinkName { get; set; } = "";
        public string FinalName { get; set; } = "";
        public int Members { get; set; }
        public bool Renamed { get; set; }
        public string Reason { get; set; } = "";

        /// <summary>
        /// Renamed rows show the new name. Other rows show the link name with Reason, so Reason
        /// only matters when Renamed is false.
        /// </summary>
        public override string ToString() => Renamed
            ? $"{FinalName} — {Members:N0} element(s)"
            : $"{LinkName} — left alone ({Reason})";
    }
}
