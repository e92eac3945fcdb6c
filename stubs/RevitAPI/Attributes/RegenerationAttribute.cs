// Stand-in for Revit's API (host not available here): how a command regenerates the model.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}
