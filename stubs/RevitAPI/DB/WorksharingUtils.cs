// Stand-in for Revit's API (host not available here): ownership of elements in a workshared model, answered from memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class WorksharingUtils
    {
        private static readonly ConditionalWeakTable<Document, Dictionary<long, WorksharingTooltipInfo>> Infos =
            new ConditionalWeakTable<Document, Dictionary<long, WorksharingTooltipInfo>>();

        /// <summary>Stand-in only: records who created, owns and last changed an element, as a test builds a model.</summary>
        public static void SetTooltipInfo(Document document, ElementId elementId, WorksharingTooltipInfo info) =>
            Infos.GetOrCreateValue(document)[elementId.Value] = info;

        /// <summary>The recorded owner of the element, else the owner of its workset.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => GetCheckoutStatus(document, elementId, out _);

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = GetWorksharingTooltipInfo(document, elementId).Owner ?? string.Empty;
            if (owner.Length == 0) return CheckoutStatus.NotOwned;
            return string.Equals(owner, document.Application?.Username, StringComparison.OrdinalIgnoreCase)
                ? CheckoutStatus.OwnedByCurrentUser
                : CheckoutStatus.OwnedByOtherUser;
        }

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId)
        {
            if (document == null || elementId == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The document or id is null.");
            if (Infos.TryGetValue(document, out var infos) && infos.TryGetValue(elementId.Value, out var info))
                return new WorksharingTooltipInfo { Creator = info.Creator, Owner = info.Owner, LastChangedBy = info.LastChangedBy };
            var element = document.GetElement(elementId);
            var workset = element == null ? null : document.GetWorksetTable().GetWorkset(element.WorksetId);
            return new WorksharingTooltipInfo { Owner = workset?.Owner ?? string.Empty };
        }
    }
}
