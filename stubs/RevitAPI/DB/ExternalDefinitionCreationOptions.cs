// Stand-in for Revit's API (host not available here): what a new shared-parameter definition is to be (name, spec, GUID, flags).
using System;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public bool HideWhenNoValue { get; set; }
        public bool IsValidObject => true;
    }
}
