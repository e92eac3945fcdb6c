// Stand-in for Revit's API (host not available here): a parameter definition of a shared-parameter file.
using System;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(DefinitionGroup ownerGroup, string name, ForgeTypeId dataType, Guid guid)
        {
            OwnerGroup = ownerGroup;
            Name = name;
            DataTypeId = dataType ?? new ForgeTypeId();
            GUID = guid;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public string Description { get; internal set; } = string.Empty;
        public bool HideWhenNoValue { get; internal set; }
        /// <summary>
        /// Fixed at true here; Revit reports false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }
}
