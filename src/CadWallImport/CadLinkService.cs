/*
 * Lists every ImportInstance in a document, linked ones first, each with a name and the file name
 * taken from its CAD link type. It also extracts one instance's geometry as flat 2D path segments.
 * Extraction walks the geometry tree recursively and keeps polylines, lines and arcs. It drops Z,
 * applies an optional case-insensitive layer filter and counts segments per layer. A counter
 * passed by reference through the recursion gives each polyline or curve its own group id. Lookup
 * and geometry failures come back as a result with ErrorMessage set and Succeeded false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace CadWallImport;

/// <summary>
/// Reads host-document CAD link inventory and extracts geometry from linked instances.
/// </summary>
public static class CadLinkService
{
    /// <summary>
    /// Succeeded becomes true only when at least one segment was added and no error was recorded.
    /// SegmentCount rises together with each Segments.Add, so the two stay equal. LayerCounts keys
    /// ignore case.
    /// </summary>
    public sealed class LinkGeometryResult
    {
        public bool Succeeded;
        public string? ErrorMessage;
        public readonly List<Geometry2D.PathSegment> Segments = new();
        public readonly Dictionary<string, int> LayerCounts = new(StringComparer.OrdinalIgnoreCase);
        public int SegmentCount;
        public int SkippedCount;
        /// <summary>
        /// Holds the text for whichever resolution route first produced a layer name; later routes
        /// never overwrite it.
        /// </summary>
        public string LayerSource = string.Empty;

        public override string ToString()
        {
            // On failure this is the StringTable prefix plus ErrorMessage. Otherwise it is the
            // segment count and the number of distinct layers.
            if (!Succeeded) return StringTable.CachedString755() + ErrorMessage;
            return SegmentCount + StringTable.GetCachedString4416() + LayerCounts.Count + StringTable.GetCachedString4417();
        }
    }

    /// <summary>
    /// A null document gives an empty list. An exception while enumerating keeps the entries
    /// already added, and those are still sorted.
    /// </summary>
    public static List<CadLinkInfo> GetCadLinks(Document? doc)
    {
        List<CadLinkInfo> result = new();
        if (doc == null) return result;

        try
        {
            IList<ImportInstance> imports = new FilteredElementCollector(doc)
                .OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>()
                .ToList();

            foreach (ImportInstance imp in imports)
            {
                if (imp == null) continue;

                CadLinkInfo info = new()
                {
                    InstanceIdValue = ElementSelection.ToIdValue(imp.Id),
                };

                // If reading IsLinked throws, the entry is treated as not linked, so it sorts
                // after the linked entries.
                try { info.IsLinked = imp.IsLinked; }
                catch { info.IsLinked = false; }

                try
                {
                    Category? cat = imp.Category;
                    // The category name is used when present. Otherwise, and also when reading the
                    // category throws, the name is a StringTable prefix plus the instance id
                    // value.
                    info.Name = cat != null && !string.IsNullOrEmpty(cat.Name)
                        ? cat.Name
                        : StringTable.StringAt700() + info.InstanceIdValue;
                }
                catch
                {
                    info.Name = StringTable.StringAt700() + info.InstanceIdValue;
                }

                info.FileName = ResolveCadFile(doc, imp);

                result.Add(info);
            }
        }
        catch
        {
            // Leave inventory partial rather than throwing into UI.
        }

        // Linked instances come before imported ones; within each group, names are compared
        // ordinally, ignoring case.
        result.Sort(delegate (CadLinkInfo a, CadLinkInfo b)
        {
            if (a.IsLinked != b.IsLinked) return a.IsLinked ? -1 : 1;
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        return result;
    }

    /// <summary>
    /// Returns only the final path component of the link's user-visible path. For example,
    /// "C:\plans\floor1.dwg" gives "floor1.dwg". A path with no separator, or one ending in a
    /// separator, is returned whole. Any missing step or exception gives an empty string.
    /// </summary>
    private static string ResolveCadFile(Document doc, ImportInstance imp)
    {
        try
        {
            if (doc.GetElement(imp.GetTypeId()) is not CADLinkType type) return string.Empty;
            ExternalFileReference? efr = type.GetExternalFileReference();
            if (efr == null) return string.Empty;

            ModelPath mp = efr.GetAbsolutePath();
            if (mp == null) return string.Empty;

            string full = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            if (string.IsNullOrEmpty(full)) return string.Empty;

            int split = full.LastIndexOfAny(new[] { '\\', '/' });
            return split >= 0 && split < full.Length - 1 ? full[(split + 1)..] : full;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolves the id value to an ImportInstance, reads its geometry and walks it into result. It
    /// fails when there is no document, no instance, no geometry, an exception, or when no segment
    /// survived the filter. The final message names the layer whenever selectedCadLayerName is not
    /// null.
    /// </summary>
    public static LinkGeometryResult ExtractLinkGeometry(Document? doc, long linkedInstanceIdValue, string? selectedCadLayerName)
    {
        LinkGeometryResult result = new();
        if (doc == null)
        {
            result.ErrorMessage = "No active document.";
            return result;
        }

        ImportInstance? imp;
        try
        {
            imp = doc.GetElement(ElementSelection.ToElementId(linkedInstanceIdValue)) as ImportInstance;
        }
        catch
        {
            imp = null;
        }

        if (imp == null)
        {
            result.ErrorMessage = "CAD link instance was not found.";
            return result;
        }

        try
        {
            // Geometry is read at Fine detail, without references and without objects that are not
            // visible.
            Options opts = new()
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine,
            };

            GeometryElement? geomElem = imp.get_Geometry(opts);
            if (geomElem == null)
            {
                result.ErrorMessage = "CAD link geometry is unavailable.";
                return result;
            }

            // This counter is the next group id. WalkGeometry advances it only when it actually
            // consumes an id.
            int segmentId = 0;
            WalkGeometry(doc, geomElem, selectedCadLayerName, result, ref segmentId, 0);
        }
        catch (Exception ex)
        {
            result.ErrorMessage = "CAD link geometry is unavailable. " + ErrorMessages.SummarizeException(ex);
            return result;
        }

        if (result.Segments.Count == 0 && string.IsNullOrEmpty(result.ErrorMessage))
        {
            result.ErrorMessage = selectedCadLayerName == null
                ? "No usable CAD link geometry was found."
                : "No matching CAD link geometry was found for layer " + selectedCadLayerName + ".";
            return result;
        }

        result.Succeeded = true;
        return result;
    }

    private static void WalkGeometry(
        Document doc,
        GeometryElement? geomElem,
        string? selectedCadLayerName,
        LinkGeometryResult result,
        ref int segmentId,
        int instanceDepth)
    {
        // The depth guard stops recursion below six levels of nested instances, so instanceDepth 0
        // through 6 is walked and anything deeper is ignored silently.
        if (geomElem == null || instanceDepth > 6)
            return;

        foreach (GeometryObject go in geomElem)
        {
            if (go == null) continue;

            // GetInstanceGeometry returns the nested symbol geometry already transformed by the
            // instance placement. A nested instance whose geometry throws is skipped.
            if (go is GeometryInstance gi)
            {
                GeometryElement? instGeom = SafeInstanceGeometry(gi);
                if (instGeom != null)
                    WalkGeometry(doc, instGeom, selectedCadLayerName, result, ref segmentId, instanceDepth + 1);
                continue;
            }

            // A polyline rejected by the filter counts as one skip, whatever its vertex count. An
            // accepted one counts once for its layer even if every piece later proves degenerate.
            if (go is PolyLine pl)
            {
                string layer = ResolveLayer(doc, pl, result);
                if (!LayerIsAllowed(layer, selectedCadLayerName)) { result.SkippedCount++; continue; }
                RecordLayerCount(layer, result);

                IList<XYZ>? coords = null;
                try { coords = pl.GetCoordinates(); } catch { }

                // One group id covers the whole polyline, and segIndex numbers only the pieces
                // that are kept. For example, four points whose second and third are equal give
                // three pairs; the middle pair is dropped and the others become items 0 and 1.
                // Fewer than two points consume no id.
                if (coords != null && coords.Count >= 2)
                {
                    int groupId = segmentId++;
                    int segIndex = 0;
                    for (int i = 0; i < coords.Count - 1; i++)
                    {
                        Geometry2D.Point2D p0 = new(coords[i].X, coords[i].Y);
                        Geometry2D.Point2D p1 = new(coords[i + 1].X, coords[i + 1].Y);
                        if (Geometry2D.Distance(p0, p1) < 1e-9) continue;
                        result.Segments.Add(Geometry2D.CreateLine(groupId, segIndex++, p0, p1, string.Empty));
                        result.SegmentCount++;
                    }
                }
                continue;
            }

            // A curve is counted for its layer, and uses a group id, only after it converts
            // successfully. Curves other than lines and arcs return null and count as skipped.
            if (go is Curve c)
            {
                string layer = ResolveLayer(doc, c, result);
                if (!LayerIsAllowed(layer, selectedCadLayerName)) { result.SkippedCount++; continue; }

                Geometry2D.PathSegment? seg = CurveToSegment2(c, segmentId);
                if (seg == null)
                {
                    result.SkippedCount++;
                    continue;
                }

                RecordLayerCount(layer, result);
                segmentId++;
                result.Segments.Add(seg);
                result.SegmentCount++;
            }
        }
    }

    /// <summary>
    /// Lines become line segments with ItemId 0 and arcs keep their centre, radius and end points,
    /// all projected onto XY. Shorter than 1e-9 lines, other curve kinds and exceptions give null.
    /// </summary>
    private static Geometry2D.PathSegment? CurveToSegment2(Curve c, int id)
    {
        if (c is Line line)
        {
            try
            {
                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                Geometry2D.Point2D pt0 = new Geometry2D.Point2D(p0.X, p0.Y);
                Geometry2D.Point2D pt1 = new Geometry2D.Point2D(p1.X, p1.Y);
                if (Geometry2D.Distance(pt0, pt1) < 1e-9) return null;
                return Geometry2D.CreateLine(id, 0, pt0, pt1, string.Empty);
            }
            catch
            {
                return null;
            }
        }

        if (c is Arc arc)
        {
            try
            {
                XYZ center = arc.Center;
                XYZ p0 = arc.GetEndPoint(0);
                XYZ p1 = arc.GetEndPoint(1);
                // Stays true when reading Normal throws. It becomes false when Normal is null or
                // points below the XY plane.
                bool clockwise = true;
                try { clockwise = arc.Normal != null && arc.Normal.Z >= 0; } catch { }

                // Preserve the original arc definition.
                return new Geometry2D.PathSegment
                {
                    GroupId = id,
                    ItemId = 0,
                    IsArc = true,
                    Start = new Geometry2D.Point2D(p0.X, p0.Y),
                    End = new Geometry2D.Point2D(p1.X, p1.Y),
                    Center = new Geometry2D.Point2D(center.X, center.Y),
                    Radius = arc.Radius,
                    Clockwise = clockwise,
                    Label = string.Empty,
                };
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null instead of throwing, so one broken instance is skipped and the rest of the walk
    /// continues.
    /// </summary>
    private static GeometryElement? SafeInstanceGeometry(GeometryInstance gi)
    {
        try { return gi.GetInstanceGeometry(); }
        catch { return null; }
    }

    /// <summary>
    /// A null or empty filter lets every layer through, blank ones included. Otherwise the match is
    /// case-insensitive; for example, "walls" matches "WALLS". A blank layer never matches a
    /// non-empty filter.
    /// </summary>
    private static bool LayerIsAllowed(string layer, string? selectedCadLayerName)
    {
        if (string.IsNullOrEmpty(selectedCadLayerName)) return true;
        return string.Equals(layer, selectedCadLayerName, StringComparison.OrdinalIgnoreCase);
    }

    private static void RecordLayerCount(string layer, LinkGeometryResult result)
    {
        // Blank layer names are counted under "Unknown".
        if (string.IsNullOrEmpty(layer)) layer = "Unknown";
        result.LayerCounts.TryGetValue(layer, out int prev);
        result.LayerCounts[layer] = prev + 1;
    }

    /// <summary>
    /// Resolves display layer from graphics style category → graphics style element name → blank.
    /// </summary>
    private static string ResolveLayer(Document doc, GeometryObject go, LinkGeometryResult result)
    {
        try
        {
            // A missing or invalid style id, or an element that is not a GraphicsStyle, gives a
            // blank layer.
            ElementId gid = go.GraphicsStyleId;
            if (gid == null || gid == ElementId.InvalidElementId)
                return string.Empty;

            if (doc.GetElement(gid) is not GraphicsStyle gs)
                return string.Empty;

            string? fromCategory = null;
            try
            {
                Category? cat = gs.GraphicsStyleCategory;
                if (cat != null)
                    fromCategory = cat.Name;
            }
            catch { }

            // The style's category name is preferred over the style element's own name, and any
            // exception falls through to a blank name.
            if (!string.IsNullOrEmpty(fromCategory))
            {
                if (result.LayerSource.Length == 0)
                    result.LayerSource = "Layers resolved from graphics style categories.";
                return fromCategory;
            }

            string? fromElementName = null;
            try { fromElementName = gs.Name; } catch { }
            if (!string.IsNullOrEmpty(fromElementName))
            {
                if (result.LayerSource.Length == 0)
                    result.LayerSource = "Layers resolved from graphics style element names.";
                return fromElementName;
            }
        }
        catch { }

        return string.Empty;
    }
}
