// Stand-in for Revit's API (host not available here): a grid made of several segments.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class MultiSegmentGrid : Element
    {
        private readonly List<ElementId> _gridIds = new List<ElementId>();

        public ISet<ElementId> GetGridIds() => new HashSet<ElementId>(_gridIds);
        /// <summary>Stand-in only: records a grid as a segment of this one.</summary>
        public void AddGrid(Grid grid) { if (!_gridIds.Contains(grid.Id)) _gridIds.Add(grid.Id); }

        public static bool IsValidSketchPlaneId(Document document, ElementId elemId) => document.GetElement(elemId) is SketchPlane;

        /// <summary>The id of the multi-segment grid the grid belongs to, or invalid.</summary>
        public static ElementId GetMultiSegementGridId(Grid grid)
        {
            var owner = grid?.Document?.AllElements.OfType<MultiSegmentGrid>().FirstOrDefault(m => m._gridIds.Contains(grid.Id));
            return owner?.Id ?? ElementId.InvalidElementId;
        }
    }
}
