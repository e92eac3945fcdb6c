using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using CadWallImport;

namespace PELBEZA.Tests
{
    /// <summary>Writes small ASCII DXF files for the walls tests.</summary>
    internal static class WallsTestData
    {
        public static string Dxf(params string[] entities)
        {
            var lines = new List<string> { "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1015", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
                "0", "SECTION", "2", "TABLES", "0", "TABLE", "2", "LAYER", "0", "LAYER", "2", "EMPTY", "0", "ENDTAB", "0", "ENDSEC",
                "0", "SECTION", "2", "ENTITIES" };
            foreach (string entity in entities) lines.AddRange(entity.Split('|'));
            lines.AddRange(new[] { "0", "ENDSEC", "0", "EOF" });
            string path = Path.Combine(TestEnvironment.NewFolder(), "plan.dxf");
            File.WriteAllLines(path, lines);
            return path;
        }

        public static string Line(string layer, double x1, double y1, double x2, double y2)
        {
            return string.Join("|", "0", "LINE", "5", "1A", "8", layer, "10", N(x1), "20", N(y1), "30", "0", "11", N(x2), "21", N(y2), "31", "0");
        }

        // An ARC by centre, radius and start and end angles in degrees (anticlockwise).
        public static string Arc(string layer, double cx, double cy, double radius, double start, double end)
        {
            return string.Join("|", "0", "ARC", "5", "3C", "8", layer, "10", N(cx), "20", N(cy), "30", "0", "40", N(radius), "50", N(start), "51", N(end));
        }

        // Wall faces on layer WALLS, written to a DXF and drawn alike in a CAD link of the document:
        // paths through x,y corners and arcs (Arc's numbers). The options are the CAD to walls
        // window's for that link, a wall type 0.5 ft wide and a level.
        public static PlanOptions CadPlan(Document doc, double[][] paths, params double[][] arcs)
        {
            var link = doc.AddElement(new ImportInstance());
            var curves = new List<GeometryObject>();
            var dxf = new List<string>();
            foreach (var xy in paths)
                for (int i = 0, j = 1; j < xy.Length / 2; i++, j++)
                {
                    dxf.Add(Line("WALLS", xy[2 * i], xy[2 * i + 1], xy[2 * j], xy[2 * j + 1]));
                    curves.Add(Autodesk.Revit.DB.Line.CreateBound(new XYZ(xy[2 * i], xy[2 * i + 1], 0), new XYZ(xy[2 * j], xy[2 * j + 1], 0)));
                }
            foreach (var a in arcs)
            {
                dxf.Add(Arc("WALLS", a[0], a[1], a[2], a[3], a[4]));
                curves.Add(Autodesk.Revit.DB.Arc.Create(new XYZ(a[0], a[1], 0), a[2], a[3] * System.Math.PI / 180, a[4] * System.Math.PI / 180, XYZ.BasisX, XYZ.BasisY));
            }
            link.ModelGeometry = new GeometryElement(curves);
            var level = doc.AddElement(new Level { Name = "L1", Elevation = 2 });
            var type = doc.AddElement(new WallType { Name = "W", Width = 0.5 });
            return new PlanOptions { Document = doc, SourceId = link.Id.Value, ViewName = Dxf(dxf.ToArray()), LevelName = "WALLS", FamilyName = "TEXT",
                BaseLevelId = type.Id, TopLevelId = level.Id, MinRunLength = 0.2, MaxRunLength = 2 };
        }

        // A closed LWPOLYLINE; bulges[i] belongs to the segment leaving vertex i.
        public static string Polyline(string layer, double[] xy, double[] bulges)
        {
            var parts = new List<string> { "0", "LWPOLYLINE", "5", "2B", "8", layer, "90", (xy.Length / 2).ToString(), "70", "1" };
            for (int i = 0; i < xy.Length / 2; i++)
            {
                parts.AddRange(new[] { "10", N(xy[2 * i]), "20", N(xy[2 * i + 1]) });
                if (bulges != null && bulges[i] != 0) parts.AddRange(new[] { "42", N(bulges[i]) });
            }
            return string.Join("|", parts);
        }

        // A rectangle of walls (feet) on a level at elevation 0, 10 ft high, 1 ft thick.
        public static List<Wall> Room(Document doc, double width, double depth, out Level level)
        {
            level = doc.AddElement(new Level { Name = "L0", Elevation = 0 });
            var type = doc.AddElement(new WallType { Name = "W1", Width = 1.0 });
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(width, 0, 0), new XYZ(width, depth, 0), new XYZ(0, depth, 0) };
            var walls = new List<Wall>();
            for (int i = 0; i < 4; i++)
                walls.Add(Wall.Create(doc, Autodesk.Revit.DB.Line.CreateBound(corners[i], corners[(i + 1) % 4]), type.Id, level.Id, 10, 0, false, false));
            return walls;
        }

        // Gives a wall type one sweep at the base, drawn with the profile given.
        public static void AddSweep(WallType type, ElementId profileId)
        {
            var structure = CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(1.0, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) });
            structure.IsVerticallyCompound = true;
            structure.AddWallSweep(new WallSweepInfo(WallSweepType.Sweep, false) { Id = 1, Distance = 0, ProfileId = profileId });
            type.SetCompoundStructure(structure);
        }

        public static string N(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
