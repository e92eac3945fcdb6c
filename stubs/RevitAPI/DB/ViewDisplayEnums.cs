// Stand-in for Revit's API (host not available here): the detail level, discipline, display style and temporary mode of a view.
namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8, Raytrace = 9 }

    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4, TemporaryViewProperties = 5, AnalyticalModel = 6 }
}
