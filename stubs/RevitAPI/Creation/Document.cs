// Stand-in for Revit's API (host not available here): the creation methods of a document (doc.Create), which add elements to it.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        private FamilyInstance Place(FamilySymbol symbol, XYZ location, Element host, Level level, StructuralType structuralType, XYZ referenceDirection)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is null.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance
            {
                TypeId = symbol.Id,
                Name = symbol.Name,
                Category = symbol.Category,
                Host = host,
                StructuralType = structuralType,
                LevelId = level?.Id ?? host?.LevelId ?? ElementId.InvalidElementId,
                Location = new LocationPoint(location),
            };
            if (referenceDirection != null && !referenceDirection.IsZeroLength())
            {
                instance.HandOrientation = referenceDirection.Normalize();
                instance.FacingOrientation = XYZ.BasisZ.CrossProduct(instance.HandOrientation).Normalize();
            }
            return _document.AddElement(instance);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, location, null, null, structuralType, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, location, null, level, structuralType, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Place(symbol, location, host, null, structuralType, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(symbol, location, host, level, structuralType, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType) =>
            Place(symbol, location, host, null, structuralType, referenceDirection);
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var instance = Place(symbol, location, _document.GetElement(reference?.ElementId), null, StructuralType.NonStructural, referenceDirection);
            instance.HostFace = reference;
            return instance;
        }

        public ReferencePlane NewReferencePlane2(XYZ bubbleEnd, XYZ freeEnd, XYZ thirdPnt, View pView)
        {
            XYZ direction = freeEnd.Subtract(bubbleEnd);
            XYZ normal = direction.CrossProduct(thirdPnt.Subtract(bubbleEnd));
            if (direction.IsZeroLength() || normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The points do not define a plane.");
            var plane = new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, CutVector = normal.CrossProduct(direction).Normalize(), OwnerViewId = ElementId.InvalidElementId };
            return _document.AddElement(plane);
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
            _document.AddElement(new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, CutVector = cutVec });

        public ModelCurve NewModelCurve(Autodesk.Revit.DB.Curve geometryCurve, SketchPlane sketchPlane) =>
            _document.AddElement(new ModelCurve { GeometryCurve = geometryCurve, SketchPlane = sketchPlane });
    }
}
