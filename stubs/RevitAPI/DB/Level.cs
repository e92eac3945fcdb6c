// Stand-in for Revit's API (host not available here): a level (a named elevation) of the model.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation { get => Elevation + ProjectElevationOffset; }
        /// <summary>Stand-in only: the difference between the project base point and the internal origin.</summary>
        public double ProjectElevationOffset { get; set; }

        public static Level Create(Document document, double elevation)
        {
            var level = document.AddElement(new Level { Elevation = elevation, Category = Category.GetCategory(document, BuiltInCategory.OST_Levels) });
            level.Name = "Level " + level.Id.Value;
            return level;
        }
    }
}
