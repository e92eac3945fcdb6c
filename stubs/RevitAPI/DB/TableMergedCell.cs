// Stand-in for Revit's API (host not available here): a rectangle of merged table cells.
namespace Autodesk.Revit.DB
{
    public class TableMergedCell
    {
        public TableMergedCell() { }
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
        public bool IsValidObject => true;
        internal bool Contains(int row, int column) => row >= Top && row <= Bottom && column >= Left && column <= Right;
    }
}
