using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>What the skirting run did. Written once at the end of it.</summary>
    public sealed class SkirtingReport
    {

        public int WallsCreated;
        public double LengthCreatedFeet;
        public readonly List<ElementId> CreatedIds = new List<ElementId>();

        public int TypesUpdated;
        public int SweepsRemoved;
        public int InstanceSweepsDeleted;

        /// <summary>Skirting wall types made or reused by the run.</summary>
        public int TypesCreated;
        public int TypesReused;

        // ---- corners ----
        public int CornersMitred;
        public int CornersLeftOpen;

        /// <summary>Where three or more skirting walls meet. Left as they are.</summary>
        public int CornersSkippedBusy;

        /// <summary>Corners where the two skirtings are on different sides of
        /// their hosts. Left open.</summary>
        public int CornersSkippedMixed;

        /// <summary>Two straight runs that meet at different offsets. Left open.</summary>
        public int CornersSkippedParallel;

        /// <summary>Corners whose meeting point is too far away. Left open.</summary>
        public int CornersSkippedFar;

        // ---- the walls the skirting sits in ----
        public int HostsJoinedForEmbed;
        public int HostsMovedBack;

        /// <summary>Hosts carrying skirting on both sides. Left where they are.</summary>
        public int HostsBothSides;

        /// <summary>Hosts carrying more than one converted sweep. Left where
        /// they are.</summary>
        public int HostsTwoSweeps;

        /// <summary>Curved hosts. Left where they are.</summary>
        public int HostsCurved;

        /// <summary>Hosts inside a model group. Left where they are.</summary>
        public int HostsMoveSkippedGrouped;

        /// <summary>Hosts pinned in place. Left where they are.</summary>
        public int HostsMoveSkippedPinned;

        /// <summary>Hosts whose faces could not be measured. Left where they are.</summary>
        public int HostsMoveUnmeasured;

        /// <summary>Hosts Revit refused to move.</summary>
        public int HostsMoveRefused;

        /// <summary>Hosts moved onto a copy of their type that keeps the sweep.</summary>
        public int HostsParked;

        /// <summary>Types left as they were because Revit would not move a
        /// failed host off them.</summary>
        public int TypesNotConverted;

        /// <summary>Skirting walls that were created and then removed again
        /// for the reason above.</summary>
        public int WallsUnwound;

        public int PiecesRefusedByRevit;
        public int PiecesTooShort;

        /// <summary>Walls whose size came from the profile family rather than
        /// from measuring the sweep.</summary>
        public int PiecesEstimated;

        /// <summary>Hosts whose sweep could not be measured.</summary>
        public int HostsUnmeasured;
        public int HostsInGroups;
        public int HostsSkipped;
        /// <summary>
        /// Warnings are added to directly with no duplicate check, unlike Notes, which go through
        /// Note.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();

        public readonly List<string> Notes = new List<string>();

        /// <summary>The first reason Revit gave for refusing a piece, so the
        /// summary can say something better than a count.</summary>
        public string FirstRefusal = "";

        /// <summary>
        /// True when Revit rolled the whole run back, so nothing was changed.
        /// </summary>
        public bool RolledBack;

        /// <summary>
        /// Null or empty text and exact duplicates are dropped. Contains scans the whole list, so
        /// each call grows linearly with the number of notes.
        /// </summary>
        public void Note(string text)
        {
            if (string.IsNullOrEmpty(text) || Notes.Contains(text)) return;
            Notes.Add(text);
        }

        public string Summary(string lengthText)
        {
            var sb = new StringBuilder();
            // A rollback replaces only the creation lines. The skipped and refused counts below
            // are printed either way.
            if (RolledBack)
            {
                sb.AppendLine("Revit rolled the whole run back. Nothing was changed.");
            }
            else
            {
                // A null or empty lengthText drops the total, giving "Created 3 skirting wall(s)."
                // ToString always takes this path.
                sb.AppendLine("Created " + WallsCreated + " skirting wall(s)"
                              + (string.IsNullOrEmpty(lengthText) ? "." : ", " + lengthText + " in total."));
                // Shown when either count is non-zero, so a line such as "Removed 0 sweep(s) from
                // 2 wall type(s)." can appear.
                if (SweepsRemoved > 0 || TypesUpdated > 0)
                    sb.AppendLine("Removed " + SweepsRemoved + " sweep(s) from " + TypesUpdated + " wall type(s).");
                if (InstanceSweepsDeleted > 0)
                    sb.AppendLine("Deleted " + InstanceSweepsDeleted + " standalone sweep(s).");
                if (TypesCreated > 0 || TypesReused > 0)
                    sb.AppendLine("Skirting wall types: " + TypesCreated + " created, " + TypesReused + " reused.");
                // The corner block appears when any corner count is non-zero. Inside it the mitred
                // line is written even at zero, and each other line only when its own count is
                // above zero.
                if (CornersMitred > 0 || CornersLeftOpen > 0 || CornersSkippedBusy > 0 || CornersSkippedMixed > 0
                    || CornersSkippedParallel > 0 || CornersSkippedFar > 0)
                {
                    sb.AppendLine("Corners mitred: " + CornersMitred);
                    Line(sb, "    left open because Revit joined something else there", CornersLeftOpen);
                    Line(sb, "    left where three or more walls meet", CornersSkippedBusy);
                    Line(sb, "    left where the two skirtings are on different sides", CornersSkippedMixed);
                    Line(sb, "    left where two straight runs sit at different offsets", CornersSkippedParallel);
                    Line(sb, "    left because the meeting point is too far away", CornersSkippedFar);
                }
                if (HostsMovedBack > 0)
                    sb.AppendLine("Host walls set back by the skirting thickness: " + HostsMovedBack
                                  + ". The skirting finishes flush with where the wall face was.");
                if (HostsJoinedForEmbed > 0)
                    sb.AppendLine(HostsJoinedForEmbed + " wall(s) joined to their host so the skirting cuts the "
                                  + "finish it sits in.");
                if (PiecesEstimated > 0)
                    sb.AppendLine(PiecesEstimated + " wall(s) were sized from the profile family because the sweep "
                                  + "had no geometry to measure. Check those.");
            }
            Line(sb, "Hosts left where they are, carrying skirting on both sides", HostsBothSides);
            Line(sb, "Hosts left where they are, carrying more than one converted sweep", HostsTwoSweeps);
            Line(sb, "Hosts left where they are, curved", HostsCurved);
            Line(sb, "Hosts left where they are, in a model group", HostsMoveSkippedGrouped);
            Line(sb, "Hosts left where they are, pinned", HostsMoveSkippedPinned);
            Line(sb, "Hosts left where they are, face could not be measured", HostsMoveUnmeasured);
            Line(sb, "Hosts Revit refused to move", HostsMoveRefused);
            Line(sb, "Hosts moved onto a copy of their type that keeps the sweep", HostsParked);
            Line(sb, "Types left as they were because a failed host could not be moved off them", TypesNotConverted);
            Line(sb, "Walls removed again for that reason", WallsUnwound);
            Line(sb, "Hosts whose sweep could not be measured", HostsUnmeasured);
            Line(sb, "Hosts inside model groups (skirting created outside the group)", HostsInGroups);
            Line(sb, "Hosts skipped", HostsSkipped);
            Line(sb, "Pieces refused by Revit", PiecesRefusedByRevit);
            // FirstRefusal starts as an empty string, so Length is read without a null check. The
            // reason is shown only when at least one piece was refused.
            if (PiecesRefusedByRevit > 0 && FirstRefusal.Length > 0)
                sb.AppendLine("    first reason: " + FirstRefusal);
            Line(sb, "Pieces too short to build", PiecesTooShort);

            if (Notes.Count > 0)
            {
                sb.AppendLine();
                // At most eight notes are listed. With 11 notes, eight are printed followed by
                // "...and 3 more."
                for (int i = 0; i < Notes.Count && i < 8; i++)
                    sb.AppendLine("  - " + Notes[i]);
                if (Notes.Count > 8) sb.AppendLine("  ...and " + (Notes.Count - 8) + " more.");
            }
            if (Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Revit warnings recorded (" + Warnings.Count + "):");
                // Same cap of eight as the notes. With 10 warnings the tail reads "...and 2 more."
                for (int i = 0; i < Warnings.Count && i < 8; i++)
                    sb.AppendLine("  - " + Warnings[i]);
                if (Warnings.Count > 8) sb.AppendLine("  ...and " + (Warnings.Count - 8) + " more.");
            }
            // TrimEnd strips the newline left by the last AppendLine. When nothing was rolled back
            // and every count is zero, the text is still "Created 0 skirting wall(s)."
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Zero counts are never written, so an untouched category leaves no line in the summary.
        /// </summary>
        private static void Line(StringBuilder sb, string label, int n)
        {
            if (n > 0) sb.AppendLine(label + ": " + n);
        }

        /// <summary>
        /// Passes null, so this text never carries a length total.
        /// </summary>
        public override string ToString() => Summary(null);
    }
}
