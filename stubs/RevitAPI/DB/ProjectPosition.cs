// Stand-in for Revit's API (host not available here): where a project location sits in shared coordinates.
namespace Autodesk.Revit.DB
{
    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
        public bool IsValidObject => true;
    }
}
