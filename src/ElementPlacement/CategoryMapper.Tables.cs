/*
 * Builds CategoryMapper's static lookup tables once, when the type is first used. The tables are a
 * display name for each category, short codes in per-group maps, category arrays and discipline
 * lists, and maps from labels to codes. Later tables are built from earlier ones by key lookups,
 * so the order of assignment matters and every key looked up must already exist. An exception
 * here, such as a missing key or two equal display names, escapes the static constructor and makes
 * every later use of CategoryMapper throw TypeInitializationException.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    public partial class CategoryMapper
    {
        /// <summary>
        /// Fills the category tables: Standard is mechanical and plumbing, StandardAlt electrical,
        /// Extended structural (ArchitecturalCategoryNames holds its codes), ExtendedAlt every
        /// category. Codes are short abbreviations of the category names.
        /// </summary>
        static CategoryMapper()
        {
            LookupSync = new object();
            // FamilyNamesOf looks up every key of StandardCodes, StandardAltCodes and
            // ArchitecturalCategoryNames here. A category added to one of those maps without an
            // entry here throws KeyNotFoundException during type initialisation. Index
            // initialisers assign through the indexer, so a repeated key silently keeps the last
            // value instead of throwing.
            CategoryDisplayNames = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_MechanicalEquipment] = "Mechanical Equipment",
                [BuiltInCategory.OST_DuctTerminal] = "Air Terminals",
                [BuiltInCategory.OST_DuctAccessory] = "Duct Accessories",
                [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
                [BuiltInCategory.OST_DuctCurves] = "Ducts",
                [BuiltInCategory.OST_DuctSystem] = "Duct Systems",
                [BuiltInCategory.OST_DuctInsulations] = "Duct Insulations",
                [BuiltInCategory.OST_DuctLinings] = "Duct Linings",
                [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories",
                [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings",
                [BuiltInCategory.OST_PipeCurves] = "Pipes",
                [BuiltInCategory.OST_PipingSystem] = "Piping Systems",
                [BuiltInCategory.OST_PipeInsulations] = "Pipe Insulations",
                [BuiltInCategory.OST_PlumbingFixtures] = "Plumbing Fixtures",
                [BuiltInCategory.OST_Sprinklers] = "Sprinklers",
                [BuiltInCategory.OST_ElectricalEquipment] = "Electrical Equipment",
                [BuiltInCategory.OST_ElectricalFixtures] = "Electrical Fixtures",
                [BuiltInCategory.OST_LightingFixtures] = "Lighting Fixtures",
                [BuiltInCategory.OST_LightingDevices] = "Lighting Devices",
                [BuiltInCategory.OST_CommunicationDevices] = "Communication Devices",
                [BuiltInCategory.OST_DataDevices] = "Data Devices",
                [BuiltInCategory.OST_FireAlarmDevices] = "Fire Alarm Devices",
                [BuiltInCategory.OST_SecurityDevices] = "Security Devices",
                [BuiltInCategory.OST_CableTray] = "Cable Trays",
                [BuiltInCategory.OST_CableTrayFitting] = "Cable Tray Fittings",
                [BuiltInCategory.OST_Conduit] = "Conduits",
                [BuiltInCategory.OST_ConduitFitting] = "Conduit Fittings",
                [BuiltInCategory.OST_StructuralColumns] = "Structural Columns",
                [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
                [BuiltInCategory.OST_StructuralFoundation] = "Structural Foundations",
                [BuiltInCategory.OST_Walls] = "Walls",
                [BuiltInCategory.OST_Floors] = "Floors",
                [BuiltInCategory.OST_Roofs] = "Roofs",
                [BuiltInCategory.OST_Stairs] = "Stairs",
                [BuiltInCategory.OST_Ceilings] = "Ceilings",
                [BuiltInCategory.OST_Doors] = "Doors",
                [BuiltInCategory.OST_Windows] = "Windows",
                [BuiltInCategory.OST_Columns] = "Columns",
                [BuiltInCategory.OST_Furniture] = "Furniture",
                [BuiltInCategory.OST_Casework] = "Casework",
                [BuiltInCategory.OST_SpecialityEquipment] = "Specialty Equipment",
                [BuiltInCategory.OST_GenericModel] = "Generic Models"
            };
            // The normalised-name maps below read seven of these entries by indexer: pipes, ducts,
            // piping and duct systems, duct insulations, duct linings and pipe insulations.
            // Removing any of those keys breaks initialisation.
            StandardCodes = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_MechanicalEquipment] = "ME", [BuiltInCategory.OST_DuctTerminal] = "AT",
                [BuiltInCategory.OST_DuctAccessory] = "DA", [BuiltInCategory.OST_DuctFitting] = "DF",
                [BuiltInCategory.OST_DuctCurves] = "DU", [BuiltInCategory.OST_DuctSystem] = "DS",
                [BuiltInCategory.OST_DuctInsulations] = "DI", [BuiltInCategory.OST_DuctLinings] = "DL",
                [BuiltInCategory.OST_PipeAccessory] = "PA", [BuiltInCategory.OST_PipeFitting] = "PF",
                [BuiltInCategory.OST_PipeCurves] = "PI", [BuiltInCategory.OST_PipingSystem] = "PS",
                [BuiltInCategory.OST_PipeInsulations] = "PN", [BuiltInCategory.OST_PlumbingFixtures] = "PL",
                [BuiltInCategory.OST_Sprinklers] = "SP"
            };
            // Twelve codes; cable tray and conduit are read below by StandardAltNormalizedNames.
            // CableTrayFitting and ConduitFitting take three-letter codes (CTF, CNF) that extend
            // the two-letter codes of their base categories.
            StandardAltCodes = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_ElectricalEquipment] = "EE", [BuiltInCategory.OST_ElectricalFixtures] = "EF",
                [BuiltInCategory.OST_LightingFixtures] = "LF", [BuiltInCategory.OST_LightingDevices] = "LD",
                [BuiltInCategory.OST_CommunicationDevices] = "CD", [BuiltInCategory.OST_DataDevices] = "DD",
                [BuiltInCategory.OST_FireAlarmDevices] = "FA", [BuiltInCategory.OST_SecurityDevices] = "SD",
                [BuiltInCategory.OST_CableTray] = "CT", [BuiltInCategory.OST_CableTrayFitting] = "CTF",
                [BuiltInCategory.OST_Conduit] = "CN", [BuiltInCategory.OST_ConduitFitting] = "CNF"
            };
            // Three structural categories plus walls, floors, roofs and stairs.
            // ExtendedNormalizedNames reads the last four by indexer.
            ArchitecturalCategoryNames = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_StructuralColumns] = "SC", [BuiltInCategory.OST_StructuralFraming] = "SF",
                [BuiltInCategory.OST_StructuralFoundation] = "FN", [BuiltInCategory.OST_Walls] = "WA",
                [BuiltInCategory.OST_Floors] = "FL", [BuiltInCategory.OST_Roofs] = "RF",
                [BuiltInCategory.OST_Stairs] = "ST"
            };
            // Local only: these eight codes reach CategoryCodes, OrderedCategories and the
            // Architectural preset, but no family-name map is built from them.
            Dictionary<BuiltInCategory, string> architectural = new Dictionary<BuiltInCategory, string>
            {
                [BuiltInCategory.OST_Doors] = "DR", [BuiltInCategory.OST_Windows] = "WN",
                [BuiltInCategory.OST_Ceilings] = "CL", [BuiltInCategory.OST_Columns] = "CO",
                [BuiltInCategory.OST_Furniture] = "FU", [BuiltInCategory.OST_Casework] = "CW",
                [BuiltInCategory.OST_SpecialityEquipment] = "SE", [BuiltInCategory.OST_GenericModel] = "GM"
            };
            // Family categories only: system categories (ducts, pipes, systems) have codes but no
            // loadable families.
            StandardCategories = new[]
            {
                BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Sprinklers
            };
            // Ten entries: the twelve StandardAltCodes categories minus cable tray and conduit.
            StandardAltCategories = new[]
            {
                BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_DataDevices,
                BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_SecurityDevices, BuiltInCategory.OST_CableTrayFitting,
                BuiltInCategory.OST_ConduitFitting
            };
            // ToArray copies the keys, so the array does not follow later changes to the
            // dictionary.
            ExtendedCategories = ArchitecturalCategoryNames.Keys.ToArray();
            // This call comes after the three code maps above are assigned.
            Dictionary<BuiltInCategory, string> codes = CombineCategoryCodes();
            foreach (KeyValuePair<BuiltInCategory, string> entry in architectural)
            {
                // Assigned through the indexer rather than Add, so a key already in the combined
                // map is overwritten instead of throwing.
                codes[entry.Key] = entry.Value;
            }
            // Assigned before the Alt normalised map below, which reads the ceiling code ("CL")
            // from here; that code exists only because the architectural entries were merged in.
            CategoryCodes = codes;
            // The four maps share no keys, so each category appears once: 8 + 7 + 15 + 12 = 42
            // entries, the same number as in CategoryDisplayNames.
            OrderedCategories = architectural.Keys.Concat(ArchitecturalCategoryNames.Keys).Concat(StandardCodes.Keys).Concat(StandardAltCodes.Keys).ToArray();
            // The first and Structural entries are the existing OrderedCategories and
            // ExtendedCategories arrays themselves, not copies. Architectural has 8 + 4 = 12
            // categories, so walls, floors, roofs and stairs appear under both Architectural and
            // Structural.
            CategoriesByDiscipline = new Dictionary<string, BuiltInCategory[]>
            {
                [StringTable.GetString3046()] = OrderedCategories,
                // Keys of the schedule builder's discipline presets.
                ["Architectural"] = architectural.Keys.Concat(new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Stairs }).ToArray(),
                ["Structural"] = ExtendedCategories,
                ["Mechanical"] = StandardCodes.Keys.ToArray(),
                ["Electrical"] = StandardAltCodes.Keys.ToArray()
            };
            // Each map is keyed by display name with the code as value. The mechanical one also
            // holds system categories, such as "Ducts" → "DU", although StandardCategories leaves
            // those out.
            DefaultFamilyNames = FamilyNamesOf(StandardCodes);
            ElectricalFamilyNames = FamilyNamesOf(StandardAltCodes);
            ArchitecturalFamilyNames = FamilyNamesOf(ArchitecturalCategoryNames);
            // Keys are the system-type labels GetTypesByDiscipline gives; values the codes of their
            // categories in the code map of the same kind.
            StandardNormalizedNames = new Dictionary<string, string>
            {
                [StringTable.GetString3054()] = StandardCodes[BuiltInCategory.OST_PipeCurves],
                [StringTable.GetString3055()] = StandardCodes[BuiltInCategory.OST_DuctCurves],
                [StringTable.GetString3056()] = StandardCodes[BuiltInCategory.OST_PipingSystem],
                [StringTable.GetString3057()] = StandardCodes[BuiltInCategory.OST_DuctSystem],
                [StringTable.GetString3058()] = StandardCodes[BuiltInCategory.OST_DuctInsulations],
                [StringTable.GetString3059()] = StandardCodes[BuiltInCategory.OST_DuctLinings],
                [StringTable.GetString3060()] = StandardCodes[BuiltInCategory.OST_PipeInsulations]
            };
            // Only two labels, mapped to CT and CN. Neither cable tray nor conduit is in
            // StandardAltCategories.
            StandardAltNormalizedNames = new Dictionary<string, string>
            {
                [StringTable.GetString3061()] = StandardAltCodes[BuiltInCategory.OST_CableTray],
                [StringTable.GetString3062()] = StandardAltCodes[BuiltInCategory.OST_Conduit]
            };
            // Four labels mapped to WA, FL, RF and ST. The label from GetString3051 is skipped
            // here and used only in the Alt map below.
            ExtendedNormalizedNames = new Dictionary<string, string>
            {
                [StringTable.GetString3049()] = ArchitecturalCategoryNames[BuiltInCategory.OST_Walls],
                [StringTable.GetString3050()] = ArchitecturalCategoryNames[BuiltInCategory.OST_Floors],
                [StringTable.GetString3052()] = ArchitecturalCategoryNames[BuiltInCategory.OST_Roofs],
                [StringTable.GetString3053()] = ArchitecturalCategoryNames[BuiltInCategory.OST_Stairs]
            };
            // The copy constructor takes the four Extended entries, then the initialiser adds a
            // fifth entry with the ceiling code through the indexer.
            ExtendedAltNormalizedNames = new Dictionary<string, string>(ExtendedNormalizedNames)
            {
                [StringTable.GetString3051()] = CategoryCodes[BuiltInCategory.OST_Ceilings]
            };
        }

        /// <summary>
        /// Turns a code map into a display-name → code map. For example, OST_CableTray → "CT"
        /// becomes "Cable Trays" → "CT". A category without a display name throws
        /// KeyNotFoundException, and two categories with the same display name make ToDictionary
        /// throw ArgumentException.
        /// </summary>
        private static Dictionary<string, string> FamilyNamesOf(Dictionary<BuiltInCategory, string> codes)
        {
            return codes.ToDictionary(entry => CategoryDisplayNames[entry.Key], entry => entry.Value);
        }
    }
}
