using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    /// <summary>
    /// Shared helpers for working with Revit's ConnectorManager API.
    /// Provides unified access to connectors, system names, and connected
    /// element discovery across all connectable Revit element types.
    /// </summary>
    internal static class ConnectorHelpers
    {
        /// <summary>
        /// Retrieves the ConnectorManager for any connectable element type
        /// (pipes, ducts, fabrication parts, electrical wires, or family instances).
        /// </summary>
        public static ConnectorManager GetConnectorManager(Element element)
        {
            try
            {
                if (element is MEPCurve mepCurve)
                    return mepCurve.ConnectorManager;

                if (element is FabricationPart fabricationPart)
                    return fabricationPart.ConnectorManager;

                // A family instance without an MEPModel returns null here.
                return (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gets directly connected elements from an element's connector set.
        /// </summary>
        public static System.Collections.Generic.List<Element> GetConnectedElements(Element element)
        {
            // Every AllRefs owner counts as connected. Unlike FindConnectedPairs, neither
            // IsConnected nor the connector type is checked here.
            var result = new System.Collections.Generic.List<Element>();
            var visited = new System.Collections.Generic.HashSet<ElementId>();
            var cm = GetConnectorManager(element);
            if (cm == null) return result;

            try
            {
                foreach (Connector conn in cm.Connectors)
                {
                    ConnectorSet refs;
                    try { refs = conn.AllRefs; }
                    catch { continue; }

                    foreach (Connector refConn in refs)
                    {
                        Element owner;
                        try { owner = refConn.Owner; }
                        catch { continue; }

                        if (owner == null || owner.Id == element.Id) continue;
                        try { if (owner is MEPSystem) continue; }
                        catch { }

                        // An owner reached through several connectors is listed once.
                        if (visited.Add(owner.Id))
                            result.Add(owner);
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Performs a breadth-first walk of connected elements starting from
        /// the given element IDs. Returns all discovered element IDs (including
        /// the seeds).
        /// </summary>
        /// <param name="doc">The source document.</param>
        /// <param name="seedElementIds">Initial element IDs to start from.</param>
        /// <param name="maxGenerations">Maximum number of generations to follow.</param>
        /// <param name="maxElementCap">Hard cap on total elements to prevent runaway walks on huge disconnected networks.</param>
        /// <param name="categoryFilter">Optional filter — only elements passing this check are added.</param>
        /// <returns>All discovered element IDs including the seeds.</returns>
        public static System.Collections.Generic.HashSet<ElementId> CollectNeighborhood(
            Document doc,
            System.Collections.Generic.IEnumerable<ElementId> seedElementIds,
            int maxGenerations,
            int maxElementCap,
            System.Func<Element, bool> categoryFilter,
            out int generationsCompleted,
            out bool capReached)
        {
            var visited = new System.Collections.Generic.HashSet<ElementId>();
            generationsCompleted = 0;
            capReached = false;

            if (doc == null || seedElementIds == null) return visited;

            // Seed the visited set and build initial frontier
            var frontier = new System.Collections.Generic.List<Element>();
            foreach (var id in seedElementIds)
            {
                // Seeds are marked visited even when GetElement returns null or throws. They count
                // toward the cap but are never expanded.
                if (visited.Add(id))
                {
                    try
                    {
                        Element el = doc.GetElement(id);
                        if (el != null) frontier.Add(el);
                    }
                    catch { }
                }
            }

            // A maxGenerations of 0 or less returns only the seeds.
            for (int gen = 0; gen < maxGenerations && frontier.Count > 0; gen++)
            {
                var nextFrontier = new System.Collections.Generic.List<Element>();

                foreach (var element in frontier)
                {
                    foreach (var connected in GetConnectedElements(element))
                    {
                        // The cap is checked before every candidate, including already visited
                        // ones. Seeds alone can exceed the cap without setting capReached.
                        if (visited.Count >= maxElementCap)
                        {
                            capReached = true;
                            return visited;
                        }

                        if (visited.Contains(connected.Id)) continue;

                        // Apply category filter
                        bool passesFilter;
                        try { passesFilter = categoryFilter == null || categoryFilter(connected); }
                        catch { passesFilter = false; }

                        // Rejected elements are not marked visited. They are tested again if
                        // reached from another element, and their neighbours are never walked.
                        if (!passesFilter) continue;

                        visited.Add(connected.Id);
                        // This grows by one for each added element, not once per generation loop.
                        generationsCompleted++;
                        nextFrontier.Add(connected);
                    }
                }

                frontier = nextFrontier;
            }

            return visited;
        }

        /// <summary>
        /// Collects all unique MEP system IDs associated with an element.
        /// Includes direct system membership and per-connector system memberships.
        /// </summary>
        public static System.Collections.Generic.HashSet<ElementId> GetMepSystemIds(Element element)
        {
            // The set removes duplicates when the same system is found both directly and through
            // connectors.
            var result = new System.Collections.Generic.HashSet<ElementId>();

            // Direct system assignment (pipes, ducts)
            try
            {
                if (element is MEPCurve mepCurve && mepCurve.MEPSystem != null)
                    result.Add(mepCurve.MEPSystem.Id);
            }
            catch { }

            // Per-connector system assignments (electrical wires, fittings)
            var cm = GetConnectorManager(element);
            if (cm == null) return result;

            try
            {
                foreach (Connector conn in cm.Connectors)
                {
                    try
                    {
                        MEPSystem sys = conn.MEPSystem;
                        if (sys != null)
                            result.Add(sys.Id);
                    }
                    catch { }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Returns a sorted, human-readable string of the domain, system type,
        /// shape and flow direction of each connector of a single element.
        /// </summary>
        public static string DescribeConnectors(Element element)
        {
            var cm = GetConnectorManager(element);
            // No manager and no describable connectors both return this same value.
            if (cm == null) return StringTable.cv();

            var parts = new System.Collections.Generic.List<string>();
            try
            {
                foreach (Connector conn in cm.Connectors)
                {
                    try
                    {
                        // Reference connectors are left out of the description.
                        if (conn.ConnectorType == ConnectorType.Reference) continue;

                        string systemTypeName;
                        var domain = conn.Domain;
                        switch (domain)
                        {
                            case Domain.DomainPiping:
                                systemTypeName = conn.PipeSystemType.ToString();
                                break;
                            case Domain.DomainHvac:
                                systemTypeName = conn.DuctSystemType.ToString();
                                break;
                            case Domain.DomainElectrical:
                                systemTypeName = conn.ElectricalSystemType.ToString();
                                break;
                            default:
                                systemTypeName = StringTable.GetStringAt1613();
                                break;
                        }

                        parts.Add($"{conn.Domain}{StringTable.StringAt641()}{systemTypeName}{StringTable.StringAt641()}{conn.Shape}{StringTable.StringAt641()}{conn.Direction}");
                    }
                    catch { }
                }
            }
            catch { }

            if (parts.Count == 0) return StringTable.cv();

            // Sorting with an ordinal comparer makes the output independent of connector order, so
            // two elements' strings can be compared directly.
            parts.Sort(System.StringComparer.Ordinal);
            return string.Join(StringTable.GetCachedString2381(), parts);
        }
    }
}
