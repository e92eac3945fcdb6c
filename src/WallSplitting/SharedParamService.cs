/*
 * Wraps Revit's shared-parameter API for a binding panel. It reads the application's shared
 * parameter file into sorted rows, finds or creates external definitions, and lists the categories
 * that accept bound parameters. It also binds, extends, finds unused and removes parameter
 * bindings in a document. Most methods start from app.OpenSharedParameterFile or
 * doc.ParameterBindings and turn failures into notes, warnings, null or false rather than letting
 * them escape; the create step of FindOrCreateSharedParameter is the exception. The service keeps
 * no state between calls, and ImportSummary is a separate holder of counts, messages and
 * per-element details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace WallSplitting
{
    // =============================================================
    //  共享参数 服务层（纯逻辑，UI 无关）
    // =============================================================
    /// <summary>
    /// 读取共享参数文件、查找/新建定义、绑定与解绑参数。
    /// 调用方负责开/关 Transaction。
    /// </summary>
    public class SharedParameterService
    {
        /// <summary>
        /// 从应用获取共享参数文件路径，异常时返回 null。
        /// </summary>
        /// <param name="app">应用实例。</param>
        /// <returns>共享参数文件路径；异常时为 null。</returns>
        public string GetSharedParameterFilename(Application app)
        {
            // Any exception from reading the property yields null, so callers such as
            // ReadSharedParameters can fall back to placeholder text with the ?? operator.
            try { return app.SharedParametersFilename; } catch { return null; }
        }

        /// <summary>
        /// 把共享参数 .txt 路径指向 filePath，调用方须先确认文件存在。
        /// 成功后 OpenSharedParameterFile 就能读到该 .txt。
        /// </summary>
        /// <param name="app">Revit Application 实例。</param>
        /// <param name="filePath">目标 .txt 的绝对路径。</param>
        public void SetSharedParameterFilename(Application app, string filePath)
        {
            // No existence check or exception handling is done here, so any exception thrown by
            // the property setter reaches the caller.
            app.SharedParametersFilename = filePath;
        }

        /// <summary>
        /// 读取当前指向的共享参数文件，逐"组 + 定义"摊平成列表（只读）。
        /// 把 <paramref name="doc"/> 里已绑定的参数名一并算出来，写进每行的
        /// <see cref="SharedParamRow.AlreadyBound"/>。
        /// 文件缺失/读取失败 → 返回空列表并把原因写进 <paramref name="notes"/>，
        /// 不抛异常。
        /// </summary>
        public List<SharedParamRow> ReadSharedParameters(Application app, Document doc, out List<string> notes)
        {
            notes = new List<string>();
            List<SharedParamRow> rows = new List<SharedParamRow>();
            if (app == null) { return rows; }

            DefinitionFile df;
            // An exception while opening becomes a note made of a string-table prefix plus the
            // exception message, and the empty list is returned.
            try { df = app.OpenSharedParameterFile(); }
            catch (Exception ex)
            {
                notes.Add(StringTable.GetStringAt1569() + ex.Message);
                return rows;
            }

            if (df == null)
            {
                // OpenSharedParameterFile 返回 null = 用户还没指定任何共享参数文件。
                notes.Add(StringTable.GetString3226() + (this.GetSharedParameterFilename(app) ?? StringTable.CachedString1879()) + StringTable.GetString3227());
                return rows;
            }

            // Bound names are gathered once and compared case-insensitively, so the AlreadyBound
            // flag matches names regardless of letter case.
            HashSet<string> boundNames = this.GetBoundParameterNames(doc);

            // definitionCount also counts definitions that are later skipped for not being
            // ExternalDefinition, so the empty-result note can still report how many entries the
            // file held.
            int groupCount = 0, definitionCount = 0;
            foreach (DefinitionGroup group in df.Groups)
            {
                groupCount++;
                foreach (Definition def in group.Definitions)
                {
                    definitionCount++;
                    ExternalDefinition ext = def as ExternalDefinition;
                    if (ext == null) { continue; }
                    rows.Add(new SharedParamRow
                    {
                        GroupName     = group.Name,
                        Name          = ext.Name,
                        TypeName      = GetDataTypeToken(ext),
                        AlreadyBound  = boundNames.Contains(ext.Name),
                        Definition    = ext
                    });
                }
            }
            // With no rows, the note tells a file with no groups apart from one whose groups gave
            // no usable external definitions, for example 2 groups with 0 definitions.
            if (rows.Count == 0)
            {
                notes.Add(groupCount == 0
                    ? StringTable.GetString3232()
                    : StringTable.GetString3228() + groupCount + StringTable.GetString3229() + definitionCount + StringTable.GetString3230() + StringTable.GetString3231());
            }
            // Sorting is done after collection: rows are ordered by group name, then
            // alphabetically by parameter name within each group.
            return rows.OrderBy(r => r.GroupName).ThenBy(r => r.Name).ToList();
        }

        /// <summary>
        /// 把外部定义的类型 ID 归成简短令牌：
        /// 取最后一截、去掉版本号。
        /// </summary>
        private static string GetDataTypeToken(ExternalDefinition definition)
        {
            try
            {
                // A null data type falls back to the string-table default, which is also what is
                // returned when anything in this block throws.
                string typeId = definition.GetDataType()?.TypeId ?? StringTable.cv();
                // For an id such as autodesk.spec:spec.string-2.0.0, the part after the last colon
                // is spec.string-2.0.0, and the text before its first dash, spec.string, is
                // returned; a tail with no dash, or one that starts with a dash, is returned
                // whole.
                string tail = typeId.Split(':').LastOrDefault() ?? typeId;   // forge:spec:cat-type-range-ver
                int dash = tail.IndexOf('-');
                return dash > 0 ? tail.Substring(0, dash) : tail;
            }
            catch { return StringTable.cv(); }
        }

        /// <summary>
        /// 取文档当前所有已绑定的参数名（实例参数 + 类型参数合在一起）。
        /// 用来给共享参数列表打"已存在"标记，也给"绑定"按钮当重复检查。
        /// </summary>
        private HashSet<string> GetBoundParameterNames(Document doc)
        {
            // Case-insensitive comparison means Length and LENGTH count as the same bound name for
            // every caller of this helper.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    if (def != null) { names.Add(def.Name); }
                }
            }
            catch { /* 取不到绑定表时当空处理 */ }
            // If the iterator throws partway through, the names collected before the failure are
            // still returned.
            return names;
        }

        /// <summary>
        /// 在共享参数文件里按参数名找定义；找不到就按组名新建组 / 新建定义。
        /// typeId 用来决定这次新建的参数是什么数据类型（例如
        /// SpecTypeId.String.Text）。
        /// </summary>
        public ExternalDefinition FindOrCreateSharedParameter(Application app, string groupName, string parameterName, ForgeTypeId typeId, out string error)
        {
            error = null;
            // A null application returns null with error left null, unlike the file failures
            // below, which set error.
            if (app == null) { return null; }

            DefinitionFile df;
            try { df = app.OpenSharedParameterFile(); }
            catch (Exception ex) { error = StringTable.GetStringAt1569() + ex.Message; return null; }
            if (df == null) { error = StringTable.GetString3233(); return null; }

            // 1) 先在所有组里找有没有同名定义 → 有就直接用，不重复建
            foreach (DefinitionGroup df2 in df.Groups)
            {
                foreach (Definition def in df2.Definitions)
                {
                    // The match is case-insensitive and covers every group. An existing definition
                    // in a group other than groupName is returned as it is, and its data type is
                    // not compared with typeId.
                    if (def is ExternalDefinition ed && string.Equals(ed.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return ed;
                    }
                }
            }

            // 2) 没有 → 按指定组名确保组存在，再在组里新建定义
            DefinitionGroup group = df.Groups[groupName];
            // The Groups indexer yields null for a missing name, so a group is created only when
            // none with that name exists.
            if (group == null) { group = df.Groups.Create(groupName); }
            ExternalDefinitionCreationOptions options = new ExternalDefinitionCreationOptions(parameterName, typeId);
            // Group and definition creation sit outside any try block, so exceptions here reach
            // the caller instead of being stored in error.
            return group.Definitions.Create(options) as ExternalDefinition;
        }

        /// <summary>
        /// 列出当前文档所有"允许绑定"的类别（比如墙、门、楼板 ...），
        /// 按名称排序，给绑定面板的类别勾选列表用。
        /// </summary>
        public List<BindableCategory> GetBindableCategories(Document doc)
        {
            List<BindableCategory> categories = new List<BindableCategory>();
            try
            {
                foreach (Category category in doc.Settings.Categories)
                {
                    try
                    {
                        // Null categories and those that refuse bound parameters are left out, as
                        // are categories with blank names below.
                        if (category == null || !category.AllowsBoundParameters) { continue; }
                        string name = category.Name;
                        if (string.IsNullOrWhiteSpace(name)) { continue; }
                        categories.Add(new BindableCategory { Name = name, Category = category });
                    }
                    catch { /* 某个类别取不到就跳过，不影响整体 */ }
                }
            }
            catch { }
            // If enumerating doc.Settings.Categories fails, the categories gathered so far are
            // kept and still sorted by name.
            return categories.OrderBy(c => c.Name).ToList();
        }

        /// <summary>
        /// 一次性把任意个外部定义绑到任意个类别上：
        ///      先建好 CategorySet（所有要绑的类别一次性放进去），
        ///      再对全部定义绑这一个 CategorySet。
        ///  同名参数若已绑过 → 跳过并记入说明；
        ///  Insert 返回 false 或抛异常时同样记入说明，首个异常另存一份摘要。
        /// 调用方（命令主干）负责开/关 Transaction，这里不碰事务。
        /// </summary>
        public ElementTally BindParameters(Document doc, Application app, IEnumerable<ExternalDefinition> definitions, IEnumerable<Category> categories, bool asInstance, ForgeTypeId groupTypeId)
        {
            ElementTally result = new ElementTally();

            // Null inputs become empty sequences and null items are dropped, so the two checks
            // below catch both missing and all-null arguments.
            List<Category> categoryList = (categories ?? Enumerable.Empty<Category>()).Where(c => c != null).ToList();
            List<ExternalDefinition> definitionList = (definitions ?? Enumerable.Empty<ExternalDefinition>()).Where(d => d != null).ToList();
            if (categoryList.Count == 0) { result.Warnings.Add(StringTable.GetString3168()); return result; }
            if (definitionList.Count == 0) { result.Warnings.Add(StringTable.GetString3234()); return result; }

            HashSet<string> boundNames = this.GetBoundParameterNames(doc);
            // One CategorySet built from every requested category is shared by all bindings
            // created in the loop, so each definition gets the same categories.
            CategorySet categorySet = app.Create.NewCategorySet();
            foreach (Category category in categoryList) { categorySet.Insert(category); }

            foreach (ExternalDefinition definition in definitionList)
            {
                // A definition whose name is already bound (compared case-insensitively) is not
                // inserted; instead it increments UpdatedCount and adds a warning.
                if (boundNames.Contains(definition.Name))
                {
                    result.UpdatedCount++;
                    result.Warnings.Add(StringTable.StringAt598() + definition.Name + StringTable.GetString3235());
                    continue;
                }
                try
                {
                    // asInstance chooses between an instance binding and a type binding over the
                    // same category set.
                    Binding binding = asInstance
                        ? (Binding)app.Create.NewInstanceBinding(categorySet)
                        : app.Create.NewTypeBinding(categorySet);
                    // When Insert returns true, CreatedCount is incremented; when it returns
                    // false, DeletedCount is incremented and a warning is added.
                    if (doc.ParameterBindings.Insert(definition, binding, groupTypeId))
                    {
                        result.CreatedCount++;
                        result.Errors.Add(definition.Name);
                    }
                    else
                    {
                        result.DeletedCount++;
                        result.Warnings.Add(StringTable.StringAt598() + definition.Name + StringTable.GetString3236());
                    }
                }
                catch (Exception ex)
                {
                    result.Warnings.Add(StringTable.StringAt598() + definition.Name + StringTable.GetStringAt1574() + ex.Message);
                    result.SkippedCount++;
                    // Only the first exception's summary is kept in Label, because later
                    // exceptions find it non-empty; every exception still adds a warning and
                    // increments SkippedCount.
                    if (string.IsNullOrEmpty(result.Label))
                    {
                        result.Label = ErrorMessages.SummarizeException(ex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 确保某个已绑定的参数也绑在指定类别上。
        /// 已包含该类别 → 直接返回 true；否则把原有类别加上该类别重建绑定并 ReInsert。
        /// </summary>
        /// <param name="doc">目标文档。</param>
        /// <param name="app">Revit Application 实例（重建类别集合必须用它）。</param>
        /// <param name="category">要加入的类别。</param>
        /// <param name="parameterName">参数名（按名字匹配，大小写不敏感）。</param>
        /// <param name="groupTypeId">ReInsert 时使用的参数组。</param>
        /// <returns>已包含或重绑成功 = true；参数未绑定、重绑失败或出错 = false。</returns>
        public bool AddCategoryToBinding(Document doc, Application app, Category category, string parameterName, ForgeTypeId groupTypeId)
        {
            // A null category or an empty name returns false before the binding map is touched.
            if (category == null || string.IsNullOrEmpty(parameterName)) { return false; }

            try
            {
                // 用同一个 ForwardIterator 顺序扫描：先找参数名、再判断类别、最后 ReInsert。
                DefinitionBindingMapIterator bindingIterator = doc.ParameterBindings.ForwardIterator();
                bindingIterator.Reset();
                while (bindingIterator.MoveNext())
                {
                    Definition def = bindingIterator.Key;
                    if (def == null || !string.Equals(def.Name, parameterName, StringComparison.OrdinalIgnoreCase)) { continue; }

                    ElementBinding eb = bindingIterator.Current as ElementBinding;
                    if (eb == null) { return false; }   // 极罕见的非 ElementBinding 参数 → 按未绑定处理

                    // Categories are compared by Id; a match means the binding already covers the
                    // category, so nothing is changed.
                    foreach (Category c in eb.Categories)
                    {
                        if (c != null && c.Id == category.Id) { return true; }
                    }

                    // The new set copies every existing category and adds the requested one; for
                    // example, Walls and Floors plus Doors gives a three-category binding.
                    CategorySet catSet = app.Create.NewCategorySet();
                    foreach (Category c in eb.Categories) { catSet.Insert(c); }
                    catSet.Insert(category);

                    // The rebuilt binding keeps the instance or type kind of the existing binding.
                    Binding rebind = (eb is InstanceBinding)
                        ? (Binding)app.Create.NewInstanceBinding(catSet)
                        : app.Create.NewTypeBinding(catSet);

                    // Only the first binding whose name matches is handled, and the result of
                    // ReInsert is returned directly.
                    return doc.ParameterBindings.ReInsert(def, rebind, groupTypeId);
                }
            }
            catch { /* 操作失败视为未绑定 */ }

            // Reached when no bound parameter has the given name, or when anything above threw.
            return false;
        }

        /// <summary>
        /// 列出当前文档中已绑定、且出现在共享参数文件里的参数中，
        /// 在任何元素（实例或类型）上都没有值的那些参数名。
        /// </summary>
        public List<string> FindUnusedBoundParameters(Document doc, Application app)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Any exception here leaves names empty, which makes the bound set empty and
                // returns an empty list.
                DefinitionFile df = app.OpenSharedParameterFile();
                if (df != null)
                {
                    foreach (DefinitionGroup grp in df.Groups)
                    {
                        foreach (Definition def in grp.Definitions) { names.Add(def.Name); }
                    }
                }
            }
            catch { /* 拿不到共享参数文件就当空处理 */ }

            // Only names that are both bound in the document and present in the shared parameter
            // file are checked for values.
            HashSet<string> bound = new HashSet<string>(this.GetBoundParameterNames(doc).Where(name => names.Contains(name)), StringComparer.OrdinalIgnoreCase);
            if (bound.Count == 0) { return new List<string>(); }

            HashSet<string> valued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The closure records each bound name the first time any parameter with that name has
            // a meaningful value. It stops walking the current collector once every bound name has
            // been seen.
            Action<FilteredElementCollector> scanElements = collector =>
            {
                foreach (Element element in collector)
                {
                    foreach (Parameter p in element.Parameters)
                    {
                        if (p?.Definition == null) { continue; }
                        string name = p.Definition.Name;
                        if (!bound.Contains(name) || valued.Contains(name) || !HasMeaningfulValue(p)) { continue; }
                        valued.Add(name);
                    }
                    if (valued.Count == bound.Count) { break; }
                }
            };
            scanElements(new FilteredElementCollector(doc).WhereElementIsNotElementType());
            // Type elements are scanned only if the instance scan left some names without a value;
            // for example, with bound names {A, B} and only A found on instances, the scan moves
            // on to types to look for B.
            if (valued.Count < bound.Count) { scanElements(new FilteredElementCollector(doc).WhereElementIsElementType()); }

            // Whatever was never seen with a value is returned, sorted by name.
            return bound.Where(name => !valued.Contains(name)).OrderBy(s => s).ToList();
        }

        private static bool HasMeaningfulValue(Parameter p)
        {
            try
            {
                // A parameter with HasValue false counts as unset, whatever its storage type.
                if (!p.HasValue) { return false; }
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // A string counts only when it contains non-whitespace text.
                        return !string.IsNullOrWhiteSpace(p.AsString());
                    case StorageType.Double:
                    case StorageType.Integer:
                        // Any stored number counts as a value, including zero.
                        return true;
                    case StorageType.ElementId:
                        ElementId id = p.AsElementId();
                        // An element id counts only when it is not null, not InvalidElementId, and
                        // its integer value is not -1.
                        return id != null && id != ElementId.InvalidElementId && id.IntegerValue != -1;
                    default:
                        // StorageType.None and any other storage type count as having no value.
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 根据参数名，把文档里已绑定的参数定义移除（解绑）。
        /// 这个方法只负责解绑，不判断这个参数当前的值是什么样子。
        /// </summary>
        /// <param name="doc">目标文档。</param>
        /// <param name="parameterNames">要解绑的参数名。</param>
        /// <returns>实际解绑成功的数量。</returns>
        public int RemoveParameterBindings(Document doc, IEnumerable<string> parameterNames)
        {
            int removed = 0;
            // Names are matched case-insensitively; a null or empty input returns 0 before the
            // binding map is read.
            HashSet<string> names = new HashSet<string>(parameterNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (names.Count == 0) { return 0; }

            // Matching definitions are collected first and removed in a second pass, so the
            // binding map is not changed while the iterator is walking it.
            List<Definition> defsToRemove = new List<Definition>();
            try
            {
                DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
                iterator.Reset();
                while (iterator.MoveNext())
                {
                    Definition def = iterator.Key;
                    if (def != null && names.Contains(def.Name))
                    {
                        defsToRemove.Add(def);
                    }
                }
            }
            catch { }

            foreach (Definition def in defsToRemove)
            {
                try
                {
                    // Only removals that Remove reports as true are counted. A false result or an
                    // exception leaves the count unchanged, and the loop moves on to the next
                    // definition.
                    if (doc.ParameterBindings.Remove(def))
                    {
                        removed++;
                    }
                }
                catch { /* 单个失败不阻断 */ }
            }
            return removed;
        }
    }

    /// <summary>
    /// 导入结果：各类计数，以及错误、警告和逐项明细。
    /// </summary>
    public class ImportSummary
    {
        /// <summary>
        /// Each count is a plain settable property over a private field, with no validation or
        /// range limits.
        /// </summary>
        public int Bound { get { return this.bound; } set { this.bound = value; } }
        private int bound;

        public int AlreadyBound { get { return this.alreadyBound; } set { this.alreadyBound = value; } }
        private int alreadyBound;

        public int Rejected { get { return this.rejected; } set { this.rejected = value; } }
        private int rejected;

        public int Failed { get { return this.failed; } set { this.failed = value; } }
        private int failed;

        public int Skipped { get { return this.skipped; } set { this.skipped = value; } }
        private int skipped;

        public int Invalid { get { return this.invalid; } set { this.invalid = value; } }
        private int invalid;

        public int Unmatched { get { return this.unmatched; } set { this.unmatched = value; } }
        private int unmatched;

        public int Unknown { get { return this.unknown; } set { this.unknown = value; } }
        private int unknown;

        /// <summary>
        /// 合计：Failed + Skipped + Invalid + Unmatched + Unknown。
        /// </summary>
        public int Total { get { return this.Failed + this.Skipped + this.Invalid + this.Unmatched + this.Unknown; } }

        /// <summary>
        /// GetErrors and GetWarnings return the live lists, so callers add messages to them
        /// directly.
        /// </summary>
        public List<string> GetErrors() { return this.errors; }
        public List<string> GetWarnings() { return this.warnings; }
        /// <summary>
        /// Details pairs an element id and a parameter name with an OldValue string; the property
        /// has no setter, but callers add entries to the returned list.
        /// </summary>
        public List<(Autodesk.Revit.DB.ElementId Id, string ParamName, string OldValue)> Details
        {
            get { return this.details; }
        }

        private readonly List<string> errors = new List<string>();
        private readonly List<string> warnings = new List<string>();
        private readonly List<(Autodesk.Revit.DB.ElementId Id, string ParamName, string OldValue)> details
            = new List<(Autodesk.Revit.DB.ElementId Id, string ParamName, string OldValue)>();
    }
}
