// Stand-in for Revit's API (host not available here): a named placement of the project in shared coordinates.
using System;

namespace Autodesk.Revit.DB
{
    public class ProjectLocation : Element
    {
        /// <summary>The shared position of the internal origin (east-west, north-south, elevation, angle to true north).</summary>
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);

        /// <summary>The shared position of a point given in internal coordinates.</summary>
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            double c = Math.Cos(Position.Angle), s = Math.Sin(Position.Angle);
            double x = point.X * c - point.Y * s, y = point.X * s + point.Y * c;
            return new ProjectPosition(Position.EastWest + x, Position.NorthSouth + y, Position.Elevation + point.Z, Position.Angle);
        }

        public void SetProjectPosition(XYZ point, ProjectPosition position)
        {
            double c = Math.Cos(position.Angle), s = Math.Sin(position.Angle);
            double x = point.X * c - point.Y * s, y = point.X * s + point.Y * c;
            Position = new ProjectPosition(position.EastWest - x, position.NorthSouth - y, position.Elevation - point.Z, position.Angle);
        }

        public ProjectLocation Duplicate(string name)
        {
            var copy = (ProjectLocation)CopyDetached();
            copy.Name = name;
            return Document.AddElement(copy);
        }
    }
}
