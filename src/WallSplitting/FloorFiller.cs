using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace WallSplitting
{
    /// <summary>
    /// The fill under a floor made from walls: a floor as thick as the space between the walls'
    /// base and the top of the fill, on the enclosure's boundary.
    /// </summary>
    public static class FloorFiller
    {
        public enum FillMode
        {
            /// <summary>Up to the underside of the floor found above the bay (the wall top when none).</summary>
            SearchFloors,
            /// <summary>Up to the wall top.</summary>
            Direct
        }

        /// <summary>Sets each row's fill top, depth and loop; offset is a gap left under the top.</summary>
        public static void FillEnclosureRows(Document doc, List<EnclosureRow> rows, FillMode mode, double offset, EnclosureReport report)
        {
            List<Floor> floors = mode == FillMode.SearchFloors ? new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().ToList() : new List<Floor>();
            foreach (EnclosureRow row in rows)
            {
                if (row.Loop == null) continue;
                double top = row.TopZ;
                if (mode == FillMode.SearchFloors)
                {
                    double underside = LowestUndersideAbove(doc, floors, row);
                    if (double.IsNaN(underside)) { report.NoFloorAbove++; row.FillNote = "No floor above: filled to the wall top."; }
                    else top = underside;
                }
                row.FillTopZ = top - offset;
                row.FillDepth = Math.Max(0, row.FillTopZ - row.BaseZ);
                if (row.FillDepth <= 0) { report.FillZeroDepth++; row.FillNote = "No height left to fill."; }
                row.FillLoop = Shift(row.Loop, row.BaseZ);
                row.FillAreaSqFt = row.AreaSqFt;
                row.BaseElevationText = (row.BaseZ * 304.8).ToString("0") + " mm";
                row.FillTopText = (row.FillTopZ * 304.8).ToString("0") + " mm";
                row.FillDepthText = (row.FillDepth * 304.8).ToString("0") + " mm";
                row.FillVolumeText = (row.FillDepth * row.AreaSqFt * 0.028316846592).ToString("0.00") + " m³";
            }
        }

        /// <summary>
        /// One fill floor per row, of a copy of the type as thick as the fill (reused when a copy of
        /// that thickness exists), with the material when one is given.
        /// </summary>
        public static void CreateFills(Document doc, List<EnclosureRow> rows, FloorType type, ElementId materialId, EnclosureReport report)
        {
            foreach (EnclosureRow row in rows)
            {
                if (row.FillDepth <= 0) { report.FillZeroDepth++; continue; }
                FloorType fillType = FillType(doc, type, row.FillDepth, materialId);
                if (fillType == null) { report.FillTypeRefused++; continue; }
                try
                {
                    Floor fill = Floor.Create(doc, new List<CurveLoop> { row.FillLoop ?? row.Loop }, fillType.Id, row.BaseLevelId);
                    if (fill == null) { report.FillRefused++; continue; }
                    // A floor hangs below its top: the top sits at the fill top.
                    Parameter offset = fill.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                    if (offset != null && !offset.IsReadOnly) offset.Set(row.FillTopZ - row.BaseLevelZ);
                    report.FillsCreated++;
                }
                catch (Exception ex)
                {
                    report.FillRefused++;
                    report.Note(ex.Message);
                }
            }
        }

        private static FloorType FillType(Document doc, FloorType type, double depth, ElementId materialId)
        {
            string name = type.Name + " - fill " + Math.Round(depth * 304.8) + " mm";
            FloorType existing = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(t => t.Name == name);
            if (existing != null) return existing;
            try
            {
                FloorType copy = type.Duplicate(name) as FloorType;
                if (copy == null) return null;
                CompoundStructure structure = copy.GetCompoundStructure();
                ElementId material = materialId != ElementId.InvalidElementId ? materialId
                    : structure != null && structure.LayerCount > 0 ? structure.GetLayers()[0].MaterialId : ElementId.InvalidElementId;
                copy.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(depth, MaterialFunctionAssignment.Structure, material) }));
                return copy;
            }
            catch { return null; }
        }

        // The lowest underside, above the bay's base, of the floors whose box covers the bay's first
        // corner; NaN when there is none.
        private static double LowestUndersideAbove(Document doc, List<Floor> floors, EnclosureRow row)
        {
            XYZ corner = row.Loop.First().GetEndPoint(0);
            double best = double.NaN;
            foreach (Floor floor in floors)
            {
                BoundingBoxXYZ box = floor.get_BoundingBox(null);
                if (box == null || corner.X < box.Min.X - 1e-6 || corner.X > box.Max.X + 1e-6 || corner.Y < box.Min.Y - 1e-6 || corner.Y > box.Max.Y + 1e-6) continue;
                if (box.Min.Z > row.BaseZ && (double.IsNaN(best) || box.Min.Z < best)) best = box.Min.Z;
            }
            return best;
        }

        private static CurveLoop Shift(CurveLoop loop, double z)
        {
            List<XYZ> ring = loop.Select(c => c.GetEndPoint(0)).ToList();
            return EnclosureBuilder.Loop(ring, z);
        }
    }
}
