namespace PELBEZA.Models
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Autodesk.Revit.DB;

    /// <summary>
    /// One editable row in the level-reassign pass: an element, the level it is on, and the
    /// level suggested for it.
    /// </summary>
    public sealed class LevelReassignRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts false, so unlike the other row types a row is left out until it is ticked.
        /// </summary>
        private bool _include;

        public ElementId Id = ElementId.InvalidElementId;
        public ElementId CurrentLevelId = ElementId.InvalidElementId;
        public ElementId SuggestedLevelId = ElementId.InvalidElementId;

        public bool Include
        {
            get => _include;
            set { if (_include == value) return; _include = value; Raise(nameof(Include)); }
        }

        /// <summary>
        /// These, and Mismatch, are plain auto-properties that raise no change events; only Include
        /// does.
        /// </summary>
        public string ElementText    { get; set; } = string.Empty;
        public string CategoryName   { get; set; } = string.Empty;
        public string TypeName       { get; set; } = string.Empty;
        public string LevelName      { get; set; } = string.Empty;
        public string ElevationText  { get; set; } = string.Empty;
        public string SuggestedText  { get; set; } = string.Empty;

        /// <summary>True when the suggested level is not the one it is on.</summary>
        public bool Mismatch { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            // Copied to a local first, so a handler removed between the null check and the call
            // cannot cause a null invoke.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString() => ElementText + " (" + LevelName + ")";
    }
}
