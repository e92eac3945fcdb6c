// Stand-in for Revit's API (host not available here): a shared-parameter file, read from and written to disk in Revit's tab-separated text format (*META, *GROUP, *PARAM lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        // The file's data-type words and the specs they stand for.
        private static readonly (string Token, string TypeId)[] DataTypes =
        {
            ("TEXT", "autodesk.spec:spec.string-2.0.0"),
            ("MULTILINETEXT", "autodesk.spec.string:multilineText-1.0.0"),
            ("URL", "autodesk.spec.string:url-2.0.0"),
            ("INTEGER", "autodesk.spec:spec.int64-2.0.0"),
            ("YESNO", "autodesk.spec:spec.bool-1.0.0"),
            ("NUMBER", "autodesk.spec.aec:number-2.0.0"),
            ("LENGTH", "autodesk.spec.aec:length-2.0.0"),
            ("AREA", "autodesk.spec.aec:area-2.0.0"),
            ("VOLUME", "autodesk.spec.aec:volume-2.0.0"),
            ("ANGLE", "autodesk.spec.aec:angle-2.0.0"),
            ("CURRENCY", "autodesk.spec.aec:currency-2.0.0"),
            ("MASS", "autodesk.spec.aec.structural:mass-2.0.0"),
            ("SLOPE", "autodesk.spec.aec:slope-2.0.0"),
            ("MATERIAL", "autodesk.spec.reference:material-1.0.0"),
        };

        private DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
        public bool IsValidObject => true;

        internal IEnumerable<ExternalDefinition> AllDefinitions => Groups.Items.SelectMany(g => g.Definitions.Items);

        /// <summary>Reads the file (an empty file gives an empty definition file); a line that cannot be read throws.</summary>
        internal static DefinitionFile Open(string filename)
        {
            var file = new DefinitionFile(filename);
            var groupsById = new Dictionary<int, DefinitionGroup>();
            var pending = new List<string[]>();
            foreach (var raw in File.ReadAllLines(filename))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("*")) continue;
                var cells = line.Split('\t');
                switch (cells[0])
                {
                    case "META":
                        break;
                    case "GROUP":
                        if (cells.Length < 3 || !int.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var groupId))
                            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Bad GROUP line in shared parameter file: " + line);
                        groupsById[groupId] = file.Groups.Load(groupId, cells[2]);
                        break;
                    case "PARAM":
                        pending.Add(cells);
                        break;
                    default:
                        throw new Autodesk.Revit.Exceptions.InvalidOperationException("Unknown line in shared parameter file: " + line);
                }
            }

            foreach (var cells in pending)
            {
                // PARAM GUID NAME DATATYPE DATACATEGORY GROUP VISIBLE DESCRIPTION USERMODIFIABLE HIDEWHENNOVALUE
                if (cells.Length < 6 || !Guid.TryParse(cells[1], out var guid) ||
                    !int.TryParse(cells[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var groupId) || !groupsById.TryGetValue(groupId, out var group))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("Bad PARAM line in shared parameter file: " + string.Join("\t", cells));
                var definition = new ExternalDefinition(group, cells[2], SpecFor(cells[3]), guid)
                {
                    Visible = Cell(cells, 6) != "0",
                    Description = Cell(cells, 7),
                    UserModifiable = Cell(cells, 8) != "0",
                    HideWhenNoValue = Cell(cells, 9) == "1"
                };
                group.Definitions.Items.Add(definition);
            }
            return file;
        }

        /// <summary>Writes the whole file again, as Revit does after each change.</summary>
        internal void Write()
        {
            var text = new StringBuilder();
            text.Append("# This is a Revit shared parameter file.\r\n");
            text.Append("# Do not edit manually.\r\n");
            text.Append("*META\tVERSION\tMINVERSION\r\n");
            text.Append("META\t2\t1\r\n");
            text.Append("*GROUP\tID\tNAME\r\n");
            foreach (var group in Groups.Items)
                text.Append("GROUP\t").Append(group.Id.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(group.Name).Append("\r\n");
            text.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            foreach (var group in Groups.Items)
                foreach (var d in group.Definitions.Items)
                    text.Append("PARAM\t").Append(d.GUID.ToString("D")).Append('\t').Append(d.Name).Append('\t').Append(TokenFor(d.GetDataType()))
                        .Append("\t\t").Append(group.Id.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(d.Visible ? "1" : "0")
                        .Append('\t').Append(d.Description ?? string.Empty).Append('\t').Append(d.UserModifiable ? "1" : "0")
                        .Append('\t').Append(d.HideWhenNoValue ? "1" : "0").Append("\r\n");
            File.WriteAllText(Filename, text.ToString(), Encoding.Unicode);
        }

        private static string Cell(string[] cells, int index) => index < cells.Length ? cells[index] : string.Empty;

        internal static ForgeTypeId SpecFor(string token)
        {
            foreach (var (t, id) in DataTypes)
                if (string.Equals(t, token, StringComparison.OrdinalIgnoreCase)) return new ForgeTypeId(id);
            return new ForgeTypeId(token ?? string.Empty);
        }

        internal static string TokenFor(ForgeTypeId spec)
        {
            var id = spec?.TypeId ?? string.Empty;
            foreach (var (t, typeId) in DataTypes)
                if (typeId == id) return t;
            return id.Length == 0 ? "TEXT" : id;
        }

        /// <summary>How a parameter of that spec keeps its value.</summary>
        internal static StorageType StorageTypeFor(ForgeTypeId spec)
        {
            switch (TokenFor(spec))
            {
                case "TEXT": case "MULTILINETEXT": case "URL": return StorageType.String;
                case "INTEGER": case "YESNO": return StorageType.Integer;
                case "MATERIAL": return StorageType.ElementId;
                default: return StorageType.Double;
            }
        }
    }
}
