using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace Alignment
{
    /// <summary>
    /// Moves elements onto another level without moving them: the level parameter changes and
    /// the offset is compensated (LevelReassignMath), then the element is measured again and put
    /// back if it moved. Runs in batches inside one transaction group, so one undo reverts a run.
    /// </summary>
    public class LevelReassigner
    {
        private const int BatchSize = 250;

        /// <summary>One millimetre in feet: a re-level that shifts an element further is undone.</summary>
        private const double MoveTolerance = 1.0 / 304.8;

        /// <summary>
        /// The level parameter of each kind of element, followed by the offsets measured from it.
        /// The first one an element has is the one that is read and set.
        /// </summary>
        private static readonly BuiltInParameter[][] LevelSlots =
        {
            new[] { BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET },
            new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM },
            new[] { BuiltInParameter.RBS_START_LEVEL_PARAM, BuiltInParameter.RBS_START_OFFSET_PARAM, BuiltInParameter.RBS_END_OFFSET_PARAM },
            new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM },
            new[] { BuiltInParameter.ROOF_CONSTRAINT_LEVEL_PARAM },
            new[] { BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_SCHEDULE_OFFSET_PARAM },
            new[] { BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM },
            new[] { BuiltInParameter.STAIRS_BASE_LEVEL_PARAM },
            new[] { BuiltInParameter.RAILING_BASE_LEVEL_PARAM },
        };

        private enum Outcome { Changed, ChangedUnverified, WouldMove, SetFailed }

        /// <summary>Duct and pipe centrelines: their parent draws them, so they are never re-levelled.</summary>
        public static HashSet<ElementId> GetCentrelineCategoryIds()
        {
            return new HashSet<ElementId>
            {
                new ElementId(BuiltInCategory.OST_DuctCurvesCenterLine),
                new ElementId(BuiltInCategory.OST_PipeCurvesCenterLine),
                new ElementId(BuiltInCategory.OST_FlexDuctCurvesCenterLine),
                new ElementId(BuiltInCategory.OST_FlexPipeCurvesCenterLine),
                new ElementId(BuiltInCategory.OST_DuctFittingCenterLine),
                new ElementId(BuiltInCategory.OST_PipeFittingCenterLine),
            };
        }

        /// <summary>The height the element sits at in feet, or null when it has no position.</summary>
        public static double? GetElevationFeet(Element el)
        {
            var p = GetReferencePoint(el);
            return p == null ? (double?)null : p.Z;
        }

        /// <summary>
        /// The point an element is measured by: its location point, else the lower end of its
        /// location curve, else the bottom of its bounding box.
        /// </summary>
        internal static XYZ GetReferencePoint(Element el)
        {
            try
            {
                if (el?.Location is LocationPoint lp) return lp.Point;
                if (el?.Location is LocationCurve lc && lc.Curve != null)
                {
                    XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                    return b.Z < a.Z ? b : a;
                }
                return el?.get_BoundingBox(null)?.Min;
            }
            catch { }
            return null;
        }

        /// <summary>The level an element is on: its level parameter, else its LevelId.</summary>
        internal static ElementId GetLevelId(Element el)
        {
            if (el == null) return ElementId.InvalidElementId;
            var slot = FindSlot(el);
            if (slot != null)
            {
                var id = el.get_Parameter(slot[0]).AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            }
            if (el is MEPCurve curve && curve.ReferenceLevel != null) return curve.ReferenceLevel.Id;
            return el.LevelId ?? ElementId.InvalidElementId;
        }

        /// <summary>The first level parameter row the element holds as an ElementId parameter, or null.</summary>
        internal static BuiltInParameter[] FindSlot(Element el)
        {
            foreach (var slot in LevelSlots)
            {
                var p = el.get_Parameter(slot[0]);
                if (p != null && p.StorageType == StorageType.ElementId) return slot;
            }
            return null;
        }

        /// <summary>
        /// Puts the element on the target level and compensates its offsets so it keeps its height.
        /// False when Revit refuses a value; the element is then left as it was.
        /// </summary>
        internal static bool SetLevelKeepingHeight(Document doc, Element el, ElementId target)
        {
            var oldLevel = GetLevelId(el);
            var oldElevation = LevelElevation(doc, oldLevel);
            var newElevation = LevelElevation(doc, target);
            var slot = FindSlot(el);
            if (slot == null)
            {
                // MEP curves without the parameter still take their reference level directly.
                if (!(el is MEPCurve curve) || !(doc.GetElement(target) is Level level)) return false;
                var offset = curve.LevelOffset;
                curve.ReferenceLevel = level;
                curve.LevelOffset = LevelReassignMath.CompensatedOffset(offset, oldElevation, newElevation);
                return true;
            }

            var levelParam = el.get_Parameter(slot[0]);
            var offsets = slot.Skip(1).Select(b => el.get_Parameter(b))
                .Where(p => p != null && p.StorageType == StorageType.Double && !p.IsReadOnly).ToList();
            var oldOffsets = offsets.Select(p => p.AsDouble()).ToList();
            if (!levelParam.Set(target)) return false;
            for (int i = 0; i < offsets.Count; i++)
            {
                if (offsets[i].Set(LevelReassignMath.CompensatedOffset(oldOffsets[i], oldElevation, newElevation))) continue;
                // A refused offset puts everything back, so the element never lands half-changed.
                levelParam.Set(oldLevel);
                for (int j = 0; j < i; j++) offsets[j].Set(oldOffsets[j]);
                return false;
            }
            return true;
        }

        internal static double LevelElevation(Document doc, ElementId levelId)
        {
            return (doc.GetElement(levelId) as Level)?.Elevation ?? 0.0;
        }

        public LevelReassignResult ReassignLevels(Document doc, ICollection<ElementId> ids,
            Func<ElementId, ElementId> targetOf, List<LevelItem> levels)
        {
            var res = new LevelReassignResult();
            if (doc == null || ids == null || targetOf == null) return res;

            var centrelines = GetCentrelineCategoryIds();
            var work = new List<KeyValuePair<Element, ElementId>>();

            // Every refusal that needs no transaction is decided first.
            foreach (var id in ids)
            {
                res.Attempted++;
                var el = doc.GetElement(id);
                var target = targetOf(id);
                if (el == null || target == null || target == ElementId.InvalidElementId || !(doc.GetElement(target) is Level))
                {
                    Refuse(res, id, ref res.RefusedSetFailed);
                    continue;
                }
                if (el.Category != null && centrelines.Contains(el.Category.Id)) { res.SkippedCentreline++; continue; }
                if (el.Pinned) { Refuse(res, id, ref res.RefusedPinned); continue; }
                if (el.GroupId != null && el.GroupId != ElementId.InvalidElementId) { Refuse(res, id, ref res.RefusedInGroup); continue; }
                if (el is FamilyInstance fi && fi.Host != null && !(fi.Host is Level)) { Refuse(res, id, ref res.RefusedHosted); continue; }
                if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, id, out var owner) == CheckoutStatus.OwnedByOtherUser)
                {
                    Refuse(res, id, ref res.RefusedOwnedByOther);
                    res.Note(ElementSelection.ToIdText(id) + " is owned by " + owner);
                    continue;
                }
                var slot = FindSlot(el);
                if (slot == null && !(el is MEPCurve)) { Refuse(res, id, ref res.RefusedNoLevelParam); continue; }
                if (slot != null && el.get_Parameter(slot[0]).IsReadOnly) { Refuse(res, id, ref res.RefusedReadOnly); continue; }
                if (GetLevelId(el) == target) { res.AlreadyThere++; continue; }
                work.Add(new KeyValuePair<Element, ElementId>(el, target));
            }

            if (work.Count == 0) return res;

            using (var group = new TransactionGroup(doc, "Change Level"))
            {
                group.Start();
                for (int start = 0; start < work.Count; start += BatchSize)
                {
                    var batch = work.Skip(start).Take(BatchSize).ToList();
                    // A batch Revit refuses as a whole is rolled back and run again one element
                    // at a time, so only the elements it really refuses are left out.
                    if (!RunBatch(doc, batch, res, false))
                        foreach (var one in batch)
                            RunBatch(doc, new List<KeyValuePair<Element, ElementId>> { one }, res, true);
                }
                group.Assimilate();
            }
            return res;
        }

        private static bool RunBatch(Document doc, List<KeyValuePair<Element, ElementId>> batch, LevelReassignResult res, bool single)
        {
            var outcomes = new List<Outcome>();
            using (var t = new Transaction(doc, "Change Level"))
            {
                try
                {
                    t.Start();
                    foreach (var pair in batch) outcomes.Add(Apply(doc, pair.Key, pair.Value));
                    t.Commit();
                }
                catch (Exception ex)
                {
                    if (t.HasStarted()) t.RollBack();
                    if (res.FirstError.Length == 0) res.FirstError = ex.Message;
                    if (!single) return false;
                    Refuse(res, batch[0].Key.Id, ref res.RefusedByRevit);
                    res.Note(ElementSelection.ToIdText(batch[0].Key.Id) + ": " + ex.Message);
                    return true;
                }
            }

            for (int i = 0; i < batch.Count; i++)
            {
                var id = batch[i].Key.Id;
                switch (outcomes[i])
                {
                    case Outcome.WouldMove: Refuse(res, id, ref res.RefusedWouldMove); break;
                    case Outcome.SetFailed: Refuse(res, id, ref res.RefusedSetFailed); break;
                    default:
                        res.Changed++;
                        if (outcomes[i] == Outcome.ChangedUnverified) res.ChangedUnverified++;
                        res.ChangedIds.Add(id);
                        break;
                }
            }
            return true;
        }

        private static Outcome Apply(Document doc, Element el, ElementId target)
        {
            var oldLevel = GetLevelId(el);
            var before = GetReferencePoint(el);
            if (!SetLevelKeepingHeight(doc, el, target)) return Outcome.SetFailed;
            doc.Regenerate();
            if (before == null) return Outcome.ChangedUnverified;

            var after = GetReferencePoint(el);
            if (after != null && after.DistanceTo(before) <= MoveTolerance) return Outcome.Changed;
            // It moved: the old level and offsets go back.
            SetLevelKeepingHeight(doc, el, oldLevel);
            return Outcome.WouldMove;
        }

        private static void Refuse(LevelReassignResult res, ElementId id, ref int counter)
        {
            counter++;
            res.RefusedIds.Add(id);
        }
    }
}
