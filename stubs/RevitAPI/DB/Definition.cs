// Stand-in for Revit's API (host not available here): a parameter's definition (its name and the kind of value it holds).
namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        public string Name { get; set; }
            /// <summary>Stand-in only: the spec of the values (SpecTypeId) and the group it is shown under (GroupTypeId).</summary>
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GroupTypeId { get; set; }
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => GroupTypeId ?? new ForgeTypeId();
}
}
