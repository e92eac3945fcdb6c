/*
 * Maps each rehost discipline to a display label, a short code and the set of built-in category
 * ids it covers. Categories converts the enum values yielded by BuiltInCategories into longs, so
 * callers can test numeric category ids against the set. Any discipline other than Electrical,
 * LowCurrent and Mechanical falls to the defaults: "Everything", "ALL" and an empty set.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public static class RehostDisciplines
    {
        public static string Label(RehostDiscipline d)
        {
            switch (d)
            {
                case RehostDiscipline.Electrical: return "Electrical";
                case RehostDiscipline.LowCurrent: return "Low current";
                case RehostDiscipline.Mechanical: return "Mechanical";
                // Any other value, named or not, is labelled Everything.
                default: return "Everything";
            }
        }

        public static string Code(RehostDiscipline d)
        {

            switch (d)
            {
                case RehostDiscipline.Electrical: return "EL";
                case RehostDiscipline.LowCurrent: return "LC";
                case RehostDiscipline.Mechanical: return "ME";
                default: return "ALL";
            }
        }

        /// <summary>
        /// The set of category ids a discipline covers.
        /// </summary>
        public static HashSet<long> Categories(RehostDiscipline d)
        {
            var set = new HashSet<long>();

            // Casting a BuiltInCategory gives the same number as its category's element id value.
            foreach (BuiltInCategory c in BuiltInCategories(d))
                set.Add((long)c);

            return set;
        }

        private static IEnumerable<BuiltInCategory> BuiltInCategories(RehostDiscipline d)
        {
            // This is an iterator, so the switch runs only when Categories enumerates it.
            switch (d)
            {
                case RehostDiscipline.Electrical:
                    yield return BuiltInCategory.OST_LightingFixtures;
                    yield return BuiltInCategory.OST_LightingDevices;
                    yield return BuiltInCategory.OST_ElectricalFixtures;
                    break;

                case RehostDiscipline.LowCurrent:
                    yield return BuiltInCategory.OST_CommunicationDevices;
                    yield return BuiltInCategory.OST_DataDevices;
                    yield return BuiltInCategory.OST_FireAlarmDevices;
                    yield return BuiltInCategory.OST_NurseCallDevices;
                    yield return BuiltInCategory.OST_SecurityDevices;
                    yield return BuiltInCategory.OST_TelephoneDevices;
                    break;

                case RehostDiscipline.Mechanical:
                    yield return BuiltInCategory.OST_DuctTerminal;
                    yield return BuiltInCategory.OST_MechanicalEquipment;
                    yield return BuiltInCategory.OST_Sprinklers;
                    break;

                // Nothing is yielded here, so Categories returns an empty set in this case.
                default:
                    break;
            }
        }
    }
}
