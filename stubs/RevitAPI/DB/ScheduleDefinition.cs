// Stand-in for Revit's API (host not available here): what a schedule lists: its category, fields, filters and sorting, kept in memory; its rows are worked out from the document's elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private readonly List<ScheduleSortGroupField> _sorts = new List<ScheduleSortGroupField>();
        private int _nextFieldId;

        internal ScheduleDefinition(Document document, ElementId categoryId)
        {
            Document = document;
            CategoryId = categoryId ?? ElementId.InvalidElementId;
        }

        internal Document Document { get; }
        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;
        public bool ShowTitle { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public string GrandTotalTitle { get; set; } = "Grand total";
        /// <summary>
        /// Stored but never read in this stub, so rows never include elements of linked files,
        /// whereas Revit lists them when this is true.
        /// </summary>
        public bool IncludeLinkedFiles { get; set; }
        public bool IsValidObject => true;

        // ---- fields
        public ScheduleField AddField(SchedulableField schedulableField)
        {
            // Any field is accepted in this stub, even one not offered by GetSchedulableFields.
            // Revit rejects a field that is not valid for the schedule.
            if (schedulableField == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is null.");
            var field = new ScheduleField(this, new ScheduleFieldId(_nextFieldId++), schedulableField);
            _fields.Add(field);
            return field;
        }

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));
        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(new SchedulableField(fieldType));
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.FirstOrDefault(f => f.FieldId == fieldId);
        public ScheduleField GetField(int index) => index >= 0 && index < _fields.Count ? _fields[index] : throw new Autodesk.Revit.Exceptions.ArgumentException("The index is out of range.");
        public ScheduleFieldId GetFieldId(int index) => GetField(index).FieldId;
        public int GetFieldIndex(ScheduleFieldId fieldId) => _fields.FindIndex(f => f.FieldId == fieldId);
        public bool IsValidFieldId(ScheduleFieldId fieldId) => GetField(fieldId) != null;

        public void RemoveField(ScheduleFieldId fieldId)
        {
            _fields.RemoveAll(f => f.FieldId == fieldId);
            _filters.RemoveAll(f => f.FieldId == fieldId);
            _sorts.RemoveAll(s => s.FieldId == fieldId);
        }

        /// <summary>The parameters found on the elements this schedule lists (and on their types), one field per name; a multi-category schedule also offers Category.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var result = new List<SchedulableField>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (CategoryId == ElementId.InvalidElementId && seen.Add("Category"))
                result.Add(new SchedulableField(ScheduleFieldType.Instance, SchedulableField.CategoryParameterId, "Category"));
            foreach (var element in Elements())
            {
                foreach (var p in element.Parameters) Offer(p, ScheduleFieldType.Instance, result, seen);
                if (Document.GetElement(element.GetTypeId()) is ElementType type)
                    foreach (var p in type.Parameters) Offer(p, ScheduleFieldType.ElementType, result, seen);
            }
            return result;
        }

        private static void Offer(Parameter p, ScheduleFieldType kind, List<SchedulableField> result, HashSet<string> seen)
        {
            var name = p.Definition?.Name;
            if (string.IsNullOrEmpty(name) || !seen.Add(name)) return;
            var id = p.Id != ElementId.InvalidElementId ? p.Id : (p.Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
            result.Add(new SchedulableField(kind, id, name));
        }

        // ---- filters and sorting
        public void AddFilter(ScheduleFilter filter)
        {
            if (filter == null || !IsValidFieldId(filter.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in this schedule.");
            if (_filters.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule can have at most 8 filters.");
            _filters.Add(filter);
        }

        public void InsertFilter(ScheduleFilter filter, int index) { AddFilter(filter); _filters.Remove(filter); _filters.Insert(index, filter); }
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public int GetFilterCount() => _filters.Count;
        public ScheduleFilter GetFilter(int index) => _filters[index];
        public void RemoveFilter(int index) => _filters.RemoveAt(index);
        public void ClearFilters() => _filters.Clear();

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField == null || !IsValidFieldId(sortGroupField.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in this schedule.");
            if (_sorts.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule can sort by at most 8 fields.");
            _sorts.Add(sortGroupField);
        }

        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sorts.ToList();
        public int GetSortGroupFieldCount() => _sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => _sorts[index];
        public void RemoveSortGroupField(int index) => _sorts.RemoveAt(index);
        public void ClearSortGroupFields() => _sorts.Clear();

        // ---- rows
        internal IEnumerable<Element> Elements() =>
            new FilteredElementCollector(Document).Where(e =>
                !(e is ElementType) && e.Category != null && e.Category.CategoryType != CategoryType.Internal &&
                (CategoryId == ElementId.InvalidElementId ? e.Category.CategoryType == CategoryType.Model : e.Category.Id == CategoryId));

        internal IList<ScheduleField> VisibleFields => _fields.Where(f => !f.IsHidden).ToList();

        /// <summary>The text of the field for an element: its parameter's shown value (or the type's).</summary>
        internal string CellText(Element element, ScheduleField field)
        {
            if (field.ParameterId == SchedulableField.CategoryParameterId) return element.Category?.Name ?? string.Empty;
            var p = Find(element, field) ?? (Document.GetElement(element.GetTypeId()) is ElementType type ? Find(type, field) : null);
            if (p == null || !p.HasValue) return string.Empty;
            return p.StorageType == StorageType.String ? p.AsString() ?? string.Empty : p.AsValueString() ?? string.Empty;
        }

        private static Parameter Find(Element element, ScheduleField field)
        {
            var name = field.GetName();
            return element.Parameters.FirstOrDefault(p => field.ParameterId != ElementId.InvalidElementId &&
                                                         (p.Id == field.ParameterId || (p.Definition as InternalDefinition)?.Id == field.ParameterId))
                   ?? element.Parameters.FirstOrDefault(p => p.Definition?.Name == name);
        }

        /// <summary>The body rows: one per element passing every filter (identical rows joined when not itemized), in the sort order.</summary>
        internal List<string[]> BodyRows()
        {
            var fields = _fields.ToList();
            var rows = Elements().Select(e => fields.Select(f => CellText(e, f)).ToArray())
                .Where(row => _filters.All(filter => Passes(filter, row[fields.FindIndex(f => f.FieldId == filter.FieldId)])))
                .ToList();
            IOrderedEnumerable<string[]> ordered = null;
            foreach (var sort in _sorts)
            {
                int index = fields.FindIndex(f => f.FieldId == sort.FieldId);
                if (index < 0) continue;
                Func<string[], string> key = r => r[index];
                var comparer = new CellComparer();
                ordered = ordered == null
                    ? (sort.SortOrder == ScheduleSortOrder.Ascending ? rows.OrderBy(key, comparer) : rows.OrderByDescending(key, comparer))
                    : (sort.SortOrder == ScheduleSortOrder.Ascending ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer));
            }
            var result = ordered?.ToList() ?? rows;
            if (!IsItemized) result = result.GroupBy(r => string.Join("\u001F", r)).Select(g => g.First()).ToList();
            var visible = fields.Select((f, i) => (f, i)).Where(x => !x.f.IsHidden).Select(x => x.i).ToArray();
            return result.Select(r => visible.Select(i => r[i]).ToArray()).ToList();
        }

        internal int ElementCount() => Elements().Count();

        private static bool Passes(ScheduleFilter filter, string text)
        {
            text = text ?? string.Empty;
            var value = filter.Value;
            var valueText = value is double d ? d.ToString(CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
            int Compare() => new CellComparer().Compare(text, valueText);
            switch (filter.FilterType)
            {
                case ScheduleFilterType.Equal: return Compare() == 0;
                case ScheduleFilterType.NotEqual: return Compare() != 0;
                case ScheduleFilterType.GreaterThan: return Compare() > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return Compare() >= 0;
                case ScheduleFilterType.LessThan: return Compare() < 0;
                case ScheduleFilterType.LessThanOrEqual: return Compare() <= 0;
                case ScheduleFilterType.Contains: return text.IndexOf(valueText, StringComparison.OrdinalIgnoreCase) >= 0;
                case ScheduleFilterType.NotContains: return text.IndexOf(valueText, StringComparison.OrdinalIgnoreCase) < 0;
                case ScheduleFilterType.BeginsWith: return text.StartsWith(valueText, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotBeginsWith: return !text.StartsWith(valueText, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.EndsWith: return text.EndsWith(valueText, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEndsWith: return !text.EndsWith(valueText, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.HasValue: return text.Length > 0;
                case ScheduleFilterType.HasNoValue: return text.Length == 0;
                default: return true;
            }
        }

        /// <summary>Numbers compare as numbers, other text without case.</summary>
        private sealed class CellComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (double.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out var a) && double.TryParse(y, NumberStyles.Any, CultureInfo.InvariantCulture, out var b))
                    return a.CompareTo(b);
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
