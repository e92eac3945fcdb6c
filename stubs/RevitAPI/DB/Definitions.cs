// Stand-in for Revit's API (host not available here): the definitions of a group of a shared-parameter file; Create adds one and rewrites the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The definitions of one group are kept in a list. Create rejects a name or GUID already used
    /// anywhere in the file, and gives an empty GUID a new one. It then appends the definition and
    /// rewrites the whole file.
    /// </summary>
    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _group;
        internal readonly List<ExternalDefinition> Items = new List<ExternalDefinition>();

        internal Definitions(DefinitionGroup group) { _group = group; }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public Definition this[string name] => Items.FirstOrDefault(d => d.Name == name);
        public bool Contains(Definition definition) => Items.Contains(definition as ExternalDefinition);

        /// <summary>Adds the definition to the group and writes the file; the name must be new in the file.</summary>
        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (option == null || string.IsNullOrWhiteSpace(option.Name) || option.Type == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name or data type is missing.");
            var file = _group.File;
            if (file.AllDefinitions.Any(d => string.Equals(d.Name, option.Name, StringComparison.Ordinal)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this name already exists in the file.");
            var guid = option.GUID == Guid.Empty ? Guid.NewGuid() : option.GUID;
            if (file.AllDefinitions.Any(d => d.GUID == guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this GUID already exists in the file.");
            var definition = new ExternalDefinition(_group, option.Name, option.Type, guid)
            {
                Visible = option.Visible,
                UserModifiable = option.UserModifiable,
                Description = option.Description ?? string.Empty,
                HideWhenNoValue = option.HideWhenNoValue
            };
            Items.Add(definition);
            file.Write();
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => Items.Cast<Definition>().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
