using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using App.Resources;

namespace Alignment
{
    /// <summary>
    /// Geometry helpers for MEP elements.
    /// Exposes:
    ///   - shape classification (round / rectangular / oval) for a connector,
    ///   - free surface area (solid face area minus connector openings) and the largest connector size,
    ///   - connected elements and system name resolution across the connected network.
    /// </summary>
    public class DuctMetrics
    {
        /// <summary>Classify a duct/pipe segment's shape using its primary connector's profile.</summary>
        public DuctShapeKind GetShapeKind(Element element)
        {
            // Only the first connector is used, so an element with mixed connector shapes is
            // classified by that one.
            Connector? first = GetConnectors(element).FirstOrDefault();
            if (first == null) return DuctShapeKind.Unknown;

            return first.Shape switch
            {
                ConnectorProfileType.Round       => DuctShapeKind.Round,
                ConnectorProfileType.Rectangular => DuctShapeKind.Rectangular,
                ConnectorProfileType.Oval        => DuctShapeKind.Oval,
                _                                => DuctShapeKind.Unknown,
            };
        }

        /// <summary>
        /// Surface area of the element's solids minus the connector openings, in internal units,
        /// together with the largest connector dimension in feet.
        /// </summary>
        public AreaResult ComputeFreeArea(Element element)
        {
            // This is the area of every solid face in internal units (square feet), before
            // openings are subtracted.
            double surfaceArea = GetSurfaceArea(element);
            double connectorsArea = 0;
            double maxDim = 0;

            foreach (var c in GetConnectors(element))
            {
                try
                {
                    if (c.Shape == ConnectorProfileType.Round)
                    {
                        // A radius of 0.5 ft gives an opening of about 0.785 sq ft and a size of
                        // 1.0 ft.
                        connectorsArea += Math.PI * c.Radius * c.Radius;       // πr²
                        maxDim          = Math.Max(maxDim, c.Radius * 2.0);    // diameter in feet
                    }
                    else if (c.Shape == ConnectorProfileType.Rectangular
                          || c.Shape == ConnectorProfileType.Oval)
                    {
                        // Both rectangular and oval expose Width/Height (in feet).
                        connectorsArea += c.Width * c.Height;                  // W*H per face
                        // A 1.0 by 0.5 ft connector adds 0.5 sq ft and a size of 1.0 ft.
                        maxDim          = Math.Max(maxDim, Math.Max(c.Width, c.Height));
                    }
                }
                catch
                {
                }
            }

            // The result is clamped at zero, because openings can exceed the summed face area, for
            // example when no solid geometry was found and the surface area is 0.
            double freeArea = Math.Max(surfaceArea - connectorsArea, 0);

            return new AreaResult
            {
                FreeArea = freeArea,
                MaxSize  = maxDim,
            };
        }

        /// <summary>Largest connector dimension converted to millimetres.</summary>
        public double GetMaxSizeMm(Element element)
            => ComputeFreeArea(element).MaxSize * 304.8;

        /// <summary>
        /// Returns every distinct element connected to <paramref name="source"/> through its connectors.
        /// </summary>
        public IEnumerable<Element> GetConnectedElements(Element source)
        {
            // An owner reached through several connectors is yielded once. This iterator is lazy,
            // so connectors are read only while the caller enumerates.
            var seen = new HashSet<ElementId>();

            foreach (Connector c in GetConnectors(source))
            {
                ConnectorSet refs;
                try { refs = c.AllRefs; }
                catch { continue; }

                foreach (Connector r in refs)
                {
                    Element? owner;
                    try { owner = r.Owner; }
                    catch { continue; }

                    // The source itself is excluded even when its own connectors appear among the
                    // references.
                    if (owner == null || owner.Id == source.Id || !seen.Add(owner.Id))
                        continue;

                    yield return owner;
                }
            }
        }

        /// <summary>
        /// Resolves the system name for <paramref name="seed"/>.
        /// If the seed carries no name, the connected network is walked until an element with a name is found.
        /// </summary>
        public string ResolveName(Element seed)
        {
            string? direct = ReadSystemName(seed);
            if (!string.IsNullOrWhiteSpace(direct)) return direct;

            // The seed is marked seen first, so the walk never returns to it.
            var seen = new HashSet<ElementId> { seed.Id };
            var queue = new Queue<Element>(GetConnectedElements(seed));

            // This is a breadth-first walk, so the named element fewest connections away wins.
            // Each id is processed once, so cycles in the network still end the loop.
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                // An element can be queued more than once before it is visited, so duplicates are
                // dropped here.
                if (!seen.Add(e.Id)) continue;

                string? name = ReadSystemName(e);
                if (!string.IsNullOrWhiteSpace(name)) return name;

                foreach (var n in GetConnectedElements(e))
                {
                    if (!seen.Contains(n.Id)) queue.Enqueue(n);
                }
            }

            // If no element in the connected network has a name, the placeholder string is
            // returned.
            return StringTable.GetStringAt1493();
        }

        private static string? ReadSystemName(Element element)
        {
            // Sources are tried in a fixed order, and whitespace-only values count as missing. The
            // final fallback is a parameter matched by name, ignoring case.
            string? name = ReadValue(GetParameter(element, (BuiltInParameter)(-1140333)));
            if (!string.IsNullOrWhiteSpace(name)) return name;

            name = ReadValue(GetParameter(element, BuiltInParameter.RBS_SYSTEM_NAME_PARAM));
            if (!string.IsNullOrWhiteSpace(name)) return name;

            try
            {
                foreach (Parameter p in element.Parameters)
                {
                    if (p?.Definition != null
                        && string.Equals(p.Definition.Name, StringTable.CachedString931(), StringComparison.OrdinalIgnoreCase))
                    {
                        name = ReadValue(p);
                        if (!string.IsNullOrWhiteSpace(name)) return name;
                    }
                }
            }
            catch { }

            return null;
        }

        private static Parameter? GetParameter(Element element, BuiltInParameter bip)
        {
            // A parameter lookup that throws is treated the same as a missing parameter.
            try { return element.get_Parameter(bip); }
            catch { return null; }
        }

        private static string? ReadValue(Parameter? p)
        {
            // A parameter with no value yields null rather than an empty string.
            if (p == null || !p.HasValue) return null;

            try
            {
                // The display string is preferred, and the raw string is read only when the
                // display string is blank or the call throws.
                string? v = p.AsValueString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            try { return p.AsString(); }
            catch { return null; }
        }

        // ── internals ────────────────────────────────────────────

        /// <summary>Sums the face areas of all solids with volume, including those inside geometry instances.</summary>
        private static double GetSurfaceArea(Element element)
        {
            double area = 0;
            try
            {
                // Fine detail level is used so the measured faces are those of the most detailed
                // geometry.
                var options = new Options { DetailLevel = ViewDetailLevel.Fine };
                GeometryElement? geometry = element.get_Geometry(options);
                if (geometry == null) return 0;

                foreach (GeometryObject obj in geometry)
                {
                    // Solids with zero volume are skipped, so their faces add nothing.
                    if (obj is Solid solid && solid.Volume > 0)
                    {
                        foreach (Face face in solid.Faces)
                            area += face.Area;
                        continue;
                    }

                    if (obj is GeometryInstance instance)
                    {
                        GeometryElement? instanceGeometry = instance.GetInstanceGeometry();
                        if (instanceGeometry == null) continue;

                        foreach (GeometryObject instanceObj in instanceGeometry)
                        {
                            if (instanceObj is Solid instanceSolid && instanceSolid.Volume > 0)
                            {
                                foreach (Face face in instanceSolid.Faces)
                                    area += face.Area;
                            }
                        }
                    }
                }
            }
            catch { }

            return area;
        }

        /// <summary>
        /// Collects every Connector on an element in a single pass.
        /// MEPCurves and FamilyInstances both expose ConnectorManager.Connectors directly.
        /// </summary>
        private static IEnumerable<Connector> GetConnectors(Element element)
        {
            try
            {
                ConnectorManager? cm = null;
                if (element is MEPCurve mep)
                    cm = mep.ConnectorManager;
                else if (element is FamilyInstance fi)
                    cm = fi.MEPModel?.ConnectorManager;
                else if (element is InsulationLiningBase)
                    cm = null;

                // Insulation, lining and any other element type yield no connectors.
                if (cm == null) return Enumerable.Empty<Connector>();
                // The list is built here so that enumeration errors are caught inside this try
                // rather than at the caller.
                return cm.Connectors.Cast<Connector>().ToList();
            }
            catch
            {
                return Enumerable.Empty<Connector>();
            }
        }

        public struct AreaResult
        {
            /// <summary>
            /// This value is in square feet and is never negative; MaxSize is in feet.
            /// </summary>
            public double FreeArea;
            public double MaxSize;
        }
    }
}
