namespace CadWallImport
{
    /// <summary>
    /// One catalog row. ElementCatalog stores FamilyKey and TypeKey already passed through
    /// NormalizeKey, and so is Key, whether read from the key column or taken from Name.
    /// </summary>
    public class CatalogEntry
    {
        private string name;

        private string key;

        private string group;

        private string code;

        private string description;

        private string familyKey;

        private string typeKey;

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Key
        {
            get { return this.key; }
            set { this.key = value; }
        }

        public string Group
        {
            get { return this.group; }
            set { this.group = value; }
        }

        public string Code
        {
            get { return this.code; }
            set { this.code = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public string FamilyKey
        {
            get { return this.familyKey; }
            set { this.familyKey = value; }
        }

        public string TypeKey
        {
            get { return this.typeKey; }
            set { this.typeKey = value; }
        }
    }
}
