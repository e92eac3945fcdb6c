// Stand-in for Revit's API (host not available here): a wall element.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Wall : HostObject
    {
        public WallType WallType
        {
            get => Document?.GetElement(GetTypeId()) as WallType;
            set => TypeId = value == null ? ElementId.InvalidElementId : value.Id;
        }
        public bool Flipped { get; set; }
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        public double Width => WallType?.Width ?? 0.0;
        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;
        public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
        public bool IsStackedWallMember { get; set; }
        public ElementId StackedWallOwnerId { get; set; } = ElementId.InvalidElementId;
        public void Flip() { Flipped = !Flipped; Orientation = Orientation.Negate(); }
        /// <summary>
        /// Always an empty list here, even for a stacked wall, while Revit lists the walls that
        /// make one up.
        /// </summary>
        public IList<ElementId> GetStackedWallMemberIds() => new List<ElementId>();
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural) => CurveHostCreation.NewWall(document, curve, wallTypeId, levelId, height, offset, flip, structural);
    }
}
