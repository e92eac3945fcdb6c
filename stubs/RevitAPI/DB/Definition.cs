// Stand-in for Revit's API (host not available here): a parameter's definition (its name and the kind of value it holds).
namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        public string Name { get; set; }
        /// <summary>Stand-in only: the spec of the values (SpecTypeId) and the group the parameter is shown under (GroupTypeId).</summary>
        public ForgeTypeId DataTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GroupId { get; set; } = new ForgeTypeId();
        public virtual ForgeTypeId GetDataType() => DataTypeId;
        public virtual ForgeTypeId GetGroupTypeId() => GroupId;
    }
}
