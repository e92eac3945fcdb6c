using System;

namespace PELBEZA.Models
{
    /// <summary>
    /// One model on the NWC export grid: a local file, the open document, one of its links, or a
    /// cloud model known by its project and model guids. View and output change during a run and
    /// raise notifications, as the upload row's selection, status and detail do.
    /// </summary>
    public class NwcExportRow : CloudUploadRow
    {
        public string SourceText { get; set; } = "";
        public bool IsCloud { get; set; }
        public Guid ProjectGuid { get; set; }
        public Guid ModelGuid { get; set; }
        public string Region { get; set; } = "US";

        /// <summary>A cloud row can be opened only when both of its guids are known.</summary>
        public bool IsCloudComplete { get { return IsCloud && ProjectGuid != Guid.Empty && ModelGuid != Guid.Empty; } }

        string _viewText = "";
        public string ViewText { get { return _viewText; } set { _viewText = value; Raise("ViewText"); } }

        string _outputText = "";
        public string OutputText { get { return _outputText; } set { _outputText = value; Raise("OutputText"); } }
    }
}
