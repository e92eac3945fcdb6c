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
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
        public DesignOption DesignOption { get; set; }
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public bool IsModifiable => Document != null && !Document.IsReadOnly;
        public bool IsTransient => false;
        public bool CanBeHidden(View view) => !(this is ElementType) && !(this is View);
        public bool IsHidden(View view) => view != null && view.IsElementHidden(this);
        /// <summary>Stand-in only: the material ids a test gives the element.</summary>
        public IList<ElementId> MaterialIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();
        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        public bool IsValidType(ElementId typeId) => Document?.GetElement(typeId) is ElementType t && t.Category?.Id == Category?.Id;
        public ICollection<ElementId> GetValidTypes() =>
            Document == null ? new List<ElementId>() : Document.AllElements.OfType<ElementType>().Where(t => t.Category?.Id == Category?.Id && GetType() != typeof(ElementType)).Select(t => t.Id).ToList();
        /// <summary>The ids of the elements that depend on this one (its hosted and nested instances, openings, sweeps, tags), passing the filter; this element included.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            var result = new List<ElementId>();
            if (Document == null) return result;
            foreach (var e in Document.AllElements)
            {
                bool depends = e == this
                    || (e is FamilyInstance fi && (fi.Host == this || fi.SuperComponent == this))
                    || (e is Opening o && o.Host == this)
                    || (e is IndependentTag tag && tag.GetTaggedLocalElementIds().Contains(Id))
                    || (e is WallSweep sweep && sweep.GetHostIds().Contains(Id))
                    || (e is WallFoundation wf && wf.WallId == Id);
                if (depends && (filter == null || filter.PassesFilter(e))) result.Add(e.Id);
            }
            return result;
        }
        /// <summary>Stand-in only: a copy of this element (with copies of its parameters) that is in no document yet.</summary>
        internal Element CopyDetached()
        {
            var copy = (Element)MemberwiseClone();
            var parameters = new List<Parameter>();
            foreach (var p in _parameters) parameters.Add(p.CopyFor(copy));
            typeof(Element).GetField(nameof(_parameters), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(copy, parameters);
            copy.Id = ElementId.InvalidElementId;
            copy.Document = null;
            copy.Location = Location?.Copy();
            if (copy is FamilyInstance instance) instance.MEPModel = instance.MEPModel?.CopyFor(copy);
            return copy;
        }
        private readonly Dictionary<Guid, Autodesk.Revit.DB.ExtensibleStorage.Entity> _entities = new Dictionary<Guid, Autodesk.Revit.DB.ExtensibleStorage.Entity>();
        /// <summary>The entity of that schema stored on this element, or an invalid entity when there is none.</summary>
        public Autodesk.Revit.DB.ExtensibleStorage.Entity GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema) => schema != null && _entities.TryGetValue(schema.GUID, out var entity) ? new Autodesk.Revit.DB.ExtensibleStorage.Entity(entity) : new Autodesk.Revit.DB.ExtensibleStorage.Entity();
        public void SetEntity(Autodesk.Revit.DB.ExtensibleStorage.Entity entity) => _entities[(entity != null && entity.IsValid() ? entity : throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.")).SchemaGUID] = new Autodesk.Revit.DB.ExtensibleStorage.Entity(entity);
        public bool DeleteEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema) => schema != null && _entities.Remove(schema.GUID);
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
        private WorksetId _worksetId;
        /// <summary>The element's workset, kept in its ELEM_PARTITION_PARAM parameter (added on first set), so setting either moves the element; never set, it is the active workset of a workshared document when first read, else invalid.</summary>
        public WorksetId WorksetId { get => ReadWorksetId(); set => WriteWorksetId(value); }
        private WorksetId ReadWorksetId() { var partition = get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM); if (partition != null && partition.HasValue) return new WorksetId(partition.AsInteger()); if (_worksetId == null && Document != null && Document.IsWorkshared) _worksetId = Document.GetWorksetTable().GetActiveWorksetId(); return _worksetId ?? WorksetId.InvalidWorksetId; }
        private void WriteWorksetId(WorksetId value) { _worksetId = value ?? WorksetId.InvalidWorksetId; var partition = get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) ?? AddParameter("Workset", StorageType.Integer, BuiltInParameter.ELEM_PARTITION_PARAM); var readOnly = partition.IsReadOnly; partition.IsReadOnly = false; partition.Set(_worksetId.IntegerValue); partition.IsReadOnly = readOnly; }
        private ExternalFileReference _externalFileReference;
        private readonly Dictionary<Guid, ExternalResourceReference> _externalResources = new Dictionary<Guid, ExternalResourceReference>();
        /// <summary>Stand-in only: makes this element refer to an external file (null: to none).</summary>
        public void SetExternalFileReference(ExternalFileReference reference) => _externalFileReference = reference;
        public bool IsExternalFileReference() => _externalFileReference != null;
        public ExternalFileReference GetExternalFileReference() => _externalFileReference ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element is not an external file reference.");
        /// <summary>Stand-in only: gives this element an external resource of that type.</summary>
        public void SetExternalResourceReference(ExternalResourceType resourceType, ExternalResourceReference reference) => _externalResources[resourceType.TypeId] = reference;
        public ExternalResourceReference GetExternalResourceReference(ExternalResourceType resourceType) => resourceType != null && _externalResources.TryGetValue(resourceType.TypeId, out var reference) ? reference : null;
        public IDictionary<ExternalResourceType, ExternalResourceReference> GetExternalResourceReferences() => _externalResources.ToDictionary(p => new ExternalResourceType(p.Key), p => p.Value);
        /// <summary>Stand-in only: adds a parameter of that definition (a bound project or shared parameter).</summary>
        internal Parameter AttachParameter(Definition definition, StorageType storageType, Guid guid) { var added = new Parameter(this, definition, storageType) { GUID = guid }; _parameters.Add(added); return added; }
        internal bool RemoveParameter(Parameter parameter) => _parameters.Remove(parameter);
        /// <summary>Stand-in only: the geometry a test gives this element (model coordinates).</summary>
        public GeometryElement ModelGeometry { get; set; }
        /// <summary>Stand-in only: the bounding box a test gives this element; otherwise it comes from the geometry or the location.</summary>
        public BoundingBoxXYZ ModelBoundingBox { get; set; }
        public GeometryElement get_Geometry(Options options) => ModelGeometry;
        /// <summary>The element's box in model coordinates (the view is a View in Revit; typed Element here so it builds on its own).</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => ModelBoundingBox ?? (ModelGeometry != null && ModelGeometry.Any() ? ModelGeometry.GetBoundingBox() : BoundingBoxXYZ.AroundLocation(Location));
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;
    }
}
