// Stand-in for the netDxf library (not served here): the parser behind DxfDocument.Load. It reads the ASCII group
// code/value pairs of the HEADER, TABLES (LAYER) and ENTITIES sections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using netDxf.Entities;
using netDxf.Header;
using netDxf.Tables;
using netDxf.Units;

namespace netDxf
{
    internal sealed class DxfReader
    {
        private readonly List<KeyValuePair<int, string>> pairs = new List<KeyValuePair<int, string>>();
        private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
        private DxfDocument document;
        private int index;

        /// <summary>
        /// Only ASCII DXF is read: the first line of a binary file is not a group code, so it
        /// throws, while netDxf also loads binary DXF.
        /// </summary>
        public DxfReader(TextReader reader)
        {
            string codeLine;
            while ((codeLine = reader.ReadLine()) != null)
            {
                string value = reader.ReadLine();
                if (value == null) break;
                if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new FormatException("Not an ASCII DXF group code: " + codeLine.Trim());
                pairs.Add(new KeyValuePair<int, string>(code, value));
            }
        }

        public DxfDocument Read()
        {
            document = new DxfDocument();
            GetLayer("0");
            List<KeyValuePair<Leader, string>> annotations = new List<KeyValuePair<Leader, string>>();
            Dictionary<string, EntityObject> byHandle = new Dictionary<string, EntityObject>(StringComparer.OrdinalIgnoreCase);
            string section = null;
            index = 0;
            while (index < pairs.Count)
            {
                KeyValuePair<int, string> pair = pairs[index];
                if (pair.Key != 0) { index++; continue; }
                string name = pair.Value.Trim();
                if (name == "SECTION")
                {
                    index++;
                    section = index < pairs.Count && pairs[index].Key == 2 ? pairs[index].Value.Trim() : null;
                    index++;
                    if (section == "HEADER") ReadHeader();
                    continue;
                }
                if (name == "ENDSEC") { section = null; index++; continue; }
                if (name == "EOF") break;

                // Records of the other sections, such as BLOCKS and OBJECTS, are read past and
                // dropped here; netDxf reads those too.
                List<KeyValuePair<int, string>> record = ReadRecord();
                if (section == "TABLES" && name == "LAYER")
                {
                    // Only the layer's name is taken here; netDxf also reads its color, linetype
                    // and other settings.
                    string layerName = First(record, 2);
                    if (layerName != null) GetLayer(layerName.Trim());
                }
                else if (section == "ENTITIES")
                {
                    EntityObject entity = CreateEntity(name, record);
                    if (entity == null) continue;
                    entity.Handle = First(record, 5)?.Trim();
                    entity.Layer = GetLayer((First(record, 8) ?? "0").Trim());
                    document.Entities.Items.Add(entity);
                    if (entity.Handle != null) byHandle[entity.Handle] = entity;
                    // A leader names its text by handle (code 340); the text may come later.
                    if (entity is Leader leader && First(record, 340) != null)
                        annotations.Add(new KeyValuePair<Leader, string>(leader, First(record, 340).Trim()));
                }
            }
            foreach (KeyValuePair<Leader, string> link in annotations)
                if (byHandle.TryGetValue(link.Value, out EntityObject annotation)) link.Key.Annotation = annotation;
            return document;
        }

        /// <summary>
        /// Only $ACADVER and $INSUNITS are kept here; netDxf reads the other header variables too.
        /// </summary>
        private void ReadHeader()
        {
            // Header variables: code 9 names the variable, the next pair holds its value.
            while (index < pairs.Count && pairs[index].Key != 0)
            {
                if (pairs[index].Key == 9 && index + 1 < pairs.Count)
                {
                    string variable = pairs[index].Value.Trim();
                    string value = pairs[index + 1].Value.Trim();
                    if (variable == "$ACADVER") document.DrawingVariables.AcadVer = Version(value);
                    else if (variable == "$INSUNITS" && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int units)
                             && Enum.IsDefined(typeof(DrawingUnits), units))
                        document.DrawingVariables.InsUnits = (DrawingUnits)units;
                }
                index++;
            }
        }

        private static DxfVersion Version(string code)
        {
            switch (code)
            {
                case "AC1009": return DxfVersion.AutoCad12;
                case "AC1015": return DxfVersion.AutoCad2000;
                case "AC1018": return DxfVersion.AutoCad2004;
                case "AC1021": return DxfVersion.AutoCad2007;
                case "AC1024": return DxfVersion.AutoCad2010;
                case "AC1027": return DxfVersion.AutoCad2013;
                case "AC1032": return DxfVersion.AutoCad2018;
                default: return DxfVersion.Unknown;
            }
        }

        // The pairs after a code 0 up to the next code 0; index ends on that next code 0.
        private List<KeyValuePair<int, string>> ReadRecord()
        {
            List<KeyValuePair<int, string>> record = new List<KeyValuePair<int, string>>();
            index++;
            while (index < pairs.Count && pairs[index].Key != 0) record.Add(pairs[index++]);
            return record;
        }

        private EntityObject CreateEntity(string name, List<KeyValuePair<int, string>> record)
        {
            switch (name)
            {
                case "LINE":
                    return new Line { StartPoint = Point3(record, 10), EndPoint = Point3(record, 11) };
                case "ARC":
                    return new Arc { Center = Point3(record, 10), Radius = Number(record, 40), StartAngle = Number(record, 50), EndAngle = Number(record, 51) };
                case "TEXT":
                    return new Text { Position = Point3(record, 10), Value = First(record, 1) };
                case "MTEXT":
                    return new MText { Position = Point3(record, 10), Value = MTextValue(record) };
                case "LWPOLYLINE":
                    return LwPolyline(record);
                case "POLYLINE":
                    return Polyline(record);
                case "LEADER":
                    Leader leader = new Leader();
                    for (int i = 0; i < record.Count; i++)
                        if (record[i].Key == 10) leader.Vertexes.Add(new Vector2(Parse(record[i].Value), Following(record, i, 20)));
                    return leader;
                // Other entity types, such as CIRCLE, ELLIPSE or INSERT, give null and are dropped
                // here, though netDxf reads them.
                default:
                    return null;
            }
        }

        private static Polyline2D LwPolyline(List<KeyValuePair<int, string>> record)
        {
            Polyline2D polyline = new Polyline2D { IsClosed = (Integer(record, 70) & 1) != 0 };
            Polyline2DVertex vertex = null;
            foreach (KeyValuePair<int, string> pair in record)
            {
                if (pair.Key == 10)
                {
                    vertex = new Polyline2DVertex { Position = new Vector2(Parse(pair.Value), 0) };
                    polyline.Vertexes.Add(vertex);
                }
                else if (pair.Key == 20 && vertex != null) vertex.Position = new Vector2(vertex.Position.X, Parse(pair.Value));
                else if (pair.Key == 42 && vertex != null) vertex.Bulge = Parse(pair.Value);
            }
            return polyline;
        }

        // An old-style POLYLINE: its VERTEX records follow up to SEQEND. 3D polylines and meshes
        // (flags 8, 16, 64) are not 2D polylines and are skipped.
        private Polyline2D Polyline(List<KeyValuePair<int, string>> record)
        {
            int flags = Integer(record, 70);
            Polyline2D polyline = new Polyline2D { IsClosed = (flags & 1) != 0 };
            while (index < pairs.Count && pairs[index].Value.Trim() == "VERTEX")
            {
                List<KeyValuePair<int, string>> vertex = ReadRecord();
                // Spline frame control points (flag 16) are not on the curve.
                if ((Integer(vertex, 70) & 16) != 0) continue;
                Vector3 position = Point3(vertex, 10);
                polyline.Vertexes.Add(new Polyline2DVertex { Position = new Vector2(position.X, position.Y), Bulge = Number(vertex, 42) });
            }
            if (index < pairs.Count && pairs[index].Value.Trim() == "SEQEND") ReadRecord();
            // netDxf keeps these as 3D polylines or mesh entities; this stub drops them.
            return (flags & (8 | 16 | 64)) != 0 ? null : polyline;
        }

        // MTEXT holds its text in code 3 chunks followed by a final code 1, before any embedded
        // object (code 101).
        private static string MTextValue(List<KeyValuePair<int, string>> record)
        {
            string chunks = string.Empty, last = string.Empty;
            foreach (KeyValuePair<int, string> pair in record)
            {
                if (pair.Key == 101) break;
                if (pair.Key == 3) chunks += pair.Value;
                else if (pair.Key == 1) last = pair.Value;
            }
            return chunks + last;
        }

        private Layer GetLayer(string name)
        {
            if (!layers.TryGetValue(name, out Layer layer))
            {
                layer = new Layer(name);
                layers[name] = layer;
                document.LayerList.Add(layer);
            }
            return layer;
        }

        private static string First(List<KeyValuePair<int, string>> record, int code)
        {
            foreach (KeyValuePair<int, string> pair in record)
            {
                if (pair.Key == 101) break;
                if (pair.Key == code) return pair.Value;
            }
            return null;
        }

        private static double Number(List<KeyValuePair<int, string>> record, int code)
        {
            string value = First(record, code);
            return value == null ? 0 : Parse(value);
        }

        private static int Integer(List<KeyValuePair<int, string>> record, int code)
        {
            string value = First(record, code);
            return value == null ? 0 : int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        // A point's X has the given code, its Y that code + 10 and its Z + 20.
        private static Vector3 Point3(List<KeyValuePair<int, string>> record, int code)
        {
            return new Vector3(Number(record, code), Number(record, code + 10), Number(record, code + 20));
        }

        // The value of the first pair with the code after position i (the Y after an X).
        private static double Following(List<KeyValuePair<int, string>> record, int i, int code)
        {
            for (int j = i + 1; j < record.Count && record[j].Key != 10; j++)
                if (record[j].Key == code) return Parse(record[j].Value);
            return 0;
        }

        private static double Parse(string value)
        {
            return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
