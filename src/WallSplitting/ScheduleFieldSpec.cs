/*
 * Describes one schedule column: heading, parameter name, data type and built-in flag.
 */
using Autodesk.Revit.DB;

namespace WallSplitting
{
    public class ScheduleFieldSpec
    {
        public string Heading;
        public string ParameterName;
        public ForgeTypeId DataType;
        public bool IsBuiltIn;
    }
}
