/*
 * Holds the data for one wall route, an ordered list of path segments with labels, a width and an
 * angle-tolerance flag, together with fillet radius and distance settings. Lengths are stored in
 * feet and converted to millimetres or metres only in the text output.
 */
using System.Collections.Generic;
using Alignment;
using App.Resources;

namespace CadWallImport
{
    public sealed class FilletSettings
    {
        /// <summary>
        /// Radii are stored in feet and multiplied by 304.8 so the text shows millimetres.
        /// </summary>
        public override string ToString() => $"{StringTable.CachedString749()}{(MinFilletRadius * 304.8).ToString(StringTable.StringAt659())}{StringTable.StringAt544()}{(MaxFilletRadius * 304.8).ToString(StringTable.StringAt659())}{StringTable.CachedString750()}{RadiusRatio}";
        public double MinFilletRadius = Geometry2D.MmToFeet(60);
        public double MaxFilletRadius = Geometry2D.MmToFeet(600);
        public double RadiusRatio = 0.4;
        public double SearchDistance = Geometry2D.MmToFeet(150);
        public double AngleTolerance = 0.03490658503988659;
        public double SnapDistance = Geometry2D.MmToFeet(5);
    }

    public sealed class Route
    {
        public int Id;
        /// <summary>
        /// Segments are expected in path order, and the planner edits them in place.
        /// </summary>
        public readonly List<Geometry2D.PathSegment> Segments = new();
        public readonly List<string> Labels = new();
        public double Width;
        public bool UseAngleTolerance;
        /// <summary>
        /// Sums segment lengths in feet, and returns 0 for an empty route.
        /// </summary>
        public double Length()
        {
            double total = 0;
            for (int i = 0; i < Segments.Count; i++)
                total += Segments[i].Length;

            return total;
        }

        /// <summary>
        /// Length is shown in metres (×0.3048) and width in millimetres (×304.8).
        /// </summary>
        public override string ToString() =>
            $"{StringTable.StringAt671()}{Id}{StringTable.D()}{Segments.Count}{StringTable.CachedString751()}{(Length() * 0.3048).ToString(StringTable.StringAt674())}{StringTable.CachedString752()}{(Width * 304.8).ToString(StringTable.StringAt659())}{StringTable.CachedString753()}";
    }
}
