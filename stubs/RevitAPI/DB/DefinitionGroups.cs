// Stand-in for Revit's API (host not available here): the groups of a shared-parameter file; Create adds one and rewrites the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The groups of a shared-parameter file are kept in a list. Create gives a new group the
    /// highest id plus one (1 when empty) and rewrites the file.
    /// </summary>
    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public DefinitionGroup this[string name] => Items.FirstOrDefault(g => g.Name == name);
        public bool Contains(DefinitionGroup group) => Items.Contains(group);

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || this[name] != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already in the file.");
            var group = new DefinitionGroup(_file, Items.Count == 0 ? 1 : Items.Max(g => g.Id) + 1, name);
            Items.Add(group);
            _file.Write();
            return group;
        }

        internal DefinitionGroup Load(int id, string name)
        {
            var group = new DefinitionGroup(_file, id, name);
            Items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
