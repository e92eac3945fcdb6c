// Stand-in for Revit's API (host not available here): the worksets of a document, held in memory (a new table holds the user workset "Workset1").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class WorksetTable
    {
        private readonly List<Workset> _worksets = new List<Workset>();
        private WorksetId _activeId;
        private int _nextId;

        internal WorksetTable(Document document)
        {
            Document = document;
            _activeId = Add("Workset1", WorksetKind.UserWorkset).Id;
            _worksets[0].IsDefaultWorkset = true;
        }

        internal Document Document { get; }
        internal IEnumerable<Workset> Worksets => _worksets;

        /// <summary>Stand-in only: adds a workset of any kind with the next id, as a test builds a model.</summary>
        public Workset Add(string name, WorksetKind kind)
        {
            var workset = new Workset(new WorksetId(_nextId++), name, kind);
            _worksets.Add(workset);
            if (Document != null) Document.IsModified = true;
            return workset;
        }

        public Workset GetWorkset(WorksetId id) => _worksets.FirstOrDefault(w => w.Id == id);
        public Workset GetWorkset(Guid guid) => _worksets.FirstOrDefault(w => w.UniqueId == guid);
        public WorksetId GetActiveWorksetId() => _activeId;

        public void SetActiveWorksetId(WorksetId worksetId)
        {
            var workset = GetWorkset(worksetId);
            if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not that of a user workset in this document.");
            _activeId = worksetId;
        }

        public static bool IsWorksetNameUnique(Document document, string name) =>
            !document.GetWorksetTable()._worksets.Any(w => w.Kind == WorksetKind.UserWorkset && string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));

        public static void RenameWorkset(Document document, WorksetId worksetId, string name)
        {
            // A null document throws a NullReferenceException here, unlike Revit, which throws its
            // ArgumentNullException for a null argument.
            var workset = document.GetWorksetTable().GetWorkset(worksetId);
            if (workset == null || workset.Kind != WorksetKind.UserWorkset)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not that of a user workset in this document.");
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is empty.");
            if (!string.Equals(workset.Name, name, StringComparison.OrdinalIgnoreCase) && !IsWorksetNameUnique(document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is already in use.");
            if (!workset.IsEditable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The workset is not editable by this user.");
            workset.Name = name;
            document.IsModified = true;
        }

        /// <summary>A user workset that is not the active one can be deleted, when its elements' target (if moved) is another user workset.</summary>
        public static bool CanDeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings deleteSettings)
        {
            // A null document throws a NullReferenceException here rather than Revit's
            // ArgumentNullException.
            var table = document.GetWorksetTable();
            var workset = table.GetWorkset(worksetId);
            if (workset == null || workset.Kind != WorksetKind.UserWorkset || worksetId == table._activeId) return false;
            if (table._worksets.Count(w => w.Kind == WorksetKind.UserWorkset) < 2) return false;
            if (deleteSettings != null && deleteSettings.DeleteWorksetOption == DeleteWorksetOption.MoveElementsToWorkset)
            {
                var target = table.GetWorkset(deleteSettings.WorksetId);
                if (target == null || target.Kind != WorksetKind.UserWorkset || target.Id == worksetId) return false;
            }
            return true;
        }

        public static void DeleteWorkset(Document document, WorksetId worksetId, DeleteWorksetSettings deleteSettings)
        {
            if (!CanDeleteWorkset(document, worksetId, deleteSettings))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset cannot be deleted with these settings.");
            var table = document.GetWorksetTable();
            var members = new FilteredElementCollector(document).Where(e => e.WorksetId == worksetId).ToList();
            if (deleteSettings == null || deleteSettings.DeleteWorksetOption == DeleteWorksetOption.DeleteAllElements)
                document.Delete(members.Select(e => e.Id).ToList());
            else
                foreach (var element in members) element.WorksetId = deleteSettings.WorksetId;
            table._worksets.RemoveAll(w => w.Id == worksetId);
            document.IsModified = true;
        }
    }
}
