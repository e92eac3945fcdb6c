// Stand-in for Revit's API (host not available here): a box given by its min and max corners in its own coordinates, placed by a transform.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxXYZ
    {
        private readonly bool[] _minEnabled = { true, true, true };
        private readonly bool[] _maxEnabled = { true, true, true };

        public BoundingBoxXYZ() { }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool IsSet => Min != null && Max != null;
        public bool IsValidObject => true;

        public bool get_MinEnabled(int dimension) => _minEnabled[dimension];
        public void set_MinEnabled(int dimension, bool value) => _minEnabled[dimension] = value;
        public bool get_MaxEnabled(int dimension) => _maxEnabled[dimension];
        public void set_MaxEnabled(int dimension, bool value) => _maxEnabled[dimension] = value;
        public bool get_BoundEnabled(int bound, int dimension) => bound == 0 ? _minEnabled[dimension] : _maxEnabled[dimension];
        public void set_BoundEnabled(int bound, int dimension, bool value)
        {
            if (bound == 0) _minEnabled[dimension] = value; else _maxEnabled[dimension] = value;
        }
        public XYZ get_Bounds(int bound) => bound == 0 ? Min : Max;
        public void set_Bounds(int bound, XYZ value)
        {
            if (bound == 0) Min = value; else Max = value;
        }
    }
}
