/*
 * Compares one element with its recorded position. It holds the recorded row, the current level,
 * the status, the distance and the offset, and derives the text and tone a view shows.
 */
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One element, compared against its recorded position.
    /// </summary>
    public class PositionDiffRow
    {
        public PositionRow Was { get; set; }
        public string      LevelNow { get; set; } = "";
        public ElementId   Id { get; set; }
        public PositionStatus Status { get; set; }
        public double      DistanceM { get; set; }
        public XYZ         Delta { get; set; } = XYZ.Zero;
        public bool        ShapeChanged { get; set; }

        // What the view binds to.
        public string Category   { get { return Was?.Category  ?? ""; } }
        /// <summary>
        /// Each of these falls back to an empty string when no recorded row is attached.
        /// </summary>
        public string Family     { get { return Was?.Family    ?? ""; } }
        public string TypeName   { get { return Was?.TypeName  ?? ""; } }
        public string IdText     { get { return Was?.IdText    ?? ""; } }
        public string LevelWas   { get { return Was?.Level     ?? ""; } }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case PositionStatus.Moved:        return "Moved";
                    case PositionStatus.LevelChanged: return "Level changed";
                    case PositionStatus.Missing:      return "Missing";
                    default:                          return "Unchanged";
                }
            }
        }

        public string DistanceText
        {
            get
            {
                if (Status == PositionStatus.Missing) return "—";
                // Distances below 0.0005 m show as 0; others print with up to three decimals, so
                // 0.01234 gives "0.012 m".
                if (DistanceM < 0.0005) return "0";
                return DistanceM.ToString("0.###") + " m";
            }
        }

        /// <summary>
        /// Only a moved element whose shape is unchanged can be restored; a level change alone
        /// never qualifies.
        /// </summary>
        public bool CanRestore { get { return Status == PositionStatus.Moved && !ShapeChanged; } }

        /// <summary>
        /// Missing maps to Critical and Unchanged to Pass; Moved, LevelChanged and any other status
        /// map to Warning.
        /// </summary>
        public HealthSeverity Tone
        {
            get
            {
                if (Status == PositionStatus.Missing) return HealthSeverity.Critical;
                if (Status == PositionStatus.Unchanged) return HealthSeverity.Pass;
                return HealthSeverity.Warning;
            }
        }
    }
}
