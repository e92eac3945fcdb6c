using System;
using System.ComponentModel;

namespace PELBEZA.Models
{
    /// <summary>
    /// One model on the NWC export grid: a local file, the open document, one of its links, or a
    /// cloud model known by its project and model guids. Selection, view, output, status and
    /// detail change during a run and raise notifications.
    /// </summary>
    public class NwcExportRow : INotifyPropertyChanged
    {
        public string FullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string SizeText { get; set; } = "";
        public string LinkText { get; set; } = "";
        public string KindText { get; set; } = "";
        public string SourceText { get; set; } = "";
        public bool IsCloud { get; set; }
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public string Region { get; set; } = "US";

        /// <summary>A cloud row can be opened only when both of its guids are known.</summary>
        public bool IsCloudComplete { get { return IsCloud && ProjectGuid != Guid.Empty && ModelGuid != Guid.Empty; } }

        bool _isSelected = true;
        public bool IsSelected { get { return _isSelected; } set { _isSelected = value; Raise("IsSelected"); } }

        string _viewText = "";
        public string ViewText { get { return _viewText; } set { _viewText = value; Raise("ViewText"); } }

        string _outputText = "";
        public string OutputText { get { return _outputText; } set { _outputText = value; Raise("OutputText"); } }

        string _status = "Queued";
        public string Status { get { return _status; } set { _status = value; Raise("Status"); } }

        string _detail = "";
        public string Detail { get { return _detail; } set { _detail = value; Raise("Detail"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        void Raise(string name) { try { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); } catch { } }

        public override string ToString() { return FileName; }
    }
}
