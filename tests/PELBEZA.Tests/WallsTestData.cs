using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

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

        public static string N(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
