// Stand-in for Revit's API (host not available here): a placed instance of a family type.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Instance
    {
        private readonly List<ElementId> _subComponentIds = new List<ElementId>();

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(GetTypeId()) as FamilySymbol;
            set => TypeId = value == null ? ElementId.InvalidElementId : value.Id;
        }

        /// <summary>
        /// Revit exposes Host, MEPModel, HostFace, HostParameter, SuperComponent, StructuralType,
        /// the flip flags, the orientations and the rooms as read-only, but this stub lets a test
        /// set them directly.
        /// </summary>
        public Element Host { get; set; }
        public MEPModel MEPModel { get; set; }
        public Reference HostFace { get; set; }
        public double HostParameter { get; set; }
        public Element SuperComponent { get; set; }
        public StructuralType StructuralType { get; set; } = StructuralType.NonStructural;
        public bool HandFlipped { get; set; }
        public bool FacingFlipped { get; set; }
        public bool Mirrored { get; set; }
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public bool CanFlipHand { get; set; } = true;
        public bool CanFlipFacing { get; set; } = true;
        public bool CanRotate { get; set; } = true;
        public Autodesk.Revit.DB.Architecture.Room Room { get; set; }
        public Autodesk.Revit.DB.Architecture.Room FromRoom { get; set; }
        public Autodesk.Revit.DB.Architecture.Room ToRoom { get; set; }

        public bool flipHand() { if (!CanFlipHand) return false; HandFlipped = !HandFlipped; HandOrientation = HandOrientation.Negate(); return true; }
        public bool flipFacing() { if (!CanFlipFacing) return false; FacingFlipped = !FacingFlipped; FacingOrientation = FacingOrientation.Negate(); return true; }

        /// <summary>Stand-in only: records a nested instance of this one.</summary>
        public void AddSubComponent(FamilyInstance sub) { sub.SuperComponent = this; _subComponentIds.Add(sub.Id); }
        public ICollection<ElementId> GetSubComponentIds() => _subComponentIds.ToList();
    }
}
