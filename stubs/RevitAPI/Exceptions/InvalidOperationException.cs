// Stand-in for Revit's API (host not available here): thrown when an operation is not valid in the current state.
namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }
}
