using System;
using System.ComponentModel;

namespace PELBEZA.Models
{
    /// <summary>
    /// Where files get sent.
    /// The account and project ids locate the project; FolderId is the target folder.
    /// </summary>
    public class CloudDestination
    {
        public Guid AccountId { get; set; }
        public Guid ProjectId { get; set; }
        public string FolderId { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// IsComplete does not check Region; it defaults to "US".
        /// </summary>
        public string Region { get; set; } = "US";  // "US" or "EMEA"

        /// <summary>
        /// True only when everything needed to send is present. Naming does not matter - it is display only.
        /// </summary>
        public bool IsComplete { get { return AccountId != Guid.Empty && ProjectId != Guid.Empty && !string.IsNullOrWhiteSpace(FolderId); } }

        /// <summary>
        /// An unnamed destination falls back to its folder id, and null on both gives an empty
        /// string.
        /// </summary>
        public override string ToString() { return !string.IsNullOrWhiteSpace(Name) ? Name : (FolderId ?? ""); }
    }

    /// <summary>
    /// One row on the upload grid. A plain bindable class rather than Tuple.
    /// </summary>
    public class CloudUploadRow : INotifyPropertyChanged
    {
        public string FullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string SizeText { get; set; } = "";
        public string LinkText { get; set; } = "";
        public string KindText { get; set; } = "";

        /// <summary>
        /// New rows start selected with status "Queued". Only IsSelected, Status and Detail raise
        /// notifications.
        /// </summary>
        bool _isSelected = true;
        public bool IsSelected { get { return _isSelected; } set { _isSelected = value; Raise("IsSelected"); } }

        string _status = "Queued";
        public string Status { get { return _status; } set { _status = value; Raise("Status"); } }

        string _detail = "";
        public string Detail { get { return _detail; } set { _detail = value; Raise("Detail"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handler exceptions are swallowed, so setting Status or Detail never throws back into the
        /// code that updates them.
        /// </summary>
        protected void Raise(string name) { try { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); } catch { } }

        public override string ToString() { return FileName; }
    }
}
