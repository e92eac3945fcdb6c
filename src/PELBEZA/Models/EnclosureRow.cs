using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    // One enclosed bay. Floor creation fills LevelZ upward; Fill creation fills
    // BaseZ..ceiling because a fill hangs *below* its bounding floor and has no room
    // of its own. Both read the same ring/walls/area fields.

    public class EnclosureRow
    {
        /// <summary>
        /// The Include/Fill columns and notes below are grid-facing. The fields above them are the
        /// geometry the floor and fill steps read.
        /// </summary>
        public CurveLoop Loop;
        public ElementId TopLevelId;
        public double TopZ;
        public double LevelZ;              // the level the floor found goes on: the bottom
                                           // walls' own base level, not the parser's TopZ.
        public List<ElementId> WallIds;
        public double AreaSqFt;
        public CurveLoop FloorLoop;        // the bay the floor actually covers
        public double FloorAreaSqFt;

        // Consumed and rewritten by EnclosureFillTool.
        public double BaseZ;
        public ElementId BaseLevelId;
        public double BaseLevelZ;
        public CurveLoop FillLoop;
        public double FillAreaSqFt;
        public double FillTopZ;
        public double FillDepth;
        public bool Include { get; set; }
        public string LevelName { get; set; }
        public string TopElevationText { get; set; }
        public string AreaText { get; set; }
        public int WallCount { get; set; }
        public string Note { get; set; }

        // Fill columns. FillTopZ/FillDepth are raw numbers so Create() does not
        // re-parse; the *Text columns are what the grid shows.
        public string BaseLevelName { get; set; }
        /// <summary>
        /// Separate from Include, so a bay's fill can be ticked or unticked on its own, apart from
        /// its floor.
        /// </summary>
        public bool FillInclude { get; set; }
        public string BaseElevationText { get; set; }
        public string FillTopText { get; set; }
        public string FillDepthText { get; set; }
        public string FillVolumeText { get; set; }
        public string FillNote { get; set; }

        /// <summary>
        /// Every bay found starts ticked for both floor and fill. WallIds and the notes start
        /// non-null so callers can add or append without a null check.
        /// </summary>
        public EnclosureRow()
        {
            Include = true;
            FillInclude = true;
            WallIds = new List<ElementId>();
            Note = string.Empty;
            FillNote = string.Empty;
        }

        /// <summary>
        /// Falls back to "?" for a row whose level name or area text has not been filled in yet.
        /// </summary>
        public override string ToString() => (LevelName ?? "?") + " — " + (AreaText ?? "?");
    }

    // What Create did and what it refused, per group. Every skipped loop says
    // why in the dialog so the user can rebuild an enclosure, run the tool a
    // second time, and know exactly which rings are still open.
    public class EnclosureReport
    {
        public int OpenRing;       // segments arrived but walked into a dead end
        public int TooFewWalls;    // fewer than three walls
        public int UnsupportedCurve;
        public int NoLevel;
        public int OffsetCollapsed; // ring collapsed when offset to the chosen face
        public int LoopRefused;    // Revit rejected the finished boundary
        public int NestedRing;      // ring lies inside another selected ring — reported, not holed
        public int FlatRing;        // ring enclosed no area — only one side of the space was selected
        public int SelfIntersecting;
        public int FloorsCreated;
        public int FloorRefused;

        public int FillsCreated;
        public int FillRefused;
        public int FillZeroDepth;   // BaseZ already at or above FillTopZ — nothing to fill
        public int FillTypeRefused; // Revit refused a floor type that thick
        public int NoFloorAbove;    // enclosure had no floor above — filled to the wall top instead

        public string FirstError;
        public List<Autodesk.Revit.DB.Curve> LastBoundary;
        public List<string> LastBoundaryOwners;
        public string Context;   // the group key + which Revit call, so a fail is findable

        /// <summary>
        /// Keeps only the first message; later ones are dropped, so FirstError always points at the
        /// earliest failure recorded.
        /// </summary>
        public void Note(string message)
        {
            if (string.IsNullOrEmpty(FirstError)) FirstError = message;
        }

        /// <summary>
        /// Every counter except FloorsCreated and FillsCreated. NoFloorAbove counts here even
        /// though a fill was still made, because the fill went to the wall top instead.
        /// </summary>
        public bool AnyRefusal =>
            OpenRing + TooFewWalls + UnsupportedCurve + NoLevel + OffsetCollapsed +
            LoopRefused + NestedRing + FloorRefused + FlatRing + SelfIntersecting +
            FillRefused + FillZeroDepth + FillTypeRefused + NoFloorAbove > 0;

        /// <summary>
        /// Lines come out in this fixed order and zero counters are left out. FloorsCreated = 2
        /// with OpenRing = 1 gives "2 floor(s) created.\n1 group(s) did not close into a ring."
        /// Context and FirstError follow after a blank line.
        /// </summary>
        public string Summary()
        {
            var sb = new System.Text.StringBuilder();
            Add(sb, FloorsCreated, "floor(s) created");
            Add(sb, OpenRing, "group(s) did not close into a ring");
            Add(sb, TooFewWalls, "component(s) had fewer than 3 walls");
            Add(sb, UnsupportedCurve, "wall(s) had an unsupported location curve");
            Add(sb, NoLevel, "wall(s) had no readable level constraint");
            Add(sb, FlatRing, "ring(s) enclosed no area — only one side of the space was selected");
            Add(sb, OffsetCollapsed, "ring(s) collapsed when offset to the chosen face");
            Add(sb, LoopRefused, "loop(s) refused by Revit");
            Add(sb, SelfIntersecting, "boundary self-intersected — not a simple loop");
            Add(sb, NestedRing, "nested ring(s) reported, not cut as holes");
            Add(sb, FloorRefused, "floor(s) refused by Revit");
            Add(sb, FillsCreated, "fill(s) created");
            Add(sb, NoFloorAbove, "enclosure(s) had no floor above — filled to the wall top instead");
            Add(sb, FillZeroDepth, "bay(s) had no height left to fill");
            Add(sb, FillTypeRefused, "fill(s) skipped — Revit refused a floor type that thick");
            Add(sb, FillRefused, "fill(s) refused by Revit");
            if (sb.Length == 0) sb.Append("Nothing to report.");
            if (!string.IsNullOrEmpty(Context)) sb.Append("\n\n" + Context + ".");
            if (!string.IsNullOrEmpty(FirstError)) sb.Append("\n\nFirst error: " + FirstError);
            return sb.ToString();
        }

        /// <summary>
        /// Skips zero and negative counts. The newline goes only between lines, so the text never
        /// starts with one.
        /// </summary>
        static void Add(System.Text.StringBuilder sb, int n, string label)
        {
            if (n <= 0) return;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(n).Append(' ').Append(label).Append('.');
        }
    }
}
