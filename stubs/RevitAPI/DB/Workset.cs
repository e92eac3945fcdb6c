// Stand-in for Revit's API (host not available here): a workset of a document (its name, kind and who owns it), kept in the document's WorksetTable.
using System;

namespace Autodesk.Revit.DB
{
    public class Workset
    {
        /// <summary>Stand-in only: a workset as a test builds it; put it in a document with WorksetTable.Add or Workset.Create.</summary>
        public Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset)
        {
            Id = id;
            Name = name;
            Kind = kind;
        }

        public WorksetId Id { get; internal set; }
        public string Name { get; set; }
        public WorksetKind Kind { get; set; }
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public bool IsOpen { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public string Owner { get; set; } = string.Empty;
        public bool IsVisibleByDefault { get; set; } = true;
        public bool IsDefaultWorkset { get; set; }
        public bool IsValidObject => true;

        /// <summary>Adds a new user workset to the document; the name must be unique.</summary>
        public static Workset Create(Document document, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The document is null.");
            if (string.IsNullOrWhiteSpace(name) || !WorksetTable.IsWorksetNameUnique(document, name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is empty or already in use.");
            return document.GetWorksetTable().Add(name, WorksetKind.UserWorkset);
        }
    }
}
