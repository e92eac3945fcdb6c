// Stand-in for Revit's API (host not available here): the set of the project locations of a document.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ProjectLocationSet : IEnumerable<ProjectLocation>
    {
        private readonly List<ProjectLocation> _items;
        public ProjectLocationSet(IEnumerable<ProjectLocation> items) { _items = new List<ProjectLocation>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<ProjectLocation> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
