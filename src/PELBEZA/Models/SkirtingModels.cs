/*
 * Plain data holders with no change notification: a skirting type choice, which is either
 * automatic or a wall type with a width, and a skirting piece with stations, lateral centre, size
 * and overlap.
 */
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public sealed class SkirtingTypeChoice
    {
        public bool IsAuto;

        public ElementId WallTypeId;

        public double WidthFeet;
        public string Label { get; set; }

        /// <summary>
        /// The defaults keep Label non-null and leave the wall type id invalid until one is
        /// assigned.
        /// </summary>
        public SkirtingTypeChoice() { Label = string.Empty; WallTypeId = ElementId.InvalidElementId; }

        public override string ToString() => Label ?? string.Empty;
    }

    public sealed class SkirtingPiece
    {
        public double Station0, Station1;
        public bool AtHostStart, AtHostEnd;

        public double LateralCentre;

        public double Width;

        public double BottomZ, Height;

        public double LengthFeet;
        public double OverlapFeet;

        /// <summary>
        /// Numbers are formatted with up to three decimals in the current culture.
        /// </summary>
        public override string ToString() =>
            "piece " + Station0.ToString("0.###") + " to " + Station1.ToString("0.###")
            + " lateral " + LateralCentre.ToString("0.###") + " w " + Width.ToString("0.###");
    }
}
