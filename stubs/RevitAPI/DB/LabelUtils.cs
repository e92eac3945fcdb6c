// Stand-in for Revit's API (host not available here): the user-visible names of units, specs, parameter groups, built-in parameters and categories.
using System.Text;

namespace Autodesk.Revit.DB
{
    public static class LabelUtils
    {
        /// <summary>"squareMeters" gives "Square Meters".</summary>
        private static string Words(ForgeTypeId id)
        {
            if (id == null || id.Empty()) return string.Empty;
            string s = id.Short;
            int dot = s.LastIndexOf('.');
            if (dot >= 0) s = s.Substring(dot + 1);
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c)) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => Words(unitTypeId);
        public static string GetLabelForSpec(ForgeTypeId specTypeId) => Words(specTypeId);
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => groupTypeId == null || groupTypeId.Empty() ? "Other" : Words(groupTypeId);
        public static string GetLabelForSymbol(ForgeTypeId symbolTypeId) => Words(symbolTypeId);
        /// <summary>
        /// Revit returns the localized display name, while this stub returns the enum name as it
        /// stands (for categories, without the OST_ prefix), which can differ from Revit's label.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) => parameter.ToString();
        public static string GetLabelFor(BuiltInCategory category) => category.ToString().Replace("OST_", "");
    }
}
