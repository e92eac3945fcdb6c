#nullable disable
using System.Collections.Generic;
using App.Resources;

namespace Alignment
{
    /// <summary>
    /// Setters do no checks, so zero or negative numbers are stored as given.
    /// </summary>
    public class ScanOptions
    {
        /// <summary>
        /// Label starts from the string table, but the setter still accepts null.
        /// </summary>
        private string label = StringTable.cv();
        private bool isEnabled;
        private int timeout;
        private int priority;
        private readonly List<string> tags = new();
        private int depth;
        private int offset;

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

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// Never null and never replaced; callers edit this same list in place.
        /// </summary>
        public List<string> Tags
        {
            get { return tags; }
        }

        public int Depth
        {
            get { return depth; }
            set { depth = value; }
        }

        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }
    }
}
