/*
 * Gathers the results of a Revit element placement run and turns them into a multi-paragraph text
 * summary. Callers set the counts and add to the lists after construction. Summarize reads
 * everything and changes nothing. All fixed text comes from App.Resources.StringTable, and a
 * paragraph is written only when it has something to report. The level, wall, roof, floor and view
 * id lists are filled by callers but not read here.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Path = System.IO.Path;

namespace ElementPlacement
{
    public sealed class BuildingSummary
    {
        public int Requested { get; set; }

        public int Placed { get; set; }

        public int OriginalsDeleted { get; set; }

        public int Bedrooms { get; set; }

        public int Bathrooms { get; set; }

        public int Kitchens { get; set; }

        public int Balconies { get; set; }

        public int Terraces { get; set; }

        public int Garages { get; set; }

        public int Sheds { get; set; }

        public int Lifts { get; set; }

        /// <summary>
        /// Shown only when Lifts is above zero, formatted with a format string from the string
        /// table.
        /// </summary>
        public double LiftCapacity { get; set; }

        public int Towers { get; set; }

        public int Storeys { get; set; }

        public int Lobbies { get; set; }

        public int Atriums { get; set; }

        public int Windows { get; set; }

        public int Skylights { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Summarize reads these entries twice: once for parts flagged active, and once for up to
        /// six parts with work still remaining.
        /// </summary>
        public List<ProgressInfo> Parts { get; private set; }

        /// <summary>
        /// The private setters mean callers can change the contents of these lists but cannot
        /// replace them, so each list stays the instance the constructor made.
        /// </summary>
        public List<ElementId> LevelIds { get; private set; }

        public List<ElementId> WallIds { get; private set; }

        public List<ElementId> RoofIds { get; private set; }
        public List<ElementId> FloorIds { get; private set; }
        public List<ElementId> ViewIds { get; private set; }
        public List<string> Notes { get; private set; }

        /// <summary>
        /// Creates every list up front, so callers can add items at once and Summarize can read
        /// Parts and Notes without null checks.
        /// </summary>
        public BuildingSummary()
        {
            Parts = new List<ProgressInfo>();
            LevelIds = new List<ElementId>();
            WallIds = new List<ElementId>();
            RoofIds = new List<ElementId>();
            FloorIds = new List<ElementId>();
            ViewIds = new List<ElementId>();
            Notes = new List<string>();
        }

        public string Summarize()
        {
            // The count paragraph is always first and always present, even when all three
            // counts are zero.
            List<string> paragraphs = new List<string>
            {
                string.Format(App.Resources.StringTable.GetString2914(), Requested, Placed, OriginalsDeleted)
            };

            // Room-type counts are gathered in this fixed order into one shared paragraph, and a
            // count of zero or less is left out. For example, Bedrooms 3 and Kitchens 1 with all
            // other counts zero give two entries joined by one separator.
            List<string> roomCounts = new List<string>();
            if (Bedrooms > 0)
                roomCounts.Add(Bedrooms + App.Resources.StringTable.GetString2915());
            if (Bathrooms > 0)
                roomCounts.Add(Bathrooms + App.Resources.StringTable.GetString2916());
            if (Kitchens > 0)
                roomCounts.Add(Kitchens + App.Resources.StringTable.GetString2917());
            if (Balconies > 0)
                roomCounts.Add(Balconies + App.Resources.StringTable.GetString2918());
            if (Terraces > 0)
                roomCounts.Add(Terraces + App.Resources.StringTable.GetString2919());
            if (Garages > 0)
                roomCounts.Add(Garages + App.Resources.StringTable.GetString2920());
            if (Sheds > 0)
                roomCounts.Add(Sheds + App.Resources.StringTable.GetString2921());
            if (Lifts > 0)
                roomCounts.Add(Lifts + App.Resources.StringTable.GetString2922() + LiftCapacity.ToString(App.Resources.StringTable.CachedString955()) + App.Resources.StringTable.GetString2923());
            if (Towers > 0)
                roomCounts.Add(Towers + App.Resources.StringTable.GetString2924());
            if (Storeys > 0)
                roomCounts.Add(Storeys + App.Resources.StringTable.GetString2925());
            if (Lobbies > 0)
                roomCounts.Add(Lobbies + App.Resources.StringTable.GetString2926());
            if (Atriums > 0)
                roomCounts.Add(Atriums + App.Resources.StringTable.GetString2927());
            // If every room count was left out, no paragraph is added at all, rather than a
            // heading with nothing after it.
            if (roomCounts.Count > 0)
                paragraphs.Add(App.Resources.StringTable.GetString2928() + string.Join(App.Resources.StringTable.CachedString716(), roomCounts) + App.Resources.StringTable.StringAt434());
            // Windows and skylights each get their own paragraph instead of joining the room list.
            if (Windows > 0)
                paragraphs.Add(App.Resources.StringTable.GetString2929() + Windows + App.Resources.StringTable.GetString2930());
            if (Skylights > 0)
                paragraphs.Add(Skylights + App.Resources.StringTable.GetString2931());

            // Each active part is listed as its label with Done and Total, whether or not it is
            // finished.
            List<ProgressInfo> activeParts = Parts.Where(part => part.IsActive).ToList();
            if (activeParts.Count > 0)
                paragraphs.Add(App.Resources.StringTable.GetString2932() + string.Join(App.Resources.StringTable.CachedString716(), activeParts.Select(part => part.Label + App.Resources.StringTable.StringAt698() + part.Done + App.Resources.StringTable.StringAt641() + part.Total)) + App.Resources.StringTable.StringAt434());

            // OrderByDescending is stable, so parts with equal Remaining keep their list order.
            // Remaining values 10, 4, 0 and 7 give 10, 7, 4, and the zero is dropped. A part can
            // appear here and also in the active list.
            List<ProgressInfo> partsRemaining = Parts.Where(part => part.Remaining > 0).OrderByDescending(part => part.Remaining).Take(6).ToList();
            if (partsRemaining.Count > 0)
                paragraphs.Add(App.Resources.StringTable.GetString2933() + string.Join(App.Resources.StringTable.CachedString716(), partsRemaining.Select(part => part.Label + App.Resources.StringTable.StringAt696() + part.Remaining + App.Resources.StringTable.StringAt661() + part.Total + App.Resources.StringTable.StringAt697())) + App.Resources.StringTable.StringAt434());

            // Only the first five notes, in the order they were added, are included, and later
            // ones are not mentioned.
            if (Notes.Count > 0)
                paragraphs.Add(App.Resources.StringTable.GetString2934() + string.Join(App.Resources.StringTable.StringAt640(), Notes.Take(5)));

            // Each entry in paragraphs becomes its own paragraph, with a blank line between entries.
            return string.Join(Environment.NewLine + Environment.NewLine, paragraphs);
        }
    }
}
