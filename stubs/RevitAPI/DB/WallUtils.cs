// Stand-in for Revit's API (host not available here): whether walls may join at their ends.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class WallUtils
    {
        private static readonly ConditionalWeakTable<Wall, bool[]> Disallowed = new ConditionalWeakTable<Wall, bool[]>();

        private static bool[] Ends(Wall wall) => Disallowed.GetValue(wall, w => new bool[2]);

        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !Ends(wall)[Check(end)];
        /// <summary>
        /// Both setters only record a flag per wall end; in Revit this changes the model and needs
        /// an open transaction.
        /// </summary>
        public static void AllowWallJoinAtEnd(Wall wall, int end) => Ends(wall)[Check(end)] = false;
        public static void DisallowWallJoinAtEnd(Wall wall, int end) => Ends(wall)[Check(end)] = true;

        private static int Check(int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            return end;
        }
    }
}
