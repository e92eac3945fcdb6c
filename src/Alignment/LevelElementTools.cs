using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// The level side of Copy to Level: lists the levels, indexes which model elements sit on
    /// which level, grows a selection along its connections, and copies elements onto other
    /// levels (re-hosted onto the target and back on their own worksets when asked).
    ///
    /// Scope: Phase.Start takes the elements whose level parameter names the level,
    /// Phase.End the ones that sit on it by height (AssignLevels), Phase.Middle either.
    /// </summary>
    public class LevelElementTools
    {
        /// <summary>Positions closer than this (feet) count as the same place.</summary>
        private const double SamePlace = 1.0 / 304.8;

        /// <summary>One model element and its level: the one it names and the one it sits on.</summary>
        public sealed class ElementRecord
        {
            public ElementId Id;
            public ElementId CategoryId;
            public ElementId CurrentLevelId;
            /// <summary>The level it sits on by height; invalid until AssignLevels has run.</summary>
            public ElementId TargetLevelId = ElementId.InvalidElementId;
        }

        /// <summary>Every model element that names a level, and the names of their categories.</summary>
        public sealed class ElementIndex
        {
            public readonly List<ElementRecord> Records = new List<ElementRecord>();
            public readonly Dictionary<ElementId, string> CategoryNames = new Dictionary<ElementId, string>();
        }

        /// <summary>What one copy to one level did.</summary>
        public sealed class CopyResult
        {
            /// <summary>The new elements.</summary>
            public List<ElementId> ElementIds { get; } = new List<ElementId>();
            /// <summary>Elements copied.</summary>
            public int Copied { get; set; }
            /// <summary>Copies put on the target level.</summary>
            public int Rehosted { get; set; }
            /// <summary>Re-hosted copies whose offset had to be corrected to stay in place.</summary>
            public int OffsetFixed { get; set; }
            /// <summary>Copies that kept the source level (no settable level parameter).</summary>
            public int KeptSource { get; set; }
            /// <summary>Walls whose top constraint moved up with them.</summary>
            public int TopsMoved { get; set; }
            /// <summary>Copies put back on their original's workset.</summary>
            public int WorksetsKept { get; set; }
            /// <summary>Copies left on the active workset.</summary>
            public int OnActiveWorkset { get; set; }
            /// <summary>Copies that kept the source level, by category name.</summary>
            public Dictionary<string, int> KeptSourceByCategory { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>Notes for the report.</summary>
            public List<string> Notes { get; } = new List<string>();
        }

        public List<LevelItem> GetLevelItems(Document doc)
        {
            if (doc == null) return new List<LevelItem>();
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .Select(l => new LevelItem { Id = l.Id, Name = l.Name, ElevationFeet = l.Elevation })
                .ToList();
        }

        public ElementIndex BuildElementIndex(Document doc)
        {
            var index = new ElementIndex();
            if (doc == null) return index;
            foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                try
                {
                    if (el is Level || el is View || el.ViewSpecific || el.Category == null) continue;
                    if (el.Category.CategoryType != CategoryType.Model) continue;
                    var levelId = LevelReassigner.GetLevelId(el);
                    if (!(doc.GetElement(levelId) is Level)) continue;
                    index.Records.Add(new ElementRecord { Id = el.Id, CategoryId = el.Category.Id, CurrentLevelId = levelId });
                    index.CategoryNames[el.Category.Id] = el.Category.Name;
                }
                catch { }
            }
            return index;
        }

        /// <summary>Works out the level each record sits on from its height.</summary>
        public void AssignLevels(Document doc, ElementIndex index, List<LevelItem> levels)
        {
            if (doc == null || index == null || levels == null || levels.Count == 0) return;
            var sorted = levels.OrderBy(l => l.ElevationFeet).ToList();
            var elevations = sorted.Select(l => l.ElevationFeet).ToArray();
            foreach (var rec in index.Records)
            {
                var z = LevelReassigner.GetElevationFeet(doc.GetElement(rec.Id));
                rec.TargetLevelId = z.HasValue
                    ? sorted[LevelReassignMath.SuggestIndex(z.Value, elevations, SamePlace)].Id
                    : ElementId.InvalidElementId;
            }
        }

        public List<CheckFilterItem> GetCategoryCounts(ElementIndex index, ElementId levelId, Phase scope)
        {
            if (index == null || levelId == null) return new List<CheckFilterItem>();
            return Matching(index, levelId, scope)
                .GroupBy(r => CategoryName(index, r), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CheckFilterItem { Name = g.Key, Count = g.Count() })
                .ToList();
        }

        public List<ElementId> GetMatchingIds(ElementIndex index, ElementId levelId, HashSet<string> categoryNames, Phase scope)
        {
            if (index == null || levelId == null || categoryNames == null) return new List<ElementId>();
            return Matching(index, levelId, scope)
                .Where(r => categoryNames.Contains(CategoryName(index, r)))
                .Select(r => r.Id)
                .ToList();
        }

        private static IEnumerable<ElementRecord> Matching(ElementIndex index, ElementId levelId, Phase scope)
        {
            foreach (var rec in index.Records)
            {
                var named = rec.CurrentLevelId == levelId;
                var sits = rec.TargetLevelId != ElementId.InvalidElementId ? rec.TargetLevelId == levelId : named;
                if (scope == Phase.Start ? named : scope == Phase.End ? sits : named || sits) yield return rec;
            }
        }

        private static string CategoryName(ElementIndex index, ElementRecord rec)
        {
            return index.CategoryNames.TryGetValue(rec.CategoryId, out var name) ? name : "(none)";
        }

        /// <summary>
        /// The seeds plus what is connected to them, up to <paramref name="hops"/> connections
        /// away and <paramref name="cap"/> elements in all. Connected elements on another level
        /// are counted in <paramref name="crossLevel"/>; with stayOnLevel they are left out.
        /// </summary>
        public IEnumerable<ElementId> CollectConnectedElements(Document doc, List<ElementId> seeds, int hops, int cap,
            ElementId levelId, bool stayOnLevel, out int added, out int crossLevel)
        {
            added = 0;
            crossLevel = 0;
            if (doc == null || seeds == null) return new List<ElementId>();

            var other = new HashSet<ElementId>();
            var found = ConnectorHelpers.CollectNeighborhood(doc, seeds, hops, cap, e =>
            {
                var level = LevelReassigner.GetLevelId(e);
                if (level == ElementId.InvalidElementId || level == levelId) return true;
                other.Add(e.Id);
                return !stayOnLevel;
            }, out _, out _);

            var seedSet = new HashSet<ElementId>(seeds);
            var result = seeds.Distinct().ToList();
            result.AddRange(found.Where(id => !seedSet.Contains(id)));
            added = result.Count - seedSet.Count;
            crossLevel = other.Count;
            return result;
        }

        /// <summary>
        /// How many of the elements already have a twin (same category and type) where a copy
        /// moved by <paramref name="displacement"/> would land, on the source or target level.
        /// </summary>
        public int CountMatchingElements(Document doc, ElementIndex index, List<ElementId> ids,
            LevelItem source, LevelItem target, XYZ displacement)
        {
            if (doc == null || index == null || ids == null || source == null || target == null) return 0;
            var there = new HashSet<string>();
            foreach (var rec in index.Records)
            {
                if (rec.CurrentLevelId != target.Id && rec.CurrentLevelId != source.Id) continue;
                var key = PlaceKey(doc.GetElement(rec.Id), XYZ.Zero);
                if (key != null) there.Add(key);
            }
            return ids.Count(id => PlaceKey(doc.GetElement(id), displacement) is string key && there.Contains(key));
        }

        /// <summary>Category, type and position (moved by the shift) as one key; null without a position.</summary>
        private static string PlaceKey(Element el, XYZ shift)
        {
            var p = el == null ? null : LevelReassigner.GetReferencePoint(el);
            if (p == null) return null;
            p = p + shift;
            return (el.Category?.Id.Value ?? 0) + "|" + el.GetTypeId().Value + "|"
                   + Math.Round(p.X / SamePlace) + "|" + Math.Round(p.Y / SamePlace) + "|" + Math.Round(p.Z / SamePlace);
        }

        /// <summary>
        /// Copies the elements from the source level to the target: moved by the plan offset and
        /// the height between the levels, then (rehost) put on the target level at the same height,
        /// with wall tops moved up by as many levels, and (keepWorksets) on their original's workset.
        /// </summary>
        public CopyResult CopyElementsToLevel(Document doc, LevelItem source, LevelItem target, List<ElementId> ids,
            bool rehost, XYZ offset, bool keepWorksets, List<LevelItem> levels)
        {
            var result = new CopyResult();
            if (doc == null || source == null || target == null || ids == null || ids.Count == 0) return result;

            var translation = new XYZ(offset?.X ?? 0, offset?.Y ?? 0, (offset?.Z ?? 0) + target.ElevationFeet - source.ElevationFeet);
            var sorted = (levels ?? new List<LevelItem>()).OrderBy(l => l.ElevationFeet).ToList();
            var levelShift = sorted.FindIndex(l => l.Id == target.Id) - sorted.FindIndex(l => l.Id == source.Id);

            // The copies are traced back to their originals by where they land.
            var originals = new Dictionary<string, Element>();
            foreach (var id in ids)
            {
                var el = doc.GetElement(id);
                var key = PlaceKey(el, translation);
                if (key != null && !originals.ContainsKey(key)) originals[key] = el;
            }

            using (var t = new Transaction(doc, "Copy to Level"))
            {
                t.Start();
                try
                {
                    var copies = ElementTransformUtils.CopyElements(doc, ids, translation);
                    result.ElementIds.AddRange(copies);
                    result.Copied = copies.Count;
                    foreach (var copyId in copies)
                    {
                        var copy = doc.GetElement(copyId);
                        if (copy == null) continue;
                        var key = PlaceKey(copy, XYZ.Zero);
                        originals.TryGetValue(key ?? "", out var original);
                        if (rehost) Rehost(doc, copy, original, source, target, sorted, levelShift, result);
                        if (keepWorksets && doc.IsWorkshared) KeepWorkset(copy, original, result);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    if (t.HasStarted()) t.RollBack();
                    result.ElementIds.Clear();
                    result.Copied = 0;
                    result.Notes.Add(ex.Message);
                }
            }
            return result;
        }

        private static void Rehost(Document doc, Element copy, Element original, LevelItem source, LevelItem target,
            List<LevelItem> sorted, int levelShift, CopyResult result)
        {
            var slot = LevelReassigner.FindSlot(copy);
            if (slot == null && copy is MEPCurve curve && doc.GetElement(target.Id) is Level level)
            {
                // A duct or pipe without the level parameter takes its reference level directly.
                var offset = (original as MEPCurve)?.LevelOffset
                             ?? LevelReassignMath.CompensatedOffset(curve.LevelOffset, source.ElevationFeet, target.ElevationFeet);
                curve.ReferenceLevel = level;
                if (Math.Abs(curve.LevelOffset - offset) > 1e-9) { curve.LevelOffset = offset; result.OffsetFixed++; }
                result.Rehosted++;
                return;
            }
            var levelParam = slot == null ? null : copy.get_Parameter(slot[0]);
            var offsetsBefore = slot == null ? null : slot.Skip(1).ToDictionary(b => b, b => copy.get_Parameter(b)?.AsDouble() ?? 0.0);
            if (levelParam == null || levelParam.IsReadOnly || !levelParam.Set(target.Id))
            {
                result.KeptSource++;
                var name = copy.Category?.Name ?? "(none)";
                result.KeptSourceByCategory[name] = result.KeptSourceByCategory.TryGetValue(name, out var n) ? n + 1 : 1;
                return;
            }
            result.Rehosted++;

            // A copy sits as high above the target as its original above the source: the
            // original's offsets are what the copy needs. Without a traced original, the offsets
            // the copy had on the source level are compensated for the change of level.
            var corrected = false;
            foreach (var bip in slot.Skip(1))
            {
                var p = copy.get_Parameter(bip);
                if (p == null || p.StorageType != StorageType.Double || p.IsReadOnly) continue;
                var want = original?.get_Parameter(bip)?.AsDouble()
                           ?? LevelReassignMath.CompensatedOffset(offsetsBefore[bip], source.ElevationFeet, target.ElevationFeet);
                if (Math.Abs(p.AsDouble() - want) > 1e-9 && p.Set(want)) corrected = true;
            }
            if (corrected) result.OffsetFixed++;

            // A wall's top constraint moves up by as many levels as the wall itself.
            var top = copy is Wall ? copy.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE) : null;
            if (top == null || top.IsReadOnly || levelShift == 0) return;
            var topIndex = sorted.FindIndex(l => l.Id == top.AsElementId());
            if (topIndex < 0) return;
            var newTop = topIndex + levelShift;
            if (newTop >= 0 && newTop < sorted.Count && top.Set(sorted[newTop].Id)) result.TopsMoved++;
            else if (result.Notes.Count < 20)
                result.Notes.Add(ElementSelection.ToIdText(copy.Id) + ": no level " + Math.Abs(levelShift) + " above its top constraint, so the top was left as it is.");
        }

        private static void KeepWorkset(Element copy, Element original, CopyResult result)
        {
            var p = copy.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (original != null && p != null && (p.AsInteger() == original.WorksetId.IntegerValue
                    || (!p.IsReadOnly && p.Set(original.WorksetId.IntegerValue))))
                result.WorksetsKept++;
            else
                result.OnActiveWorkset++;
        }

        /// <summary>Deletes the elements; returns how many went, and the error when Revit refused.</summary>
        public (int Deleted, string Error) DeleteElements(Document doc, List<ElementId> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return (0, null);
            var existing = ids.Where(id => doc.GetElement(id) != null).ToList();
            if (existing.Count == 0) return (0, null);
            using (var t = new Transaction(doc, "Undo copy"))
            {
                try
                {
                    t.Start();
                    var deleted = doc.Delete(existing);
                    t.Commit();
                    return (existing.Count(id => deleted.Contains(id)), null);
                }
                catch (Exception ex)
                {
                    if (t.HasStarted()) t.RollBack();
                    return (0, ex.Message);
                }
            }
        }
    }
}
