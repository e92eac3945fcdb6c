using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// What was found when walking outwards from a tick-box selection to
    /// everything connected to it.
    /// </summary>
    public class NetworkExpansion
    {
        /// <summary>The expanded set.</summary>
        public List<ElementId> Ids { get; set; } = new List<ElementId>();

        /// <summary>How many the tick box selection resolved to before the walk.</summary>
        public int Seeds { get; set; }

        /// <summary>How many the walk added that had been left unticked.</summary>
        public int Added { get; set; }

        /// <summary>
        /// Category keys ignore case, so "Pipes" and "pipes" add to one count.
        /// </summary>
        public Dictionary<string, int> AddedByCategory { get; } =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Categories that stayed out.</summary>
        public List<string> UntickedCategories { get; } = new List<string>();

        /// <summary>True when the walk stopped at its ceiling rather than running dry.</summary>
        public bool HitCap { get; set; }

        public string Summary
        {
            get
            {
                // With nothing added, this fixed text is returned and AddedByCategory is not
                // consulted.
                if (Added == 0) return "nothing else is connected to what you ticked";
                // Lists the four biggest categories, largest first.
                string by = string.Join(", ",
                    AddedByCategory.OrderByDescending(kv => kv.Value).Take(4)
                        .Select(kv => $"{kv.Key} {kv.Value:N0}"));
                // Appended only when the walk hit its ceiling.
                return $"+{Added:N0} connected element(s) come too — {by}"
                     + (HitCap ? " · stopped at the cap, so the network is still cut somewhere" : "");
            }
        }

        public override string ToString() => Summary;
    }
}
