/*
 * Lists the Revit Link instances in a host document for a picklist, resolves a chosen link's
 * document and total transform from its id text, and reads Grid and Level data from that linked
 * document in host coordinates. GetLinkDocument and GetLinkTransform parse the id text that
 * GetRevitLinks produces. Their results are then passed to GetGridInfos and GetLevelInfos, which
 * map endpoints and elevations through the transform. Most Revit reads are wrapped in try/catch so
 * that one failing element gets a fallback value or a flagged row instead of stopping the whole
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Enumerates Revit Link instances, resolves the linked document with its transform, and
    /// extracts Grid centerline endpoints and Level elevations in host-document coordinates.
    /// </summary>
    public static class RevitModelQueries
    {
        /// <summary>Picklist row for a Revit Link instance.</summary>
        public sealed class RevitLinkInfo
        {
            /// <summary>
            /// True when GetLinkDocument returned a document at enumeration time. False when it
            /// returned null or threw.
            /// </summary>
            public bool IsLinkLoaded;
            /// <summary>
            /// Element id text from ElementSelection.ToIdText, which GetLinkDocument and
            /// GetLinkTransform later read back with long.Parse.
            /// </summary>
            public string IdText = "";
            public string Name = "";
        }

        /// <summary>Enumerate Revit Link instances in a host document for the UI picklist.</summary>
        public static List<RevitLinkInfo> GetRevitLinks(Document hostDoc)
        {
            var list = new List<RevitLinkInfo>();
            if (hostDoc == null) return list;

            foreach (RevitLinkInstance inst in new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                string name;
                try { name = inst.Name; } catch { name = "RevitLinkInstance"; }
                Document linked = null;
                // A link whose document cannot be fetched is still listed, but marked as not
                // loaded.
                try { linked = inst.GetLinkDocument(); } catch { }
                list.Add(new RevitLinkInfo
                {
                    IdText = ElementSelection.ToIdText(inst.Id),
                    Name = name,
                    IsLinkLoaded = linked != null
                });
            }
            // OrderBy is stable, so links with names that are equal ignoring case keep their
            // collector order.
            return list.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Resolve the linked RVT document for a chosen Revit Link, or null.</summary>
        public static Document GetLinkDocument(Document hostDoc, string linkIdText)
        {
            if (hostDoc == null || string.IsNullOrEmpty(linkIdText)) return null;
            // Text that is not numeric or is out of range makes long.Parse throw, and that
            // exception is not caught here.
            Element e = hostDoc.GetElement(ElementSelection.ToElementId(long.Parse(linkIdText,
                CultureInfo.InvariantCulture)));
            RevitLinkInstance inst = e as RevitLinkInstance;
            if (inst == null) return null;
            // An unloaded link returns null, the same result as an unknown id.
            try { return inst.GetLinkDocument(); } catch { return null; }
        }

        /// <summary>
        /// Total transform of the chosen Revit Link (linked -> host). Identity if unavailable.
        /// </summary>
        public static Transform GetLinkTransform(Document hostDoc, string linkIdText)
        {
            // Every fallback path returns Identity, so a missing link leaves coordinates unchanged
            // instead of raising an error.
            if (hostDoc == null || string.IsNullOrEmpty(linkIdText)) return Transform.Identity;
            Element e = hostDoc.GetElement(ElementSelection.ToElementId(long.Parse(linkIdText,
                CultureInfo.InvariantCulture)));
            RevitLinkInstance inst = e as RevitLinkInstance;
            if (inst == null) return Transform.Identity;
            try { return inst.GetTotalTransform(); }
            catch { return Transform.Identity; }
        }

        /// <summary>
        /// Extract Grid centerlines from the linked doc, transforming the line endpoints into
        /// host coordinates. Non-line curves and multi-segment grids are flagged unusable with
        /// a reason.
        /// </summary>
        public static List<GridInfo> GetGridInfos(Document linkedDoc, Transform transform)
        {
            var list = new List<GridInfo>();
            if (linkedDoc == null) return list;
            // A null transform is treated as Identity, so linked coordinates pass through as they
            // are.
            Transform t = transform ?? Transform.Identity;

            foreach (Grid g in new FilteredElementCollector(linkedDoc).OfClass(typeof(Grid))
                .Cast<Grid>())
            {
                string name;
                try { name = g.Name; } catch { name = StringTable.CachedString991(); }
                var info = new GridInfo { Name = name, IdText = ElementSelection.ToIdText(g.Id) };

                Curve c;
                try { c = g.Curve; }
                catch (Exception ex)
                {
                    info.IsUsable = false;
                    info.UnusableReason = "Grid curve unreadable (" + ex.GetType().Name + ").";
                    // Unusable grids are still returned with a reason, so they can be shown but
                    // not used.
                    list.Add(info);
                    continue;
                }
                if (c == null) { info.IsUsable = false; info.UnusableReason = "Grid has no geometric curve.";
                    list.Add(info); continue; }
                // Arcs and other non-Line curves are rejected, because only the two endpoints are
                // read below.
                if (!(c is Line))
                {
                    info.IsUsable = false;
                    info.UnusableReason = "Grid curve is not a straight line (skipped for PELBEZA).";
                    list.Add(info); continue;
                }

                try
                {
                    // A valid id means this grid belongs to a multi-segment grid. If the call
                    // throws, the grid is treated as a single-segment grid.
                    if (MultiSegmentGrid.GetMultiSegementGridId(g) != ElementId.InvalidElementId)
                    {
                        info.IsUsable = false;
                        info.UnusableReason = "Multi-segment Grid is skipped for PELBEZA axis replacement.";
                        list.Add(info); continue;
                    }
                }
                catch { /* not a multi-segment host - usable */ }

                XYZ p0, p1;
                try { p0 = t.OfPoint(c.GetEndPoint(0)); p1 = t.OfPoint(c.GetEndPoint(1)); }
                catch (Exception ex) { info.IsUsable = false;
                    info.UnusableReason = "Grid geometry could not be read (" + ex.GetType().Name + ").";
                    list.Add(info); continue; }

                // Passes the start point's X and Y and the X/Y difference to the end point, and
                // drops Z. For example, host endpoints (2,3) and (12,3) give the arguments 2, 3,
                // 10, 0.
                info.Line = new PlanLine(p0.X, p0.Y, (p1.X - p0.X), (p1.Y - p0.Y));
                list.Add(info);
            }
            // Grids are ordered by name, case-insensitively.
            return list.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Extract Levels from the linked doc, normalizing elevations into host coordinates.
        /// </summary>
        public static List<LevelInfo> GetLevelInfos(Document linkedDoc, Transform transform)
        {
            var list = new List<LevelInfo>();
            if (linkedDoc == null) return list;
            Transform t = transform ?? Transform.Identity;

            foreach (Level lvl in new FilteredElementCollector(linkedDoc).OfClass(typeof(Level))
                .Cast<Level>())
            {
                string name;
                try { name = lvl.Name; } catch { name = StringTable.CachedString991(); }
                double elev;
                // Unlike grids, a level with an unreadable elevation is left out entirely rather
                // than flagged.
                try { elev = lvl.ProjectElevation; } catch { continue; }
                double elevHost;
                // The result Z is the transform origin's Z plus elev times the Z component of
                // BasisZ. For a link raised 3 ft with no tilt, a 10 ft level gives 13 ft.
                try { elevHost = t.OfPoint(new XYZ(0.0, 0.0, elev)).Z; }
                catch { elevHost = elev; }

                bool pinned = false;
                // An unreadable Pinned state defaults to false.
                try { pinned = lvl.Pinned; } catch { }
                list.Add(new LevelInfo
                {
                    Name = name,
                    IdText = ElementSelection.ToIdText(lvl.Id),
                    ElevationFeet = elevHost,
                    Pinned = pinned
                });
            }
            // Levels are ordered by host elevation, lowest first, not by name.
            return list.OrderBy(l => l.ElevationFeet).ToList();
        }
    }
}
