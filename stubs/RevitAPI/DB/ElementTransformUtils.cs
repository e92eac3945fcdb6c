// Stand-in for Revit's API (host not available here): moves and copies elements in the in-memory model.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class ElementTransformUtils
    {
        /// <summary>Moves the element's location (a point or curve location; others do not move).</summary>
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var element = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (element.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            element.Location?.Move(translation);
            document.IsModified = true;
        }

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            foreach (var id in elementsToMove) MoveElement(document, id, translation);
        }

        /// <summary>Copies the element (with its parameters) into the document, moved by the translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var source = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
                var copy = document.AddElement(source.CopyDetached());
                copy.Pinned = false;
                copy.Location?.Move(translation);
                copies.Add(copy.Id);
            }
            return copies;
        }

        public static bool CanMirrorElement(Document document, ElementId elemId) =>
            document.GetElement(elemId) is Element e && !(e is ElementType) && !(e is View) && !(e is Level) && !(e is BasePoint) && !(e is InternalOrigin);
        public static bool CanMirrorElements(Document document, ICollection<ElementId> elemIds) => elemIds.All(id => CanMirrorElement(document, id));
    
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var element = document.GetElement(elementToRotate) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (element.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            element.Location?.Rotate(axis, angle);
            document.IsModified = true;
        }
        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            foreach (var id in elementsToRotate) RotateElement(document, id, axis, angle);
        }
        /// <summary>Mirrors the elements' locations in the plane, in place or (mirrorCopies) as mirrored copies; returns the copies' ids.</summary>
        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            var reflection = Transform.CreateReflection(plane);
            var result = new List<ElementId>();
            foreach (var id in elementsToMirror)
            {
                if (!CanMirrorElement(document, id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be mirrored.");
                var element = document.GetElement(id);
                if (mirrorCopies) { element = document.AddElement(element.CopyDetached()); result.Add(element.Id); }
                if (element.Location is LocationPoint point) point.Point = reflection.OfPoint(point.Point);
                else if (element.Location is LocationCurve curve) curve.Curve = curve.Curve.CreateTransformed(reflection);
                if (element is FamilyInstance instance) instance.Mirrored = !instance.Mirrored;
            }
            document.IsModified = true;
            return result;
        }
        /// <summary>Copies elements of one document into another, their locations put through the transform.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            // The options argument is never read here, while Revit uses CopyPasteOptions to settle
            // type names that already exist in the destination document.
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var source = sourceDocument.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the source document.");
                var copy = destinationDocument.AddElement(source.CopyDetached());
                if (transform != null && copy.Location is LocationPoint point) point.Point = transform.OfPoint(point.Point);
                else if (transform != null && copy.Location is LocationCurve curve) curve.Curve = curve.Curve.CreateTransformed(transform);
                copies.Add(copy.Id);
            }
            return copies;
        }
}
}
