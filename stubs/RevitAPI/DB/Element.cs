// Stand-in for Revit's API (host not available here): an element of a document, with its parameters kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; } = string.Empty;
        public Category Category { get; set; }
        public Document Document { get; internal set; }
        public string UniqueId => Document == null ? Id.ToString() : Document.UniqueIdPrefix + "-" + Id.Value.ToString("x8");
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ParameterSet Parameters => new ParameterSet(_parameters);

        /// <summary>The type of this element; an ElementType's own is invalid.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public ElementId ChangeTypeId(ElementId typeId) { TypeId = typeId; return Id; }

        /// <summary>Stand-in only: adds a parameter to this element, as a test builds a model.</summary>
        public Parameter AddParameter(string name, StorageType storageType, BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid guid = default)
        {
            var p = new Parameter(this, new InternalDefinition { Name = name, BuiltInParameter = builtIn }, storageType) { GUID = guid };
            if (builtIn != BuiltInParameter.INVALID) p.Id = new ElementId(builtIn);
            _parameters.Add(p);
            return p;
        }

        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition?.Name == name);
        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition?.Name == name).ToList();
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);
        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.GUID == guid && guid != Guid.Empty);
        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition)
            ?? (definition == null ? null : LookupParameter(definition.Name));
        /// <summary>Stand-in only: the geometry a test gives this element (model coordinates).</summary>
        public GeometryElement ModelGeometry { get; set; }
        /// <summary>Stand-in only: the bounding box a test gives this element; otherwise it comes from the geometry or the location.</summary>
        public BoundingBoxXYZ ModelBoundingBox { get; set; }
        public GeometryElement get_Geometry(Options options) => ModelGeometry;
        /// <summary>The element's box in model coordinates (the view is a View in Revit; typed Element here so it builds on its own).</summary>
        public BoundingBoxXYZ get_BoundingBox(Element view) => ModelBoundingBox ?? (ModelGeometry != null && ModelGeometry.Any() ? ModelGeometry.GetBoundingBox() : BoundingBoxXYZ.AroundLocation(Location));
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;
    }
}
