// Stand-in for Revit's API (host not available here): a tag of an element.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class IndependentTag : Element
    {
        private readonly List<ElementId> _tagged = new List<ElementId>();

        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public string TagText { get; set; } = string.Empty;
        public bool IsOrphaned => Document != null && _tagged.All(id => Document.GetElement(id) == null);
        public ElementId TaggedLocalElementId => _tagged.Count > 0 ? _tagged[0] : ElementId.InvalidElementId;

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(_tagged);
        public ICollection<Element> GetTaggedLocalElements() => _tagged.Select(id => Document?.GetElement(id)).Where(e => e != null).ToList();
        /// <summary>Stand-in only: records a tagged element.</summary>
        public void AddTaggedElement(ElementId id) { if (!_tagged.Contains(id)) _tagged.Add(id); }

        /// <summary>
        /// Revit uses tagMode and tagOrientation to choose the tag and how it is placed, while this
        /// stub ignores both and only records the tagged element, the view, the leader and the head
        /// position.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = new IndependentTag { OwnerViewId = ownerDBViewId, HasLeader = addLeader, TagHeadPosition = pnt };
            tag._tagged.Add(referenceToTag.ElementId);
            var tagged = document.GetElement(referenceToTag.ElementId);
            tag.Category = tagged?.Category;
            return document.AddElement(tag);
        }
    }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }

    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
}
