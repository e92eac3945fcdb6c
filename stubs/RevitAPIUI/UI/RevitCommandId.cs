// Stand-in for Revit's API (host not available here): the id of a host command, to post it.
namespace Autodesk.Revit.UI
{
    public class RevitCommandId
    {
        private RevitCommandId(string name, int id) { Name = name; Id = id; }

        public string Name { get; }
        public int Id { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) =>
            new RevitCommandId("ID_" + postableCommand.ToString().ToUpperInvariant(), (int)postableCommand);
    }
}
