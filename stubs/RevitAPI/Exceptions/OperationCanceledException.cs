// Stand-in for Revit's API (host not available here): thrown when the user cancels an operation (e.g. presses Esc while picking).
namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() { }
        public OperationCanceledException(string message) : base(message) { }
    }
}
