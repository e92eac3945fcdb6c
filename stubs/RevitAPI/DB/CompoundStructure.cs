// Stand-in for Revit's API (host not available here): the layer structure of a wall, floor, ceiling or roof type, with its sweeps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CompoundStructure
    {
        private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
        private List<WallSweepInfo> _sweeps = new List<WallSweepInfo>();

        public CompoundStructure() { }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            var cs = new CompoundStructure();
            cs._layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return cs;
        }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public int LayerCount => _layers.Count;
        public bool IsVerticallyCompound { get; set; }
        public int StructuralMaterialIndex { get; set; } = -1;
        public double GetWidth() => _layers.Sum(l => l.Width);
        public IList<CompoundStructureLayer> GetLayers() => _layers.Select(l => l.Clone()).ToList();
        public void SetLayers(IList<CompoundStructureLayer> layers) => _layers = layers.Select(l => l.Clone()).ToList();
        public double GetLayerWidth(int layerIdx) => _layers[layerIdx].Width;
        public void SetLayerWidth(int layerIdx, double width) => _layers[layerIdx].Width = width;
        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) => _layers[layerIdx].Function;
        public void SetLayerFunction(int layerIdx, MaterialFunctionAssignment function) => _layers[layerIdx].Function = function;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;

        /// <summary>The first layer that is not a finish, thermal or membrane layer (the core); 0 if none.</summary>
        public int GetFirstCoreLayerIndex()
        {
            // Here the core bounds come from layer functions (the first and last Structure or
            // Substrate layer, with 0 and the last index when there is none). Revit instead stores
            // the core boundary as set through the shell layer counts and does not derive it from
            // layer functions.
            int i = _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure || l.Function == MaterialFunctionAssignment.Substrate);
            return i < 0 ? 0 : i;
        }

        public int GetLastCoreLayerIndex()
        {
            int i = _layers.FindLastIndex(l => l.Function == MaterialFunctionAssignment.Structure || l.Function == MaterialFunctionAssignment.Substrate);
            return i < 0 ? Math.Max(0, _layers.Count - 1) : i;
        }

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) =>
            shellLayerType == ShellLayerType.Exterior ? GetFirstCoreLayerIndex() : Math.Max(0, _layers.Count - 1 - GetLastCoreLayerIndex());

        public bool IsValid(Document doc, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            // This check looks only at layer widths: a negative width, or a zero width on a layer
            // that is not a membrane. It never fills twoLayerErrorsMap, while Revit's validation
            // covers more than widths.
            for (int i = 0; i < _layers.Count; i++)
                if (_layers[i].Width < 0 || (_layers[i].Width == 0 && _layers[i].Function != MaterialFunctionAssignment.Membrane))
                    errMap[i] = CompoundStructureError.InvalidLayerWidth;
            return errMap.Count == 0;
        }

        public IList<WallSweepInfo> GetWallSweepsInfo(WallSweepType wallSweepType) => _sweeps.Where(s => s.WallSweepType == wallSweepType).ToList();
        public void AddWallSweep(WallSweepInfo wallSweepInfo) => _sweeps.Add(wallSweepInfo);
        public void RemoveWallSweep(WallSweepType wallSweepType, int id) => _sweeps.RemoveAll(s => s.WallSweepType == wallSweepType && s.Id == id);

        public CompoundStructure Clone()
        {
            var cs = new CompoundStructure { IsVerticallyCompound = IsVerticallyCompound, StructuralMaterialIndex = StructuralMaterialIndex };
            cs._layers = _layers.Select(l => l.Clone()).ToList();
            cs._sweeps = new List<WallSweepInfo>(_sweeps);
            return cs;
        }
    }
}
