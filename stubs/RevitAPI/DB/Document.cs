// Stand-in for Revit's API (host not available here): a model that holds its elements in memory by id.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private long _nextId = 100000;

        public Document(string title = "Model", string pathName = "")
        {
            Title = title;
            PathName = pathName;
        }

        internal string UniqueIdPrefix { get; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsLinked { get; set; }
        public bool IsValidObject => true;
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();

        /// <summary>Stand-in only: puts an element in this document and gives it the next id.</summary>
        public T AddElement<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            IsModified = true;
            return element;
        }

        internal IEnumerable<Element> AllElements => _elements.Values;

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var deleted = new List<ElementId>();
            if (elementId != null && _elements.Remove(elementId.Value, out var e))
            {
                e.Document = null;
                deleted.Add(elementId);
                IsModified = true;
            }
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.ToList().SelectMany(Delete).ToList();
        public View ActiveView { get; set; }
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
        private Settings _settings;
        public Settings Settings => _settings ??= new Settings(this);
        /// <summary>The project information element; made the first time it is asked for, as a project always has one.</summary>
        public ProjectInfo ProjectInformation =>
            IsFamilyDocument ? null : AllElements.OfType<ProjectInfo>().FirstOrDefault() ?? AddElement(new ProjectInfo { Name = "Project Information" });
        /// <summary>The active project location; made the first time it is asked for ("Internal"), as a project always has one.</summary>
        public ProjectLocation ActiveProjectLocation
        {
            get => _activeProjectLocation ?? (_activeProjectLocation = AllElements.OfType<ProjectLocation>().FirstOrDefault() ?? AddElement(new ProjectLocation { Name = "Internal" }));
            set => _activeProjectLocation = value;
        }
        private ProjectLocation _activeProjectLocation;
        public ProjectLocationSet ProjectLocations { get { var active = ActiveProjectLocation; return new ProjectLocationSet(AllElements.OfType<ProjectLocation>()); } }
        private Units _units = new Units(UnitSystem.Imperial);
        public Units GetUnits() => _units;
        public void SetUnits(Units units) => _units = units ?? new Units(UnitSystem.Imperial);
        public UnitSystem DisplayUnitSystem => _units.UnitSystem;
        /// <summary>True while a transaction of this document is open.</summary>
        public bool IsModifiable => OpenTransactionCount > 0;
        internal int OpenTransactionCount { get; set; }
        /// <summary>Stand-in only: how many times Regenerate was called.</summary>
        public int RegenerateCount { get; private set; }
        public void Regenerate() => RegenerateCount++;
        public void AutoJoinElements() { }
        /// <summary>The family document of a loadable family (a new, empty family document the first time).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null || loadedFamily.IsInPlace || !loadedFamily.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be edited.");
            if (!_familyDocuments.TryGetValue(loadedFamily.Id.Value, out var familyDocument))
            {
                familyDocument = new Document(loadedFamily.Name, string.Empty) { IsFamilyDocument = true, Application = Application };
                _familyDocuments[loadedFamily.Id.Value] = familyDocument;
            }
            return familyDocument;
        }
        private readonly Dictionary<long, Document> _familyDocuments = new Dictionary<long, Document>();
        /// <summary>The room containing the point (last phase), or null.</summary>
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point) =>
            AllElements.OfType<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(point));
        /// <summary>Stand-in only: whether Close was called.</summary>
        public bool IsClosed { get; private set; }
        public bool Close() => Close(true);
        public bool Close(bool saveModified) { if (saveModified && IsModified) Save(); IsClosed = true; return true; }
        /// <summary>Saving records nothing on disk here; the document just stops being modified.</summary>
        public void Save() { if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only."); IsModified = false; }
        public void SaveAs(string filepath) { PathName = filepath; Title = System.IO.Path.GetFileNameWithoutExtension(filepath); IsModified = false; }
        /// <summary>The element types of the given categories (all when empty) that no element uses.</summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(AllElements.Select(e => e.GetTypeId()).Where(id => id != null && id != ElementId.InvalidElementId));
            return new HashSet<ElementId>(AllElements.OfType<ElementType>()
                .Where(t => categories == null || categories.Count == 0 || (t.Category != null && categories.Contains(t.Category.Id)))
                .Where(t => !used.Contains(t.Id)).Select(t => t.Id));
        }
        /// <summary>Stand-in only: the element ids and objects, to put back on a rollback.</summary>
        internal Dictionary<long, Element> TakeSnapshot() => new Dictionary<long, Element>(_elements);
        internal void RestoreSnapshot(Dictionary<long, Element> snapshot)
        {
            foreach (var e in _elements.Values) if (!snapshot.ContainsKey(e.Id.Value)) e.Document = null;
            _elements.Clear();
            foreach (var pair in snapshot) { _elements[pair.Key] = pair.Value; pair.Value.Document = this; }
        }
        public Autodesk.Revit.DB.Mechanical.Space GetSpaceAtPoint(XYZ point) => _elements.Values.OfType<Autodesk.Revit.DB.Mechanical.Space>().FirstOrDefault(s => s.IsPointInSpace(point));
        private WorksetTable _worksetTable;
        public WorksetTable GetWorksetTable() => _worksetTable ??= new WorksetTable(this);
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();
        /// <summary>Stand-in only: records a warning that GetWarnings then lists, as a test builds a model.</summary>
        public void AddWarning(FailureMessage warning) => _warnings.Add(warning);
        private BindingMap _parameterBindings;
        public BindingMap ParameterBindings => _parameterBindings ??= new BindingMap(this);
        /// <summary>Stand-in only: the calls that have no in-memory meaning (saves, exports, cloud), one line each.</summary>
        public IList<string> RecordedCalls { get; } = new List<string>();
        public bool IsModelInCloud { get; set; }
        private ModelPath _cloudModelPath;
        private string _hubId = string.Empty;
        private string _projectId = string.Empty;
        private string _cloudFolderId = string.Empty;
        public ModelPath GetCloudModelPath() => IsModelInCloud ? _cloudModelPath ??= ModelPathUtils.ConvertCloudGUIDsToCloudPath(ModelPathUtils.CloudRegionUS, Guid.Empty, Guid.NewGuid()) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a cloud model.");
        public string GetHubId() => IsModelInCloud ? _hubId : string.Empty;
        public string GetProjectId() => IsModelInCloud ? _projectId : string.Empty;
        public string GetCloudFolderId(bool forceRefresh) => IsModelInCloud ? _cloudFolderId : string.Empty;
        /// <summary>Records the call and makes this a cloud model in that folder (nothing is uploaded).</summary>
        public void SaveAsCloudModel(Guid accountId, Guid projectId, string folderId, string modelName) { RecordedCalls.Add("SaveAsCloudModel " + accountId + " " + projectId + " " + folderId + " " + modelName); IsModelInCloud = true; _hubId = "b." + accountId; _projectId = "b." + projectId; _cloudFolderId = folderId ?? string.Empty; _cloudModelPath = ModelPathUtils.ConvertCloudGUIDsToCloudPath(ModelPathUtils.CloudRegionUS, projectId, Guid.NewGuid()); Title = modelName; IsModified = false; }
        public void SaveCloudModel() { if (!IsModelInCloud) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a cloud model."); RecordedCalls.Add("SaveCloudModel"); IsModified = false; }
        public bool CanEnableCloudWorksharing() => IsModelInCloud && !IsWorkshared;
        public void EnableCloudWorksharing() { if (!CanEnableCloudWorksharing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cloud worksharing cannot be enabled."); RecordedCalls.Add("EnableCloudWorksharing"); EnableWorksharing("Shared Levels and Grids", "Workset1"); }
        public bool CanEnableWorksharing() => !IsWorkshared && !IsFamilyDocument;
        /// <summary>Makes the document workshared: the default workset takes worksetName and a second user workset worksetNameGridLevel is added.</summary>
        public void EnableWorksharing(string worksetNameGridLevel, string worksetName) { if (!CanEnableWorksharing()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Worksharing cannot be enabled."); var table = GetWorksetTable(); table.GetWorkset(table.GetActiveWorksetId()).Name = worksetName; if (WorksetTable.IsWorksetNameUnique(this, worksetNameGridLevel)) table.Add(worksetNameGridLevel, WorksetKind.UserWorkset); IsWorkshared = true; }
        /// <summary>Records the call, writes an empty marker file at the path and remembers its header for BasicFileInfo.Extract.</summary>
        public void SaveAs(string filepath, SaveAsOptions options) { if (string.IsNullOrEmpty(filepath)) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty."); if (System.IO.File.Exists(filepath) && (options == null || !options.OverwriteExistingFile)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists."); RecordedCalls.Add("SaveAs " + filepath); var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filepath)); if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder); System.IO.File.WriteAllBytes(filepath, new byte[0]); var central = IsWorkshared && options?.GetWorksharingOptions()?.SaveAsCentral == true; BasicFileInfo.Register(filepath, new BasicFileInfo { Format = Application?.VersionNumber ?? "2025", IsWorkshared = IsWorkshared, IsCentral = central, CentralPath = central ? filepath : string.Empty, Username = Application?.Username ?? string.Empty }); PathName = filepath; Title = System.IO.Path.GetFileNameWithoutExtension(filepath); IsModified = false; }
        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options);
        /// <summary>Records the call and writes a small placeholder file (folder/name.nwc) where the export would be.</summary>
        public void Export(string folder, string name, NavisworksExportOptions options) { if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder or name is empty."); RecordedCalls.Add("Export NWC " + System.IO.Path.Combine(folder, name)); System.IO.Directory.CreateDirectory(folder); System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase) ? name : name + ".nwc"), "NWC export placeholder: " + Title + ", scope " + (options?.ExportScope.ToString() ?? "Model") + "\n"); }
    
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);
        /// <summary>Loads this family document into the target as a family of its name; one of that name already there is kept (the options are asked, as a reload changes nothing here).</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions) { if (!IsFamilyDocument || targetDocument == null) throw new Autodesk.Revit.Exceptions.ArgumentException("This is not a family document, or there is no target."); var found = targetDocument.AllElements.OfType<Family>().FirstOrDefault(f => f.Name == Title); bool overwrite; if (found != null && familyLoadOptions != null) familyLoadOptions.OnFamilyFound(false, out overwrite); return found ?? targetDocument.AddElement(new Family { Name = Title }); }
}
}
