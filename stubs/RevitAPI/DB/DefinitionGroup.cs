// Stand-in for Revit's API (host not available here): a named group of a shared-parameter file.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name)
        {
            File = file;
            Id = id;
            Name = name;
            Definitions = new Definitions(this);
        }

        internal DefinitionFile File { get; }
        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
        public bool IsValidObject => true;
    }
}
