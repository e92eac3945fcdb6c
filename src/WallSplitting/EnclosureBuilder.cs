/*
 * Turns a selection of straight walls into enclosed areas. Each wall becomes an edge whose ends
 * snap to shared corner nodes. Edges are grouped into connected sets, and each set is walked into
 * an ordered ring, shifted to the chosen face plus the offset, and checked for flatness, collapse
 * and crossing. Rings inside a larger ring are dropped, and every other ring becomes an
 * EnclosureRow at the walls' top; each rejected wall or set is counted on the report instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace WallSplitting
{
    /// <summary>
    /// Finds the closed rings that selected straight walls make and turns each into an
    /// EnclosureRow: the boundary at the chosen wall edge, at the walls' top.
    /// </summary>
    public static class EnclosureBuilder
    {
        /// <summary>
        /// One wall's location line in the graph, with its ends and their snapped node indices;
        /// Walk may swap the ends, and the bridge edge it adds has a null Wall.
        /// </summary>
        private sealed class Edge
        {
            public Wall Wall;
            public XYZ A;
            public XYZ B;
            public int NodeA;
            public int NodeB;
        }

        public static List<EnclosureRow> BuildEnclosures(Document doc, List<Wall> walls, WallEdgeMode mode, double edgeOffset, EnclosureReport report)
        {
            List<EnclosureRow> rows = new List<EnclosureRow>();
            List<Edge> edges = new List<Edge>();
            foreach (Wall wall in walls)
            {
                Line line = (wall.Location as LocationCurve)?.Curve as Line;
                // Curved or missing location lines, and walls whose level is not a Level, are
                // counted and left out before the graph is built.
                if (line == null) { report.UnsupportedCurve++; continue; }
                if (!(doc.GetElement(wall.LevelId) is Level)) { report.NoLevel++; continue; }
                edges.Add(new Edge { Wall = wall, A = line.GetEndPoint(0), B = line.GetEndPoint(1) });
            }

            // Ends closer than the wider wall's width are one corner.
            List<XYZ> nodes = new List<XYZ>();
            // The snapping reach is the widest selected wall's width and never less than 1 mm; for
            // example with walls 0.5 and 0.65 ft wide, ends up to 0.65 ft apart in both X and Y
            // become one node.
            double reach = Math.Max(Geometry2D.MmToFeet(1.0), edges.Count == 0 ? 0 : edges.Max(e => e.Wall.Width));
            foreach (Edge edge in edges)
            {
                edge.NodeA = NodeOf(nodes, edge.A, reach);
                edge.NodeB = NodeOf(nodes, edge.B, reach);
            }

            List<List<XYZ>> rings = new List<List<XYZ>>();
            List<List<Edge>> ringWalls = new List<List<Edge>>();
            foreach (List<Edge> component in Components(edges, nodes.Count))
            {
                // Fewer than three walls cannot close an area, so such sets are counted and
                // skipped.
                if (component.Count < 3) { report.TooFewWalls++; continue; }
                List<Edge> ordered = Walk(component, nodes.Count);
                if (ordered == null) { report.OpenRing++; report.LastBoundary = component.Select(e => (Curve)Line.CreateBound(e.A, e.B)).ToList(); continue; }
                // A null ring without collapse means the centreline area was near zero; a null
                // ring with collapse means the face shift turned the ring inside out.
                List<XYZ> ring = Offset(ordered, mode, edgeOffset, out bool collapsed, out double area);
                if (ring == null && !collapsed) { report.FlatRing++; continue; }
                if (ring == null) { report.OffsetCollapsed++; continue; }
                if (SelfIntersects(ring)) { report.SelfIntersecting++; continue; }
                rings.Add(ring);
                ringWalls.Add(ordered);
            }

            for (int i = 0; i < rings.Count; i++)
            {
                // A ring inside another selected ring is reported, not cut as a hole.
                if (rings.Where((other, j) => j != i && Area(other) > Area(rings[i]) && Inside(rings[i][0], other)).Any()) { report.NestedRing++; continue; }
                rows.Add(BuildRow(doc, rings[i], ringWalls[i]));
            }
            return rows;
        }

        /// <summary>Draws the curves as model lines on a horizontal plane at the first curve's height.</summary>
        public static int DrawModelCurves(Document doc, IEnumerable<Curve> curves)
        {
            int drawn = 0;
            SketchPlane plane = null;
            foreach (Curve curve in curves)
            {
                if (curve == null) continue;
                // A single sketch plane is made, at the first non-null curve's start point with an
                // upward normal, and every curve is placed on it.
                if (plane == null) plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, curve.GetEndPoint(0)));
                if (doc.Create.NewModelCurve(curve, plane) != null) drawn++;
            }
            return drawn;
        }

        private static EnclosureRow BuildRow(Document doc, List<XYZ> ring, List<Edge> ordered)
        {
            // The bridge edge has no wall, so it plays no part in the level or the heights.
            List<Wall> ringWallList = ordered.Where(e => e.Wall != null).Select(e => e.Wall).ToList();
            Level level = doc.GetElement(ringWallList[0].LevelId) as Level;
            // The loop sits at the highest wall top and BaseZ at the lowest wall base across the
            // ring's walls; the level is the first wall's.
            double topZ = ringWallList.Max(w => WallTop(doc, w));
            double baseZ = ringWallList.Min(w => WallBase(doc, w));
            double area = Area(ring);
            // Lengths here are in feet: 304.8 mm per foot gives the elevation text, and 0.09290304
            // m² per square foot gives the area text.
            EnclosureRow row = new EnclosureRow
            {
                Loop = Loop(ring, topZ),
                TopLevelId = level.Id,
                TopZ = topZ,
                LevelZ = level.Elevation,
                AreaSqFt = area,
                FloorAreaSqFt = area,
                BaseZ = baseZ,
                BaseLevelId = level.Id,
                BaseLevelZ = level.Elevation,
                LevelName = level.Name,
                TopElevationText = (topZ * 304.8).ToString("0") + " mm",
                AreaText = (area * 0.09290304).ToString("0.00") + " m²",
                WallCount = ringWallList.Count
            };
            row.FloorLoop = row.Loop;
            row.WallIds.AddRange(ringWallList.Select(w => w.Id));
            return row;
        }

        internal static CurveLoop Loop(List<XYZ> ring, double z)
        {
            CurveLoop loop = new CurveLoop();
            for (int i = 0; i < ring.Count; i++)
            {
                // The modulo joins the last point back to the first to close the loop, and every
                // point is moved to height z.
                XYZ a = ring[i], b = ring[(i + 1) % ring.Count];
                loop.Append(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)));
            }
            return loop;
        }

        internal static double WallBase(Document doc, Wall wall)
        {
            Level level = doc.GetElement(wall.LevelId) as Level;
            return (level == null ? 0 : level.Elevation) + (wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
        }

        internal static double WallTop(Document doc, Wall wall)
        {
            // A wall whose top is bound to a level ends at that level plus the top offset;
            // otherwise it ends at its base plus the unconnected height.
            Level top = doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) as Level;
            if (top != null) return top.Elevation + (wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0);
            return WallBase(doc, wall) + (wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
        }

        private static int NodeOf(List<XYZ> nodes, XYZ point, double reach)
        {
            // X and Y are compared separately, so the snap area is a square; Z is ignored, the
            // first node within reach wins, and a point near none starts a new node.
            for (int i = 0; i < nodes.Count; i++)
                if (Math.Abs(nodes[i].X - point.X) <= reach && Math.Abs(nodes[i].Y - point.Y) <= reach) return i;
            nodes.Add(point);
            return nodes.Count - 1;
        }

        private static List<List<Edge>> Components(List<Edge> edges, int nodeCount)
        {
            int[] parent = Enumerable.Range(0, nodeCount).ToArray();
            Func<int, int> find = null;
            // Union-find with path compression: find returns a node's root and points every parent
            // it visits straight at that root.
            find = n => parent[n] == n ? n : (parent[n] = find(parent[n]));
            foreach (Edge edge in edges) parent[find(edge.NodeA)] = find(edge.NodeB);
            return edges.GroupBy(e => find(e.NodeA)).Select(g => g.ToList()).ToList();
        }

        // Orders the walls around the ring. Two open ends are bridged; a corner where three or
        // more walls meet, or more open ends, give no ring (null).
        private static List<Edge> Walk(List<Edge> component, int nodeCount)
        {
            // Counts how many wall ends meet at each node of this set.
            int[] degree = new int[nodeCount];
            foreach (Edge edge in component) { degree[edge.NodeA]++; degree[edge.NodeB]++; }
            if (degree.Any(d => d > 2)) return null;
            int[] ends = Enumerable.Range(0, nodeCount).Where(n => degree[n] == 1).ToArray();
            if (ends.Length != 0 && ends.Length != 2) return null;
            List<Edge> ordered = new List<Edge>();
            List<Edge> left = new List<Edge>(component);
            // With two open ends the walk starts at one of them so it can reach the other; in a
            // closed ring any node will do.
            int node = ends.Length == 2 ? ends[0] : component[0].NodeA;
            while (left.Count > 0)
            {
                Edge next = left.FirstOrDefault(e => e.NodeA == node || e.NodeB == node);
                if (next == null) return null;
                left.Remove(next);
                // An edge reached from its B end is turned around in place, so every ordered edge
                // runs onward from the node reached so far.
                if (next.NodeB == node) { XYZ a = next.A; next.A = next.B; next.B = a; int n = next.NodeA; next.NodeA = next.NodeB; next.NodeB = n; }
                ordered.Add(next);
                node = next.NodeB;
            }
            // The bridge across the two open ends belongs to no wall.
            if (ends.Length == 2) ordered.Add(new Edge { A = ordered[ordered.Count - 1].B, B = ordered[0].A, NodeA = node, NodeB = ordered[0].NodeA });
            return ordered;
        }

        // The ring at the chosen edge, counter-clockwise. Each wall line moves inward (or outward)
        // by the face distance plus the edge offset, and neighbouring lines meet at the corners.
        private static List<XYZ> Offset(List<Edge> ordered, WallEdgeMode mode, double edgeOffset, out bool collapsed, out double area)
        {
            collapsed = false;
            List<XYZ> centre = new List<XYZ>();
            // Corner i is where edge i-1 meets edge i, so the unshifted corners sit where the wall
            // lines cross rather than at their raw ends.
            for (int i = 0; i < ordered.Count; i++) centre.Add(Corner(ordered[(i + ordered.Count - 1) % ordered.Count], ordered[i], 0, 0));
            area = SignedArea(centre);
            if (Math.Abs(area) < 1e-6) return null;
            // A positive shoelace area means counter-clockwise; for a clockwise ring the sign
            // flips every shift, because there each wall's left side faces outward.
            double sign = area > 0 ? 1 : -1;
            // InnerFaces moves by half the wall width inward, OuterFaces by half outward, any
            // other mode keeps the centreline, and the bridge moves by the edge offset only; a 10
            // × 8 ft centreline rectangle with 1 ft walls and InnerFaces gives a 9 × 7 ft ring.
            double[] shift = ordered.Select(e => (e.Wall == null ? 0 : mode == WallEdgeMode.InnerFaces ? e.Wall.Width / 2 : mode == WallEdgeMode.OuterFaces ? -e.Wall.Width / 2 : 0) + edgeOffset).ToArray();
            List<XYZ> ring = new List<XYZ>();
            for (int i = 0; i < ordered.Count; i++)
            {
                int prev = (i + ordered.Count - 1) % ordered.Count;
                ring.Add(Corner(ordered[prev], ordered[i], sign * shift[prev], sign * shift[i]));
            }
            // Reversing a clockwise ring means every ring returned runs counter-clockwise.
            if (sign < 0) ring.Reverse();
            double offsetArea = SignedArea(ring);
            // A shift large enough to turn the ring inside out makes the signed area zero or
            // negative, and that is reported as collapsed.
            if (offsetArea <= 1e-6) { collapsed = true; return null; }
            area = offsetArea;
            return ring;
        }

        // Where the two wall lines, each moved left by its distance, meet; parallel lines give the
        // shared end.
        private static XYZ Corner(Edge first, Edge second, double firstShift, double secondShift)
        {
            XYZ d1 = (first.B - first.A).Normalize(), d2 = (second.B - second.A).Normalize();
            // (-d.Y, d.X) is the unit direction turned a quarter left, so each start point moves
            // left by its shift.
            XYZ p1 = first.A + new XYZ(-d1.Y, d1.X, 0) * firstShift, p2 = second.A + new XYZ(-d2.Y, d2.X, 0) * secondShift;
            double cross = d1.X * d2.Y - d1.Y * d2.X;
            // Nearly parallel lines meet at the second line's shifted start, the shared end when
            // one wall continues straight into the next.
            if (Math.Abs(cross) < 1e-9) return new XYZ(p2.X, p2.Y, 0);
            double t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / cross;
            return new XYZ(p1.X + d1.X * t, p1.Y + d1.Y * t, 0);
        }

        private static double SignedArea(List<XYZ> ring)
        {
            double sum = 0;
            for (int i = 0; i < ring.Count; i++) { XYZ a = ring[i], b = ring[(i + 1) % ring.Count]; sum += a.X * b.Y - b.X * a.Y; }
            return sum / 2;
        }

        private static double Area(List<XYZ> ring) => Math.Abs(SignedArea(ring));

        private static bool Inside(XYZ point, List<XYZ> ring)
        {
            bool inside = false;
            // Even-odd ray test: each ring side crossed by a ray from the point toward +X flips
            // the result.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > point.Y) != (ring[j].Y > point.Y) && point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X) inside = !inside;
            return inside;
        }

        private static bool SelfIntersects(List<XYZ> ring)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    // Adjacent sides always share a corner, so j starts two past i and the last
                    // side is not tested against the first.
                    if (i == 0 && j == n - 1) continue;
                    // Both products must be strictly negative, so sides that only touch, or lie on
                    // one line, do not count as crossing.
                    if (Cross(ring[i], ring[(i + 1) % n], ring[j]) * Cross(ring[i], ring[(i + 1) % n], ring[(j + 1) % n]) < 0
                        && Cross(ring[j], ring[(j + 1) % n], ring[i]) * Cross(ring[j], ring[(j + 1) % n], ring[(i + 1) % n]) < 0) return true;
                }
            return false;
        }

        // Which side of the line a-b the point lies on (the sign).
        private static double Cross(XYZ a, XYZ b, XYZ point) => (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
    }
}
