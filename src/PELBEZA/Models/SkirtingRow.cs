using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One row of the skirting table: one wall type on one host, and where
    /// its sweep lives. Everything the run needs later is plain data, so the
    /// settings window never holds a live element reference between reading
    /// the model and writing it back.
    /// </summary>
    public sealed class SkirtingRow : INotifyPropertyChanged
    {
        private bool _include;
        private SkirtingTypeChoice _chosen;
        private string _note = string.Empty;

        /// <summary>Set when the row cannot be converted.</summary>
        public bool Blocked;

        public ElementId HostTypeId = ElementId.InvalidElementId;
        /// <summary>
        /// Starts at -1, which is outside any list index, until a sweep position is assigned.
        /// </summary>
        public int SweepIndex = -1;
        public bool IsInstanceSweep;
        public List<ElementId> InstanceSweepIds = new List<ElementId>();

        public string ProfileName = string.Empty;
        public string MaterialName = string.Empty;
        public ElementId MaterialId = ElementId.InvalidElementId;
        public double WidthFeet;
        public double HeightFeet;
        public double LengthFeet;
        public int PieceCount;
        public bool LooksLikeSkirting;

        public bool CutByInserts = true;

        /// <summary>Per host, made when the scan found them.</summary>
        public List<SkirtingWallPlan> Plans = new List<SkirtingWallPlan>();

        /// <summary>
        /// These display properties raise no change event, so a binding shows their values as they
        /// were when first read and does not refresh when they are reassigned.
        /// </summary>
        public string HostTypeName { get; set; } = string.Empty;
        public string SweepText { get; set; } = string.Empty;
        public string SizeText { get; set; } = string.Empty;
        public int WallCount { get; set; }
        public string PiecesText { get; set; } = string.Empty;
        public string LengthText { get; set; } = string.Empty;

        public List<SkirtingTypeChoice> TypeChoices { get; set; } = new List<SkirtingTypeChoice>();

        public SkirtingTypeChoice ChosenType
        {
            get => _chosen;
            // Compared by reference, so a distinct choice object with the same contents still
            // counts as a change and raises the event.
            set { if (ReferenceEquals(_chosen, value)) return; _chosen = value; Raise(nameof(ChosenType)); }
        }

        public bool Include
        {
            get => _include;
            set
            {
                // A blocked row is never included.
                bool v = value && !Blocked;
                if (_include == v) return;
                _include = v;
                Raise(nameof(Include));
            }
        }

        public string Note
        {
            get => _note;
            // Compared by string value, so assigning the same text again raises nothing.
            set { if (_note == value) return; _note = value; Raise(nameof(Note)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the event is null and nothing is raised.
        /// </summary>
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public override string ToString() => (HostTypeName ?? "?") + " / " + (SweepText ?? "?");
    }
}
