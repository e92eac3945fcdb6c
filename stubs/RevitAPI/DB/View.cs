// Stand-in for Revit's API (host not available here): a view of the model: its kind, template, level and what it hides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps hidden categories, hidden elements and one temporary isolate set as in-memory id sets
    /// that IsElementHidden reads. CanCategoryBeHidden checks only that the id is valid, whereas
    /// Revit also asks whether the category itself can be hidden in this view.
    /// </summary>
    public class View : Element
    {
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();
        private readonly HashSet<ElementId> _hiddenElements = new HashSet<ElementId>();
        private HashSet<ElementId> _isolated;

        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public Level GenLevel { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Wireframe;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Coordination;
        public int Scale { get; set; } = 100;
        public string Title => Name;
        public bool CanBePrinted => ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser && ViewType != ViewType.Internal;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool AreImportCategoriesHidden { get; set; }
        public bool AreModelCategoriesHidden { get; set; }
        public bool ArePointCloudsHidden { get; set; }
        public TemporaryViewModes TemporaryViewModes { get; } = new TemporaryViewModes();

        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId); }

        public void HideElements(ICollection<ElementId> elementIds) { foreach (var id in elementIds) _hiddenElements.Add(id); }
        public void UnhideElements(ICollection<ElementId> elementIds) { foreach (var id in elementIds) _hiddenElements.Remove(id); }
        /// <summary>Stand-in only: whether the element is hidden here (by itself, its category, or a temporary isolate).</summary>
        public bool IsElementHidden(Element element) =>
            element != null && (_hiddenElements.Contains(element.Id)
                || (element.Category != null && _hiddenCategories.Contains(element.Category.Id))
                || (_isolated != null && !_isolated.Contains(element.Id)));

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => _isolated = new HashSet<ElementId>(elementIds);
        public void IsolateElementTemporary(ElementId elementId) => _isolated = new HashSet<ElementId> { elementId };
        public void HideElementsTemporary(ICollection<ElementId> elementIds) { if (_isolated == null) _isolated = new HashSet<ElementId>(Document?.AllElements.Select(e => e.Id) ?? Enumerable.Empty<ElementId>()); foreach (var id in elementIds) _isolated.Remove(id); }
        public bool IsTemporaryHideIsolateActive() => _isolated != null;
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => mode == TemporaryViewMode.TemporaryHideIsolate && _isolated != null;
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) _isolated = null; }
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (_isolated == null || Document == null) return;
            foreach (var e in Document.AllElements) if (!_isolated.Contains(e.Id)) _hiddenElements.Add(e.Id);
            _isolated = null;
        }

        /// <summary>
        /// Accepts any template view here, whereas Revit also requires the template to suit this
        /// view's type.
        /// </summary>
        public bool IsValidViewTemplate(ElementId templateId) => Document?.GetElement(templateId) is View v && v.IsTemplate;
        /// <summary>
        /// Empty body: Revit applies this view's settings to the other view, but here nothing
        /// changes.
        /// </summary>
        public void ApplyViewTemplateParameters(View otherView) { }
        /// <summary>
        /// Always empty here, whereas Revit returns the filters applied to the view.
        /// </summary>
        public ICollection<ElementId> GetFilters() => new List<ElementId>();
        /// <summary>Stand-in only: the parameters a template leaves to each view.</summary>
        public ISet<ElementId> NonControlledTemplateParameterIds { get; set; } = new HashSet<ElementId>();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlledTemplateParameterIds.ToList();
        public ICollection<ElementId> GetTemplateParameterIds() => GetParameters().Select(p => p.Id).Where(id => !NonControlledTemplateParameterIds.Contains(id)).ToList();
        private IEnumerable<Parameter> GetParameters() => Parameters;
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet) => NonControlledTemplateParameterIds = new HashSet<ElementId>(newSet);
        /// <summary>Isolates, until the temporary mode is disabled, the elements of the categories.</summary>
        public void IsolateCategoriesTemporary(ICollection<ElementId> categoryIds)
        {
            var categories = new HashSet<ElementId>(categoryIds);
            _isolated = new HashSet<ElementId>((Document?.AllElements ?? Enumerable.Empty<Element>()).Where(e => e.Category != null && categories.Contains(e.Category.Id)).Select(e => e.Id));
        }
        public void IsolateCategoryTemporary(ElementId categoryId) => IsolateCategoriesTemporary(new List<ElementId> { categoryId });
        /// <summary>Hides, until the temporary mode is disabled, the elements of the category.</summary>
        public void HideCategoryTemporary(ElementId categoryId) => HideCategoriesTemporary(new List<ElementId> { categoryId });
        public void HideCategoriesTemporary(ICollection<ElementId> categoryIds) =>
            HideElementsTemporary((Document?.AllElements ?? Enumerable.Empty<Element>()).Where(e => e.Category != null && categoryIds.Contains(e.Category.Id)).Select(e => e.Id).ToList());
        /// <summary>The view this one depends on (a dependent view), or invalid.</summary>
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetPrimaryViewId() => PrimaryViewId;
    }
}
