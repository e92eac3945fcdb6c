// Stand-in for Revit's API (host not available here): the document's parameter bindings; binding a definition to categories adds that parameter to the document's elements of those categories.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class BindingMap : DefinitionBindingMap
    {
        private readonly Document _document;

        internal BindingMap(Document document) { _document = document; }

        public bool Contains(Definition key) => IndexOf(key) >= 0;
        public Binding this[Definition key] { get { var i = IndexOf(key); return i < 0 ? null : Entries[i].Value; } }

        public bool Insert(Definition key, Binding item) => Insert(key, item, null);

        /// <summary>Binds a new definition: makes its parameter element and adds the parameter to the elements of the bound categories. False if already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || !(item is ElementBinding binding)) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition or binding is not valid.");
            if (Contains(key)) return false;
            var definition = MakeInternal(key, groupTypeId);
            Entries.Add(new KeyValuePair<Definition, Binding>(definition, binding));
            Apply(definition, binding);
            _document.IsModified = true;
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);

        /// <summary>Replaces the binding of a definition (or inserts it); elements of newly bound categories get the parameter, those no longer bound lose it.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || !(item is ElementBinding binding)) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition or binding is not valid.");
            var i = IndexOf(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            var definition = (InternalDefinition)Entries[i].Key;
            if (groupTypeId != null) definition.GroupId = groupTypeId;
            Entries[i] = new KeyValuePair<Definition, Binding>(definition, binding);
            Strip(definition, binding);
            Apply(definition, binding);
            _document.IsModified = true;
            return true;
        }

        /// <summary>Unbinds the definition: its parameter leaves the elements and its parameter element is deleted.</summary>
        public bool Remove(Definition key)
        {
            var i = IndexOf(key);
            if (i < 0) return false;
            var definition = Entries[i].Key;
            Entries.RemoveAt(i);
            Strip(definition, null);
            if (definition is InternalDefinition internalDefinition && internalDefinition.Id != ElementId.InvalidElementId)
                _document.Delete(internalDefinition.Id);
            _document.IsModified = true;
            return true;
        }

        public void Clear()
        {
            foreach (var definition in Entries.Select(e => e.Key).ToList()) Remove(definition);
        }

        private int IndexOf(Definition key)
        {
            if (key == null) return -1;
            var guid = (key as ExternalDefinition)?.GUID ?? Guid.Empty;
            for (int i = 0; i < Entries.Count; i++)
            {
                var d = Entries[i].Key;
                if (ReferenceEquals(d, key)) return i;
                if (guid != Guid.Empty && GuidOf(d) == guid) return i;
            }
            if (guid != Guid.Empty) return -1;
            return Entries.FindIndex(e => GuidOf(e.Key) == Guid.Empty && e.Key.Name == key.Name);
        }

        private Guid GuidOf(Definition definition) =>
            definition is InternalDefinition d && _document.GetElement(d.Id) is SharedParameterElement shared ? shared.GuidValue : Guid.Empty;

        /// <summary>The document-side definition of what is bound, stored by a new parameter element (shared when the key comes from a shared-parameter file).</summary>
        private InternalDefinition MakeInternal(Definition key, ForgeTypeId groupTypeId)
        {
            if (key is InternalDefinition existing && _document.GetElement(existing.Id) is ParameterElement)
            {
                if (groupTypeId != null) existing.GroupId = groupTypeId;
                return existing;
            }
            var definition = new InternalDefinition { Name = key.Name, DataTypeId = key.GetDataType(), GroupId = groupTypeId ?? key.GetGroupTypeId() };
            ParameterElement element = key is ExternalDefinition external
                ? new SharedParameterElement { Name = key.Name, GuidValue = external.GUID }
                : new ParameterElement { Name = key.Name };
            _document.AddElement(element);
            element.SetDefinition(definition);
            definition.Id = element.Id;
            return definition;
        }

        private IEnumerable<Element> Targets(ElementBinding binding) =>
            new FilteredElementCollector(_document).Where(e =>
                e.Category != null && !(e is ParameterElement) && binding.Categories.Contains(e.Category) &&
                (binding is TypeBinding ? e is ElementType : !(e is ElementType)));

        private void Apply(InternalDefinition definition, ElementBinding binding)
        {
            var guid = GuidOf(definition);
            var storageType = DefinitionFile.StorageTypeFor(definition.GetDataType());
            foreach (var element in Targets(binding).ToList())
                if (!element.Parameters.Any(p => p.Definition == definition))
                    element.AttachParameter(definition, storageType, guid);
        }

        private void Strip(Definition definition, ElementBinding keep)
        {
            var kept = keep == null ? new HashSet<Element>() : new HashSet<Element>(Targets(keep));
            foreach (var element in new FilteredElementCollector(_document).ToList())
            {
                if (kept.Contains(element)) continue;
                foreach (var p in element.Parameters.Where(p => p.Definition == definition).ToList())
                    element.RemoveParameter(p);
            }
        }
    }
}
