/*
 * Turns a DXF file on disk into a CadImportResult. ReadDocument checks the path and the file
 * header, loads the drawing with netDxf and lists every layer. It then reads geometry only when a
 * geometry layer name is given, and labels only when a text layer name is given; Read passes
 * neither, so it returns just the layer list, version and units. Each failure before the drawing
 * is loaded becomes ErrorMessage with Loaded left false. Labels combine a separate file reader for
 * multileaders with netDxf leaders, MText and Text, all parsed through the same level pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using netDxf;              // DxfDocument
using netDxf.Entities;     // EntityObject, Polyline2D, Line, Arc, Leader, MText, Text
using netDxf.Tables;       // Layer
using App.Resources;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Reads DXF drawings. Three things are extracted:
    ///
    ///   1. GEOMETRY on the chosen layer - polylines (with their bulges),
    ///      lines and arcs become path segments.
    ///
    ///   2. ALL layer names in the file - regardless of whether they carry
    ///      geometry or not, so every layer can be offered even if it
    ///      holds no geometry.
    ///
    ///   3. LABELS on the text layer - top and bottom levels read from
    ///      multileaders, leaders and loose text.
    /// </summary>
    public static class CadReader
    {
        // Pulls a signed decimal metres value off a label.
        private static readonly Regex LevelPattern = new Regex(
            StringTable.GetStringAt1524(),
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// With both layer names null, no segments or labels are read: only layers, version and
        /// units are filled.
        /// </summary>
        public static CadImportResult Read(string path)
        {
            return ReadDocument(path, null, null);
        }

        public static CadImportResult ReadDocument(string path, string geometryLayer, string textLayer)
        {
            CadImportResult result = new CadImportResult();

            // Every early return below leaves Loaded false, so callers can test Loaded instead of
            // parsing ErrorMessage.
            if (string.IsNullOrWhiteSpace(path))
            {
                result.ErrorMessage = StringTable.GetStringAt1507();
                return result;
            }
            if (!File.Exists(path))
            {
                result.ErrorMessage = StringTable.GetStringAt1508() + System.Environment.NewLine + path;
                return result;
            }

            // Binary drawings cannot be read by the text parser - give a clear
            // message rather than an internal error.
            string formatProblem = CheckFormat(path);
            if (formatProblem != null)
            {
                result.ErrorMessage = formatProblem;
                return result;
            }

            DxfDocument document;
            try
            {
                document = DxfDocument.Load(path);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = StringTable.GetStringAt1509() + ErrorMessages.SummarizeException(ex) + System.Environment.NewLine + System.Environment.NewLine + StringTable.GetStringAt1510();
                return result;
            }
            // A null document is treated as a failure, like an exception, but with its own
            // message.
            if (document == null)
            {
                result.ErrorMessage = StringTable.GetStringAt1511() + System.Environment.NewLine + System.Environment.NewLine + StringTable.GetStringAt1512();
                return result;
            }

            // Each header variable is read in its own try, so a failure keeps the default for that
            // field only and does not stop the import.
            try { result.AcadVersion = document.DrawingVariables.AcadVer.ToString(); } catch { }
            try { result.InsertionUnits = document.DrawingVariables.InsUnits.ToString(); } catch { }

            // 2. Enumerate every layer name in the file before extracting
            //    geometry, so the list always reflects the whole drawing.
            CollectLayers(document, result);

            // Layer names are compared ignoring case in IsOnLayer, so any casing of the name
            // selects the layer.
            if (!string.IsNullOrEmpty(geometryLayer))
                ReadGeometry(document, geometryLayer, result);

            if (!string.IsNullOrEmpty(textLayer))
                ReadLabels(document, path, textLayer, result);

            // Set only after every requested step has run, so a layer with no matching entities
            // still yields Loaded true with empty lists.
            result.Loaded = true;
            return result;
        }

        // Returns a message if the file is empty or in a format the reader
        // cannot parse, otherwise null.
        private static string CheckFormat(string path)
        {
            try
            {
                // Only the first 22 bytes are inspected. A shorter file is checked on the bytes
                // actually read, and zero bytes means an empty file.
                const int headerLength = 22;
                byte[] header = new byte[headerLength];
                int bytesRead;
                // FileShare.ReadWrite lets the header be read while another program has the file
                // open for writing.
                using (FileStream stream = new FileStream(path, System.IO.FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite))
                    bytesRead = stream.Read(header, 0, headerLength);
                if (bytesRead <= 0) return StringTable.GetStringAt1513();
                string headerText = System.Text.Encoding.ASCII.GetString(header, 0, bytesRead);
                // The header is decoded as ASCII and checked for two markers: one must sit at the
                // very start with exact case, the other may appear anywhere in any case. Either
                // match yields a message instead of attempting the load.
                if (headerText.StartsWith(StringTable.GetStringAt1514(), StringComparison.Ordinal))
                    return StringTable.GetStringAt1515() + System.Environment.NewLine + System.Environment.NewLine
                         + StringTable.GetStringAt1516();
                if (headerText.IndexOf(StringTable.GetStringAt1517(), StringComparison.OrdinalIgnoreCase) >= 0)
                    return StringTable.GetStringAt1518() + System.Environment.NewLine + System.Environment.NewLine
                         + StringTable.GetStringAt1519();
            }
            catch (Exception ex) { return StringTable.GetStringAt1520() + ErrorMessages.SummarizeException(ex); }
            // Reached when neither marker matched. An open or read failure instead returns a
            // message from the catch, so ReadDocument stops before the loader.
            return null;
        }

        // --------------------------------------------------------------------
        // Layer listing - every layer in the file, not only those with geometry
        // --------------------------------------------------------------------
        private static void CollectLayers(DxfDocument document, CadImportResult result)
        {
            // Keys ignore case, so names differing only in case share one entry; the key kept is
            // the casing seen first, because the indexer does not replace an existing key.
            Dictionary<string, int> counts =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // (a) Layers the entity store knows about, with a live count.
            try
            {
                // Entities whose layer cannot be read are skipped, because LayerName returns null
                // for them. An exception from the enumeration itself ends this pass but keeps the
                // counts gathered so far.
                foreach (EntityObject entity in document.Entities.All)
                {
                    string layerName = LayerName(entity);
                    if (layerName == null) continue;
                    counts.TryGetValue(layerName, out int count);
                    counts[layerName] = count + 1;
                }
            }
            catch
            {
                // Some entities may fail to convert - keep what was gathered.
            }

            // (b) The layer table itself, so layers that hold no geometry at
            //     all still appear with a count of zero.
            try
            {
                // Only names not already counted are added, so an entity count is never reset to
                // zero.
                foreach (Layer layer in document.Layers)
                {
                    if (layer != null && layer.Name != null && !counts.ContainsKey(layer.Name))
                        counts[layer.Name] = 0;
                }
            }
            catch { }

            List<CadLayerItem> items = new List<CadLayerItem>();
            foreach (KeyValuePair<string, int> pair in counts)
                items.Add(new CadLayerItem { Name = pair.Key, Count = pair.Value });

            // Most-used layers come first, with ties ordered by name ignoring case; for example
            // counts A=0, B=5, c=5 sort as B, c, A.
            items.Sort((first, second) =>
            {
                int byCount = second.Count.CompareTo(first.Count);
                return byCount != 0 ? byCount : string.Compare(first.Name, second.Name, StringComparison.OrdinalIgnoreCase);
            });

            result.Layers.AddRange(items);
        }

        private static string LayerName(EntityObject entity)
        {
            // Returns null instead of throwing for an entity with no layer or an unreadable one,
            // so callers can simply skip it.
            try { return entity.Layer == null ? null : entity.Layer.Name; }
            catch { return null; }
        }

        private static bool IsOnLayer(EntityObject entity, string layerName)
        {
            string name = LayerName(entity);
            return name != null && string.Equals(name, layerName, StringComparison.OrdinalIgnoreCase);
        }

        // --------------------------------------------------------------------
        // Geometry on the chosen layer
        // --------------------------------------------------------------------
        private static string HandleOf(EntityObject entity)
        {
            // Falls back to the default string on a null handle or an exception, so callers never
            // deal with a failure here.
            try { return entity.Handle ?? StringTable.cv(); }
            catch { return StringTable.cv(); }
        }

        private static void ReadGeometry(DxfDocument document, string layerName, CadImportResult result)
        {
            // Shared counter: each polyline takes one group id for all its segments, while each
            // line and each arc takes its own group with item id 0. Ids are handed out to
            // polylines first, then lines, then arcs.
            int groupId = 0;

            foreach (Polyline2D polyline in document.Entities.Polylines2D)
            {
                if (!IsOnLayer(polyline, layerName)) continue;
                // Counted before AddPolyline, so a polyline that yields no segments is still in
                // PolylineCount and still consumes a group id.
                result.PolylineCount++;
                AddPolyline(polyline, groupId++, result);
            }

            foreach (Line line in document.Entities.Lines)
            {
                if (!IsOnLayer(line, layerName)) continue;
                Geometry2D.Point2D start = new Geometry2D.Point2D(line.StartPoint.X, line.StartPoint.Y);
                Geometry2D.Point2D end = new Geometry2D.Point2D(line.EndPoint.X, line.EndPoint.Y);
                // Lines shorter than 1e-9 drawing units are dropped before groupId++ runs, so they
                // consume no group id.
                if (Geometry2D.Distance(start, end) < 1e-9) continue;
                result.Segments.Add(Geometry2D.CreateLine(groupId++, 0, start, end, HandleOf(line)));
            }

            foreach (Arc arc in document.Entities.Arcs)
            {
                if (!IsOnLayer(arc, layerName)) continue;
                // DXF arc angles are in degrees and are converted to radians here. A degenerate
                // radius returns null and is skipped, but its group id was already consumed by the
                // argument.
                Geometry2D.PathSegment segment = CreateArcSegment(groupId++, 0,
                    new Geometry2D.Point2D(arc.Center.X, arc.Center.Y),
                    arc.Radius,
                    arc.StartAngle * System.Math.PI / 180.0,
                    arc.EndAngle * System.Math.PI / 180.0,
                    HandleOf(arc));
                if (segment != null) result.Segments.Add(segment);
            }
        }

        private static void AddPolyline(Polyline2D polyline, int groupId, CadImportResult result)
        {
            System.Collections.Generic.List<Polyline2DVertex> vertices = polyline.Vertexes;
            // Fewer than two vertices cannot form a segment.
            if (vertices == null || vertices.Count < 2) return;

            int vertexCount = vertices.Count;
            bool isClosed = false;
            // A failure reading the flag is treated as an open polyline.
            try { isClosed = polyline.IsClosed; } catch { }

            // The segment count comes from the vertex list, never from the
            // IsClosed flag alone: a polyline routinely repeats its first
            // vertex at the end while claiming IsClosed = false, and counting
            // that repeat as a real segment produces a zero-length edge.
            netDxf.Vector2 first = vertices[0].Position;
            netDxf.Vector2 last = vertices[vertexCount - 1].Position;
            bool endsAtStart = System.Math.Abs(first.X - last.X) < 1e-9
                      && System.Math.Abs(first.Y - last.Y) < 1e-9;

            int distinctCount = endsAtStart ? vertexCount - 1 : vertexCount;     // distinct vertices
            // Two vertices at the same point give distinctCount 1 and no segments.
            if (distinctCount < 2) return;

            // Example: five vertices whose last repeats the first give four distinct vertices and
            // four segments, the last wrapping from vertex 3 back to vertex 0. An open polyline
            // with three distinct vertices gives two segments, so the modulo below never wraps.
            int segmentCount = (isClosed || endsAtStart) ? distinctCount : distinctCount - 1;

            int itemId = 0;
            for (int index = 0; index < segmentCount; index++)
            {
                Polyline2DVertex from = vertices[index];
                Polyline2DVertex to = vertices[(index + 1) % distinctCount];

                Geometry2D.Point2D start = new Geometry2D.Point2D(from.Position.X, from.Position.Y);
                Geometry2D.Point2D end = new Geometry2D.Point2D(to.Position.X, to.Position.Y);

                // Coincident consecutive vertices are skipped before itemId++ runs, so item ids
                // stay consecutive among the emitted segments.
                if (Geometry2D.Distance(start, end) < 1e-9) continue;

                // The bulge belongs to the vertex the segment leaves FROM.
                // Ignoring it would store a straight chord where the real
                // boundary is an arc, and the area would be wrong.
                double bulge = 0;
                try { bulge = from.Bulge; } catch { }

                // A bulge below 1e-10 in magnitude is treated as straight; otherwise
                // Geometry2D.CreateArc builds the arc from the two end points and the bulge. Every
                // segment carries the polyline's handle as its label.
                result.Segments.Add(System.Math.Abs(bulge) < 1e-10
                    ? Geometry2D.CreateLine(groupId, itemId, start, end, HandleOf(polyline))
                    : Geometry2D.CreateArc(groupId, itemId, start, end, bulge, HandleOf(polyline)));

                itemId++;
            }
        }

        // Builds an arc segment from a circle centre, radius and start and
        // end angles in radians.
        private static Geometry2D.PathSegment CreateArcSegment(int groupId, int itemId,
                                       Geometry2D.Point2D center, double radius, double startAngle, double endAngle, string label)
        {
            // A radius below 1e-9 returns null, which ReadGeometry skips.
            if (radius < 1e-9) return null;

            // End points are placed on the circle at the two angles, measured from the positive X
            // axis.
            Geometry2D.Point2D start = new Geometry2D.Point2D(center.X + radius * System.Math.Cos(startAngle),
                               center.Y + radius * System.Math.Sin(startAngle));
            Geometry2D.Point2D end = new Geometry2D.Point2D(center.X + radius * System.Math.Cos(endAngle),
                               center.Y + radius * System.Math.Sin(endAngle));

            // The true arc is recorded so the area code can do exact circular
            // segment geometry instead of treating the arc as a chord.
            return new Geometry2D.PathSegment
            {
                GroupId = groupId,
                ItemId = itemId,
                IsArc = true,
                Start = start,
                End = end,
                Center = center,
                Radius = radius,
                Clockwise = true,
                Label = label,
            };
        }

        // --------------------------------------------------------------------
        // Labels from the text layer
        // --------------------------------------------------------------------
        private static void ReadLabels(DxfDocument document, string path, string textLayer, CadImportResult result)
        {
            // Multileader labels come from LabelFileReader, which reads the file again by path
            // rather than using the loaded document. The group's family is passed as the label
            // handle, and only groups that yield a label are counted.
            foreach (LabelFileReader.LabelGroup group in LabelFileReader.ReadGroups(path, textLayer))
            {
                CadLabel label = BuildLabel(group.Caption, group.Points,
                    CadLabelSource.MultiLeader, group.Family, result);
                if (label == null) continue;
                result.Labels.Add(label);
                result.MultiLeaderLabelCount++;
            }

            foreach (Leader leader in document.Entities.Leaders)
            {
                if (!IsOnLayer(leader, textLayer)) continue;
                // LeaderCount includes every leader on the text layer, even those with no text or
                // no parsable level.
                result.LeaderCount++;

                string text = AnnotationText(leader.Annotation);
                if (string.IsNullOrEmpty(text)) continue;

                List<CadLabelPoint> points = new List<CadLabelPoint>();
                // Leader vertices become the label's points. If reading them fails, the points
                // gathered so far are kept and the label is still built.
                try { if (leader.Vertexes != null) foreach (netDxf.Vector2 vertex in leader.Vertexes) points.Add(new CadLabelPoint(vertex.X, vertex.Y)); } catch { }
                CadLabel label = BuildLabel(text, points, CadLabelSource.LeaderWithText, HandleOf(leader), result);
                if (label != null) result.Labels.Add(label);
            }

            foreach (MText mtext in document.Entities.MTexts)
            {
                if (!IsOnLayer(mtext, textLayer)) continue;
                string text = PlainText(mtext);
                // Loose MText is kept only if the level pattern matches, so other notes on the
                // layer are neither counted nor listed as skipped.
                if (!IsLevelText(text)) continue;

                // Counted before BuildLabel, which can still drop the text when no matched value
                // parses as a number.
                result.LooseTextCount++;
                List<CadLabelPoint> points = new List<CadLabelPoint>
                    { new CadLabelPoint(mtext.Position.X, mtext.Position.Y) };
                CadLabel label = BuildLabel(text, points,
                    CadLabelSource.LooseText, HandleOf(mtext), result);
                if (label != null) result.Labels.Add(label);
            }

            foreach (Text textEntity in document.Entities.Texts)
            {
                if (!IsOnLayer(textEntity, textLayer)) continue;
                string text = textEntity.Value ?? StringTable.cv();
                // Same filter and counting as for MText above.
                if (!IsLevelText(text)) continue;

                result.LooseTextCount++;
                List<CadLabelPoint> points = new List<CadLabelPoint>
                    { new CadLabelPoint(textEntity.Position.X, textEntity.Position.Y) };
                CadLabel label = BuildLabel(text, points,
                    CadLabelSource.LooseText, HandleOf(textEntity), result);
                if (label != null) result.Labels.Add(label);
            }
        }

        private static bool IsLevelText(string text)
        {
            return !string.IsNullOrEmpty(text) && LevelPattern.IsMatch(text);
        }

        private static string AnnotationText(EntityObject annotation)
        {
            // Only MText and Text annotations carry text; any other annotation type, or null,
            // gives the default string.
            if (annotation is MText mtext) return PlainText(mtext);
            if (annotation is Text text) return text.Value ?? StringTable.cv();
            return StringTable.cv();
        }

        private static string PlainText(MText mtext)
        {
            // PlainText strips the formatting codes; if it throws, the raw value, codes included,
            // is used instead.
            try { return mtext.PlainText() ?? StringTable.cv(); }
            catch { return mtext.Value ?? StringTable.cv(); }
        }

        private static CadLabel BuildLabel(string text, List<CadLabelPoint> points,
                                          CadLabelSource source, string handle, CadImportResult result)
        {
            if (string.IsNullOrEmpty(text)) return null;

            CadLabel label = new CadLabel
            {
                Source = source,
                Handle = handle,
                RawText = CleanText(text),
            };
            if (points != null) label.Points.AddRange(points);

            // Each match of the level pattern contributes one value. Commas in its numeric group
            // become points, so 12,35 parses as 12.35 under invariant culture. A match whose kind
            // group equals one keyword sets the top level and any other sets the bottom; a later
            // match of the same kind overwrites an earlier one.
            foreach (Match match in LevelPattern.Matches(text))
            {
                if (!double.TryParse(match.Groups[StringTable.GetStringAt1521()].Value.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double metres)) continue;

                if (match.Groups[StringTable.StringAt490()].Value.Equals(StringTable.GetStringAt1522(), StringComparison.OrdinalIgnoreCase)) { label.TopMetres = metres; label.HasTop = true; }
                else { label.BottomMetres = metres; label.HasBottom = true; }
            }

            if (!label.HasTop && !label.HasBottom)
            {
                // Texts with no usable level return null and are kept for display, capped at the
                // first eight, so a noisy layer cannot grow the list without limit.
                if (result.SkippedTexts.Count < 8) result.SkippedTexts.Add(CleanText(text));
                return null;
            }
            // CadLabel decides IsComplete; incomplete labels are still returned and only counted.
            if (!label.IsComplete) result.IncompleteCount++;
            return label;
        }

        // Normalises a label's text: replaces formatting sequences and
        // collapses repeated separators, then trims the result.
        private static string CleanText(string text)
        {
            if (text == null) return StringTable.cv();
            // Three fixed sequences are replaced first, two of them by the same replacement.
            text = text.Replace(StringTable.GetStringAt1523(), StringTable.CachedString946())
                   .Replace(StringTable.CachedString901(), StringTable.StringAt698())
                   .Replace(StringTable.CachedString902(), StringTable.StringAt698());
            // The replacement repeats until the sequence no longer occurs, since a single Replace
            // pass over a longer run can leave a fresh occurrence behind.
            while (text.IndexOf(StringTable.CachedString784(), StringComparison.Ordinal) >= 0)
                text = text.Replace(StringTable.CachedString784(), StringTable.StringAt698());
            return text.Trim();
        }
    }
}
