// Stand-in for Revit's API (host not available here): the MEP model of a duct or pipe fitting, with its part type.
namespace Autodesk.Revit.DB.Mechanical
{
    public class MechanicalFitting : MEPModel
    {
        public MechanicalFitting() { }
        public MechanicalFitting(Element owner) : base(owner) { }

        public PartType PartType { get; set; } = PartType.Normal;
    }
}
