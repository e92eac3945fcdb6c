using System;
using System.Collections.Generic;

namespace App.Elements
{
    /// <summary>
    /// Holds a set of named text fields, a weight, a count, an enabled flag and two lists of Revit
    /// element ids, each read and written through a Get/Set method pair rather than properties.
    /// </summary>
    public class ElementOptions
    {
        /// <summary>
        /// Every string field starts null until its setter runs, and setters store the value as
        /// given, so null or empty strings are kept without checks.
        /// </summary>
        public string GetTitle() { return title; }
        public void SetTitle(string value) { title = value; }
        public string GetAuthor() { return author; }
        public void SetAuthor(string value) { author = value; }
        public string GetDescription() { return description; }
        public void SetDescription(string value) { description = value; }
        public string GetCategory() { return category; }
        public void SetCategory(string value) { category = value; }
        public string GetLocation() { return location; }
        public void SetLocation(string value) { location = value; }
        public string GetOwner() { return owner; }
        public void SetOwner(string value) { owner = value; }
        public string GetNotes() { return notes; }
        public void SetNotes(string value) { notes = value; }
        public string GetStatus() { return status; }
        public void SetStatus(string value) { status = value; }
        public string GetCode() { return code; }
        public void SetCode(string value) { code = value; }
        public string GetLabel() { return label; }
        public void SetLabel(string value) { label = value; }
        public string GetVersion() { return version; }
        public void SetVersion(string value) { version = value; }
        public string GetComment() { return comment; }
        public void SetComment(string value) { comment = value; }
        public string GetRegion() { return region; }
        public void SetRegion(string value) { region = value; }
        public string GetZone() { return zone; }
        public void SetZone(string value) { zone = value; }
        public string GetGroup() { return group; }
        public void SetGroup(string value) { group = value; }
        public string GetTag() { return tag; }
        public void SetTag(string value) { tag = value; }
        public string GetSource() { return source; }
        public void SetSource(string value) { source = value; }
        public string GetTarget() { return target; }
        public void SetTarget(string value) { target = value; }
        /// <summary>
        /// Weight and count default to 0 and accept any value, including negatives.
        /// </summary>
        public double GetWeight() { return weight; }
        public void SetWeight(double value) { weight = value; }
        public int GetCount() { return count; }
        public void SetCount(int value) { count = value; }
        /// <summary>
        /// GetItems and GetSelected return the stored list itself, not a copy, so callers add or
        /// remove ids in place; neither list has a setter, so it cannot be replaced.
        /// </summary>
        public List<Autodesk.Revit.DB.ElementId> GetItems() { return items; }
        public List<Autodesk.Revit.DB.ElementId> GetSelected() { return selected; }
        public string GetKey() { return key; }
        public void SetKey(string value) { key = value; }
        /// <summary>
        /// Enabled stays false until SetEnabled(true) is called.
        /// </summary>
        public bool GetEnabled() { return enabled; }
        public void SetEnabled(bool value) { enabled = value; }
        /// <summary>
        /// The constructor sets nothing itself; the field initializers create the two lists, so
        /// they start empty but never null.
        /// </summary>
        public ElementOptions() { }
        private string title;
        private string author;
        private string description;
        private string category;
        private string location;
        private string owner;
        private string notes;
        private string status;
        private string code;
        private string label;
        private string version;
        private string comment;
        private string region;
        private string zone;
        private string group;
        private string tag;
        private string source;
        private string target;
        private double weight;
        private int count;
        /// <summary>
        /// Readonly fixes only the list reference; its contents can still change through GetItems.
        /// </summary>
        private readonly List<Autodesk.Revit.DB.ElementId> items = new();
        private readonly List<Autodesk.Revit.DB.ElementId> selected = new();
        private string key;
        private bool enabled;
        /// <summary>
        /// Keys compare with ordinal, case-insensitive rules, so "Title" and "TITLE" count as one
        /// key and a lookup with either spelling finds the same entry.
        /// </summary>
        internal readonly Dictionary<string, int> indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
}
