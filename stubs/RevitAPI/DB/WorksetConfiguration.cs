// Stand-in for Revit's API (host not available here): the worksets to open or close when a model is opened.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class WorksetConfiguration
    {
        private readonly List<WorksetId> _open = new List<WorksetId>();
        private readonly List<WorksetId> _close = new List<WorksetId>();

        public WorksetConfiguration() : this(WorksetConfigurationOption.OpenAllWorksets) { }
        public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }

        public WorksetConfigurationOption Option { get; }
        public bool IsValidObject => true;
        public void Open(IList<WorksetId> worksetIds) => _open.AddRange(worksetIds);
        public void Close(IList<WorksetId> worksetIds) => _close.AddRange(worksetIds);
    }
}
