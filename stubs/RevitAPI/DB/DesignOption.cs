// Stand-in for Revit's API (host not available here): a design option.
namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
        public bool IsPrimary { get; set; }
        public ElementId OptionSetId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in only: the active design option of each document.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, ElementId> Active = new System.Runtime.CompilerServices.ConditionalWeakTable<Document, ElementId>();
        public static ElementId GetActiveDesignOptionId(Document document) => Active.TryGetValue(document, out var id) ? id : ElementId.InvalidElementId;
        public static void SetActiveDesignOptionId(Document document, ElementId id) { Active.AddOrUpdate(document, id); }
    }
}
