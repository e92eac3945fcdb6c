// Stand-in for Revit's API (host not available here): a sweep or reveal placed along walls.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class WallSweep : Element
    {
        private readonly List<ElementId> _hostIds = new List<ElementId>();

        public WallSweepInfo Info { get; set; } = new WallSweepInfo(WallSweepType.Sweep, false);
        public WallSweepInfo GetWallSweepInfo() => Info;
        public void SetWallSweepInfo(WallSweepInfo wallSweepInfo) => Info = wallSweepInfo;
        public IList<ElementId> GetHostIds() => _hostIds.ToList();
        public void AddWall(ElementId wallId) { if (!_hostIds.Contains(wallId)) _hostIds.Add(wallId); }
        public void RemoveWall(ElementId wallId) => _hostIds.Remove(wallId);
    }
}
