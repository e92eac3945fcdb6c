/*
 * Carries the result of an import: two lists of level code rows, sheets keyed by name, a list of
 * issue text and a title. Every collection starts empty and can be replaced whole through its
 * setter. IsEmpty looks only at the two row lists and the sheet map, so a bundle holding only
 * issues or a title still counts as empty.
 */
namespace Alignment
{
    using PELBEZA.Models;
    using System;
    using System.Collections.Generic;

    public class ImportBundle
    {
        private List<LevelCodeRow> levelCodes = new List<LevelCodeRow>();

        private List<LevelCodeRow> extraLevelCodes = new List<LevelCodeRow>();

        /// <summary>
        /// Keys compare ignoring case, so "Level1" and "LEVEL1" name the same sheet.
        /// </summary>
        private Dictionary<string, SheetInfo> sheetsByName = new Dictionary<string, SheetInfo>(StringComparer.OrdinalIgnoreCase);

        private List<string> issues = new List<string>();

        private string title;

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        public List<LevelCodeRow> LevelCodes
        {
            get
            {
                return levelCodes;
            }
            set
            {
                levelCodes = value;
            }
        }

        public List<LevelCodeRow> ExtraLevelCodes
        {
            get
            {
                return extraLevelCodes;
            }
            set
            {
                extraLevelCodes = value;
            }
        }

        public Dictionary<string, SheetInfo> SheetsByName
        {
            get
            {
                return sheetsByName;
            }
            set
            {
                // A dictionary assigned here replaces the field, so its own comparer applies from
                // then on, not the ignore-case one set above.
                sheetsByName = value;
            }
        }

        public List<string> Issues
        {
            get
            {
                return issues;
            }
            set
            {
                issues = value;
            }
        }

        public bool IsEmpty
        {
            get
            {
                if (this.LevelCodes.Count == 0 && this.ExtraLevelCodes.Count == 0)
                {
                    return this.SheetsByName.Count == 0;
                }
                return false;
            }
        }
    }
}
