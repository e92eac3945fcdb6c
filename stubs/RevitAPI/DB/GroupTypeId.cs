// Stand-in for Revit's API (host not available here): the ids of the groups parameters are shown under.
namespace Autodesk.Revit.DB
{
    public static class GroupTypeId
    {
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Electrical { get; } = new ForgeTypeId("autodesk.parameter.group:electrical-1.0.0");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
        public static ForgeTypeId Mechanical { get; } = new ForgeTypeId("autodesk.parameter.group:mechanical-1.0.0");
        public static ForgeTypeId Phasing { get; } = new ForgeTypeId("autodesk.parameter.group:phasing-1.0.0");
        public static ForgeTypeId Structural { get; } = new ForgeTypeId("autodesk.parameter.group:structural-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
    }
}
