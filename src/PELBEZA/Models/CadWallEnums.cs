using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// Where a label came from - so the UI can say so plainly.
    /// </summary>
    public enum CadLabelSource
    {
        Detailed,
        Combined
    }



    /// <summary>What will happen to this row, decided BEFORE anything is built.</summary>
    public enum WallElevationMode
    {
        /// <summary>
        /// Only CreateLevels makes CadWallRow.ConstraintText show the level pair. Any other mode
        /// shows the base offset.
        /// </summary>
        CreateLevels,     // the wall runs between a base level and a top level
        SetOffset         // the wall is placed at a base offset
    }
}
