/*
 * Plain container of settings and counts: each property reads or writes its own field with no
 * checks, and nothing ties the counts to one another or to the list.
 */
#nullable disable
using System.Collections.Generic;
using App.Resources;

namespace Alignment
{
    public class ScanOptions
    {
        /// <summary>
        /// Set per instance from StringTable.cv() at construction; the setter can replace it, null
        /// included, since nullable checks are off.
        /// </summary>
        private string label = StringTable.cv();
        private bool isEnabled;
        private int linkWorksetCount;
        private int existingWorksets;
        /// <summary>
        /// Never reassigned, so callers change this same list's contents through the getter-only
        /// property.
        /// </summary>
        private readonly List<string> worksetsToCreate = new();
        private int onUserWorkset;
        private int notOnUserWorkset;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public int LinkWorksetCount
        {
            get { return linkWorksetCount; }
            set { linkWorksetCount = value; }
        }

        public int ExistingWorksets
        {
            get { return existingWorksets; }
            set { existingWorksets = value; }
        }

        public List<string> WorksetsToCreate
        {
            get { return worksetsToCreate; }
        }

        public int OnUserWorkset
        {
            get { return onUserWorkset; }
            set { onUserWorkset = value; }
        }

        public int NotOnUserWorkset
        {
            get { return notOnUserWorkset; }
            set { notOnUserWorkset = value; }
        }
    }
}
