// Stand-in for Revit's API (host not available here): the result of loading a link.
namespace Autodesk.Revit.DB
{
    public class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType loadResult, ElementId elementId)
        {
            LoadResult = loadResult;
            ElementId = elementId;
        }

        public LinkLoadResultType LoadResult { get; }
        public ElementId ElementId { get; }
        public bool IsValidObject => true;
        public static bool IsCodeSuccess(LinkLoadResultType resultType) => resultType == LinkLoadResultType.LinkLoaded || resultType == LinkLoadResultType.LinkOpenedAsReadOnly;
    }
}
