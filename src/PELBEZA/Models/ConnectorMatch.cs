using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One row in the preview grid. Implements INotifyPropertyChanged so the
    /// checkbox in the first column shows the state the code actually holds -
    /// without it the window only displays the value it was started with.
    /// </summary>
    public class ConnectorPairRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            // Raises the event only on a real change, so setting the same value from the grid does
            // not notify again.
            set { if (_isSelected != value) { _isSelected = value; OnChanged("IsSelected"); } }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public ElementId ElementA { get; set; }
        public ElementId ElementB { get; set; }
        public int ConnectorA { get; set; }
        public int ConnectorB { get; set; }

        public long IdA { get; set; }
        public long IdB { get; set; }

        public string CategoryA { get; set; } = "";
        public string CategoryB { get; set; } = "";
        public string NameA { get; set; } = "";
        public string NameB { get; set; } = "";
        public string Domain { get; set; } = "";
        public string SizeA { get; set; } = "";
        public string SizeB { get; set; } = "";
        public double GapMm { get; set; }
        public double MisalignDeg { get; set; }
        public double LateralMm { get; set; }   // how far out of line
        public JoinPlan Plan { get; set; }
        public bool MoveB { get; set; }          // true when B is the one to move
        public string Level { get; set; } = "";
        public string Issue { get; set; } = "";

        /// <summary>True when the code knows how to join this pair.</summary>
        public bool CanApply { get { return Plan != JoinPlan.Manual && string.IsNullOrEmpty(Issue); } }

        /// <summary>
        /// Fixed one-decimal text for the grid, formatted in the current culture.
        /// </summary>
        public string GapText       { get { return GapMm.ToString("0.0"); } }
        public string MisalignText  { get { return MisalignDeg.ToString("0.0"); } }
        public string LateralText   { get { return LateralMm.ToString("0.0"); } }
        public string PairText      { get { return CategoryA + " · " + NameA + "   ↔   " + CategoryB + " · " + NameB; } }
        public string IdText        { get { return IdA + " ↔ " + IdB; } }

        public string SizeText
        {
            // The comparison is ordinal, so sizes that differ only in letter case still show as a
            // change.
            get { return !string.Equals(SizeA, SizeB) ? SizeA + " → " + SizeB : SizeA; }
        }

        public string PlanText
        {
            get
            {
                // A non-empty Issue replaces the plan text. This matches CanApply, which refuses
                // any row with an Issue.
                if (!string.IsNullOrEmpty(Issue)) return Issue;
                switch (Plan)
                {
                    case JoinPlan.MoveElement:
                        // MoveB picks which side's category names the element acted on.
                        return "Move " + (MoveB ? CategoryB : CategoryA);
                    case JoinPlan.StretchEnd:
                        return "Stretch " + (MoveB ? CategoryB : CategoryA) + " end";
                    // Covers Manual and any plan without a wording of its own.
                    default:
                        return "Move it yourself";
                }
            }
        }

        /// <summary>Tone for the plan cell, mirrors the other grids.</summary>
        public string Tone
        {
            // There are three states. Ready means CanApply; Manual means the plan is Manual; Check
            // means an automatic plan blocked by a non-empty Issue.
            get { return CanApply ? "Ready" : (Plan == JoinPlan.Manual ? "Manual" : "Check"); }
        }
    }

    public class ConnectorMatchOptions
    {
        /// <summary>How wide a gap between two ends still counts as a pair.</summary>
        public double ClearanceMm { get; set; } = 25;

        /// <summary>
        /// How far off in angle the ends may be and still join. Beyond this the
        /// fix is no longer "move an element" - the real drawing has a bend
        /// there, and forcing it would distort the model.
        /// </summary>
        public double MaxMisalignDeg { get; set; } = 15;

        /// <summary>
        /// Permit rotating an element when the ends face each other slightly
        /// off-square.
        /// </summary>
        public bool AllowRotate { get; set; } = true;

        /// <summary>
        /// Refuse to join ends whose sizes differ - those need a transition
        /// and should be reviewed, not guessed.
        /// </summary>
        public bool RequireSizeMatch { get; set; } = true;

        public bool ActiveViewOnly { get; set; } = false;
        public bool IncludeEquipment { get; set; } = true;
    }

    public class ConnectorConnectResult
    {
        public int Connected { get; set; }
        public int Failed { get; set; }
        public int Moved { get; set; }
        public int Stretched { get; set; }
        public int Rotated { get; set; }
        public List<string> Warnings { get; } = new List<string>();
    }
}
