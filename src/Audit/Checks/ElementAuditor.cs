/*
 * Projects Revit elements into AuditRow records and offers a few unit-conversion helpers.
 * FillAuditRow sets identity, name and category, then takes family and type names from a per-type
 * cache. It finds the level by reading the first usable level parameter and resolving that id
 * through a name cache, and gets workset and edit status from ElementScope. Both caches belong to
 * one instance and are tied to the Document given to the constructor.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using ElementPlacement;
using WallSplitting;
using App.Resources;

namespace Audit.Checks
{
    /// <summary>
    /// 把 Revit 元素投影成 AuditRow 的画像构建器：
    ///   族/类型名、标高、工作集名（ElementScope.GetWorksetName）、可编辑判定（ElementScope.CanEditWorkset, 带回锁定者）。
    /// 性能：族名/类型名经 TypeId 缓存（同族类型只解析一次）；标高走 LevelId→名缓存。
    /// 单位：Revit 内部长度为英尺，1 英尺 = 304.8 毫米。
    /// </summary>
    internal sealed class ElementAuditor
    {
        internal const double MillimetresPerFoot = 304.8;
        /// <summary>
        /// Order matters: the first parameter that yields a positive id wins, so a room reports
        /// ROOM_LEVEL_ID before its upper level.
        /// </summary>
        private static readonly BuiltInParameter[] LevelParameters = new BuiltInParameter[]
        {
            BuiltInParameter.ROOM_LEVEL_ID,
            BuiltInParameter.ROOM_UPPER_LEVEL,
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.FAMILY_BASE_LEVEL_PARAM,
            BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            BuiltInParameter.LEVEL_PARAM
        };
        private readonly Document doc;
        /// <summary>
        /// Keyed by type id value and holding a two-slot array of family name then type name.
        /// Cached arrays are returned as-is, so callers must not modify them.
        /// </summary>
        private readonly Dictionary<long, string[]> typeNameCache = new Dictionary<long, string[]>();
        /// <summary>
        /// Stores null results too, so an id that failed to resolve is not looked up again.
        /// </summary>
        private readonly Dictionary<long, string> elementNameCache = new Dictionary<long, string>();

        internal ElementAuditor(Document doc) { this.doc = doc; }

        /// <summary>
        /// Returns 0 when the element is null or no listed parameter holds a positive ElementId.
        /// </summary>
        internal long FindReferencedElementId(Element el)
        {
            if (el == null)
            {
                return 0L;
            }
            foreach (BuiltInParameter blt in LevelParameters)
            {
                // A parameter that throws is skipped so the remaining parameters are still tried.
                try
                {
                    Parameter param = el.get_Parameter(blt);
                    if (param == null || param.StorageType != StorageType.ElementId)
                    {
                        continue;
                    }
                    ElementId id = param.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    long v = ElementSelection.ToIdValue(id);
                    if (v > 0L)
                    {
                        return v;
                    }
                }
                catch
                {
                }
            }
            return 0L;
        }

        internal string GetElementName(long id)
        {
            // Non-positive ids, including the 0 "not found" result from FindReferencedElementId,
            // return null without touching the cache.
            if (id <= 0L)
            {
                return null;
            }
            string name;
            if (this.elementNameCache.TryGetValue(id, out name))
            {
                return name;
            }
            try
            {
                Element el = this.doc.GetElement(ElementSelection.ToElementId(id));
                name = el == null ? null : el.Name;
            }
            catch
            {
                name = null;
            }
            this.elementNameCache[id] = name;
            return name;
        }

        /// <summary>按元素填充族名/类型名/标高/工作集/可编辑判定并投影 Subject/Category。</summary>
        internal void FillAuditRow(Element el, AuditRow row)
        {
            row.Subject = SubjectKind.Element;
            row.ElemIdValue = ElementSelection.ToIdValue(el.Id);
            row.ElemIdText = ElementSelection.ToIdText(el.Id);
            try { row.SubjectText = el.Name; } catch { }
            if (string.IsNullOrEmpty(row.SubjectText))
            {
                // When the name is empty or unreadable, the subject falls back to a table prefix
                // plus the id text.
                row.SubjectText = StringTable.GetTableString4044() + row.ElemIdText;
            }
            try { if (el.Category != null) { row.CategoryName = el.Category.Name; } } catch { }
            string[] fam = this.GetFamilyAndTypeNames(el);
            row.FamilyName = fam[0];
            row.TypeName = fam[1];
            // The result is null when no level parameter is found or the level id does not
            // resolve.
            row.LevelName = this.GetElementName(this.FindReferencedElementId(el));
            row.WorksetName = ElementScope.GetWorksetName(this.doc, el);
            string who;
            row.IsEditable = ElementScope.CanEditWorkset(el, out who);
            row.LockedBy = who;
            row.Confidence = MatchConfidence.Category;
        }

        private string[] GetFamilyAndTypeNames(Element el)
        {
            ElementId typeId = null;
            try { typeId = el.GetTypeId(); } catch { }
            // Elements without a type get a new two-null array, which is not cached.
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return new string[2];
            }
            long key = ElementSelection.ToIdValue(typeId);
            if (this.typeNameCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            string family = null;
            string typeName = null;
            try
            {
                ElementType typeElement = this.doc.GetElement(typeId) as ElementType;
                if (typeElement != null)
                {
                    family = typeElement.FamilyName;
                    typeName = typeElement.Name;
                }
            }
            catch
            {
            }
            // Failed lookups are cached as a null pair, so later elements of the same type skip
            // the document query.
            cached = new string[] { family, typeName };
            this.typeNameCache[key] = cached;
            return cached;
        }

        internal static string ToReadableLength(double v)
        {
            // Converts internal feet to millimetres before formatting, e.g. 10 ft becomes 3048 mm.
            return EnvelopeSolver.Human(v * MillimetresPerFoot);
        }

        internal static string FormatPoint(XYZ p)
        {
            if (p == null)
            {
                return null;
            }
            // Unlike ToReadableLength, coordinates are scaled to metres (×0.3048), so X = 10 ft
            // prints as 3.048 in the table's number format.
            return StringTable.GetTableString4045() + (p.X * 0.3048).ToString(StringTable.GetTableString4046()) + StringTable.CachedString716() + (p.Y * 0.3048).ToString(StringTable.GetTableString4046()) + StringTable.CachedString716() + (p.Z * 0.3048).ToString(StringTable.GetTableString4046()) + StringTable.GetTableString4047();
        }
    }
}
