/*
 * Groups PlacementRequest items under a numbered, coded set and builds status and message text by
 * joining StringTable entries with the set's number, item count and code.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;

namespace ElementPlacement
{
    public sealed class ElementSet2
    {
        public int       Number      { get; set; }
        public string    Title       { get; set; }
        public ElementId SourceId    { get; set; }
        public ElementId TargetId    { get; set; }
        public string    Code        { get; set; }
        public string    Note        { get; set; }
        public bool      IsValid     { get; set; }
        public long      Stamp       { get; set; }
        public string    Description { get; set; }
        /// <summary>
        /// The constructor creates this list and the setter is private, so callers fill the
        /// existing list rather than replace it.
        /// </summary>
        public List<PlacementRequest> Items { get; private set; }

        public ElementSet2()
        {
            Items = new List<PlacementRequest>();
        }

        public int ItemCount => Items.Count;

        /// <summary>
        /// Despite the method-like name this is a property; each read builds a new list of the
        /// items' SourceId values in item order, keeping duplicates.
        /// </summary>
        public List<ElementId> GetElementIds => Items.Select(item => item.SourceId).ToList();

        /// <summary>
        /// The Count check makes an empty set not valid, since All alone returns true for no items.
        /// </summary>
        public bool AllValid => Items.Count > 0 && Items.All(item => item.IsEnabled);

        public string GetStatusText()
        {
            return AllValid ? StringTable.GetString2940() : StringTable.GetString2941();
        }

        public string BuildMessage(int total)
        {
            // With no Description, one entry is used for exactly one item and another for zero or
            // several.
            string what = string.IsNullOrEmpty(Description)
                ? (ItemCount == 1 ? StringTable.GetString2944() : StringTable.GetString2943())
                : Description;
            return StringTable.GetString2942() + Number.ToString() + StringTable.StringAt661() + total.ToString()
                + StringTable.StringAt640() + ItemCount.ToString() + StringTable.CachedString956() + what
                + StringTable.GetString2945() + Code;
        }

        public override string ToString()
        {
            return Code + StringTable.StringAt696() + ItemCount.ToString() + StringTable.StringAt697();
        }
    }
}
