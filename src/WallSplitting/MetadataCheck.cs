/*
 * Reads and writes one configured parameter on Revit elements, described by a ParameterRef with a
 * name, an optional GUID and an owner of instance or type. ParameterFilter loads the document's
 * parameter bindings lazily to learn which categories the parameter is bound to. It reads values
 * through ReadValue, caching type-owned reads by type id, and writes strings through TrySetValue.
 * Results come back as ParameterReadResult values. CollectDistinctValues uses a short-lived filter
 * to list the most frequent values among a set of elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace WallSplitting
{
    public struct ParameterReadResult
    {
        public bool Found;
        public string Value;
        public bool ReadOnly;
        public string Reason;

        /// <summary>
        /// A value counts only when the parameter was found and the text is not blank.
        /// </summary>
        public bool HasValue { get { return Found && !string.IsNullOrWhiteSpace(Value); } }
    }

    public sealed class ParameterFilter
    {
        private readonly Document _doc;
        private readonly ParameterRef _ref;
        private readonly Guid? _guid;
        private bool _bindingsLoaded;
        private bool _bindingsOk;
        /// <summary>
        /// Maps each bound category name to true; filled once by LoadBindings.
        /// </summary>
        private readonly Dictionary<string, bool> _boundCategoryNames = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Type-level read results keyed by type id value, not-found results included, so each type
        /// is read at most once per filter.
        /// </summary>
        private readonly Dictionary<long, ParameterReadResult> _typeCache = new Dictionary<long, ParameterReadResult>();

        public ParameterFilter(Document doc, ParameterRef pref)
        {
            _doc = doc;
            // A null ref becomes an empty ParameterRef, so later IsSet checks need no null test.
            _ref = pref ?? new ParameterRef();
            _guid = _ref.Guid_;
        }

        public ParameterRef GetParameterRef { get { return _ref; } }

        public bool IsBoundToCategories { get { LoadBindings(); return _bindingsOk; } }

        public IReadOnlyCollection<string> CategoryNames
        {
            // Triggers the binding load on first use and returns a fresh list of bound category
            // names.
            get { LoadBindings(); return _boundCategoryNames.Where(delegate(KeyValuePair<string, bool> kv) { return kv.Value; }).Select(delegate(KeyValuePair<string, bool> kv) { return kv.Key; }).ToList(); }
        }

        private void LoadBindings()
        {
            // The loaded flag is set before any work, so a failed or unset load is never retried
            // and leaves _bindingsOk false.
            if (_bindingsLoaded) return;
            _bindingsLoaded = true;
            if (_doc == null || !_ref.IsSet) return;

            try
            {
                DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def == null) continue;
                    // Bindings are matched by exact, case-sensitive definition name, not by GUID.
                    if (!string.Equals(def.Name, _ref.Name, StringComparison.Ordinal)) continue;
                    ElementBinding b = it.Current as ElementBinding;
                    if (b == null) continue;
                    foreach (Category c in b.Categories)
                    {
                        if (c == null) continue;
                        _boundCategoryNames[c.Name] = true;
                        _bindingsOk = true;
                    }
                }
            }
            catch { }
        }

        public bool PassesFilter(Element el)
        {
            LoadBindings();
            // When no binding is known, every element passes.
            if (!_bindingsOk) return true;

            Category cat = null;
            try { cat = el.Category; } catch { }
            // Elements without a category are rejected.
            if (cat == null) return false;

            bool bound;
            if (!_boundCategoryNames.TryGetValue(cat.Name, out bound)) return false;
            return !bound;
        }

        public ParameterReadResult ReadValue(Element el)
        {
            ParameterReadResult none = new ParameterReadResult { Found = false, Value = null, Reason = StringTable.EmptyText() };
            if (el == null || !_ref.IsSet) return none;

            // Type-owned parameters are read from the element's type, so elements sharing a type
            // hit the cache.
            if (_ref.Owner == ParamOwner.Type)
            {
                ElementId tid = null;
                try { tid = el.GetTypeId(); } catch { }
                // An element with no valid type gives a not-found result that is not cached.
                if (tid == null || tid == ElementId.InvalidElementId) return none;

                long key = ElementSelection.ToIdValue(tid);
                ParameterReadResult cached;
                if (_typeCache.TryGetValue(key, out cached)) return cached;

                Element t = null;
                try { t = _doc.GetElement(tid); } catch { }
                // A type that can't be fetched also caches the not-found result.
                ParameterReadResult res = t == null ? none : ReadFromElement(t, StringTable.GetTableString4037());
                _typeCache[key] = res;
                return res;
            }

            // Instance-owned parameters are read directly on every call. The label passed in
            // becomes Reason and tells type reads from instance reads.
            return ReadFromElement(el, StringTable.GetTableString4038());
        }

        private ParameterReadResult ReadFromElement(Element el, string which)
        {
            Parameter p = null;
            // GUID lookup comes first when the ref has one, then the name.
            if (_guid.HasValue)
            {
                try { p = el.get_Parameter(_guid.Value); } catch { p = null; }
            }
            if (p == null)
            {
                try { p = el.LookupParameter(_ref.Name); } catch { p = null; }
            }

            if (p == null)
                return new ParameterReadResult { Found = false, Value = null, Reason = which };

            string v = null;
            try
            {
                // Strings are read directly; other types use the display text, with an AsString
                // fallback when that is empty. A failing read leaves Value null but Found true.
                v = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                if (string.IsNullOrEmpty(v) && p.StorageType != StorageType.String)
                    v = p.AsString();
            }
            catch { }

            return new ParameterReadResult
            {
                Found = true,
                Value = v,
                ReadOnly = IsReadOnly(p),
                Reason = which
            };
        }

        private static bool IsReadOnly(Parameter p)
        {
            try { return p.IsReadOnly || p.UserModifiable == false; }
            catch { return true; }
        }

        public bool TrySetValue(Element el, string value, out string reason)
        {
            reason = null;
            if (el == null || !_ref.IsSet)
            {
                reason = StringTable.GetTableString4039();
                return false;
            }

            // For type-owned parameters the write goes to the element's type, so it applies to
            // every element of that type.
            Element host = el;
            if (_ref.Owner == ParamOwner.Type)
            {
                try { host = _doc.GetElement(el.GetTypeId()); }
                catch { host = null; }
                if (host == null) { reason = StringTable.GetTableString4040(); return false; }
            }

            Parameter p = null;
            if (_guid.HasValue)
            {
                try { p = host.get_Parameter(_guid.Value); } catch { }
            }
            if (p == null)
            {
                try { p = host.LookupParameter(_ref.Name); } catch { }
            }
            if (p == null) { reason = StringTable.StringAt598() + _ref.Name + StringTable.GetTableString4041(); return false; }
            if (IsReadOnly(p)) { reason = StringTable.StringAt598() + _ref.Name + StringTable.GetTableString4042(); return false; }
            if (p.StorageType != StorageType.String) { reason = StringTable.StringAt598() + _ref.Name + StringTable.GetTableString4043(); return false; }

            try
            {
                // A null value is written as empty text. Set returning false and Set throwing both
                // produce a reason.
                bool ok = p.Set(value ?? StringTable.EmptyText());
                if (!ok) { reason = StringTable.GetString2903(); return false; }
            }
            catch (Exception ex) { reason = ex.Message; return false; }
            return true;
        }

        /// <summary>
        /// cap limits the distinct values collected, and scanning also stops after a fixed element
        /// count.
        /// </summary>
        public static List<string> CollectDistinctValues(Document doc, ParameterRef pref, IEnumerable<Element> collector, int cap = 400)
        {
            ParameterFilter acc = new ParameterFilter(doc, pref);
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            int scanned = 0;
            foreach (Element el in collector)
            {
                // scanned is compared before it is incremented, so up to 20001 elements are read.
                if (scanned++ > 20000) break;
                ParameterReadResult r = acc.ReadValue(el);
                if (!r.HasValue) continue;
                // Values are trimmed and counted case-sensitively, so "A" and "a" stay separate.
                string v = r.Value.Trim();
                int c;
                counts[v] = counts.TryGetValue(v, out c) ? c + 1 : 1;
                // The loop stops once more than cap distinct values exist, so the result can hold
                // cap + 1 entries.
                if (counts.Count > cap) break;
            }
            // The most frequent values come first.
            return counts.OrderByDescending(delegate(KeyValuePair<string, int> kv) { return kv.Value; }).Select(delegate(KeyValuePair<string, int> kv) { return kv.Key; }).ToList();
        }
    }
}
