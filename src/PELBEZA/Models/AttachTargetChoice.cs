using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    // What the Segments combo offers to hang lines off: the walls that did not attach (by default),
    // every selected wall, or a category. "Everything linked" is not an option: draping a corridor
    // onto every wall in an architect's model, where most of those walls are nowhere near the big
    // boxes, is exactly the "useless stuff along the walls" that would have to be undone by hand.
    // An absent category is still an option: it draws nothing until one is placed.
    public sealed class AttachTargetChoice
    {
        public string Label { get; set; }
        public List<BuiltInCategory> Categories;
        /// <summary>
        /// Categories starts empty, never null, so callers can enumerate it without a check.
        /// ToString returns Label, so a combo box with no item template shows the label.
        /// </summary>
        public AttachTargetChoice() { Label = string.Empty; Categories = new List<BuiltInCategory>(); }
        public override string ToString() => Label ?? string.Empty;
    }
}
