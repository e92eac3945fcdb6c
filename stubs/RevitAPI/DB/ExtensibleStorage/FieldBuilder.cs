// Stand-in for Revit's API (host not available here): builds one field of a schema while the schema is being built.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class FieldBuilder
    {
        internal FieldBuilder(string fieldName, ContainerType containerType, Type valueType, Type keyType)
        {
            FieldName = fieldName;
            ContainerType = containerType;
            ValueType = valueType;
            KeyType = keyType;
        }

        internal string FieldName { get; }
        internal ContainerType ContainerType { get; }
        internal Type ValueType { get; }
        internal Type KeyType { get; }
        internal string Documentation { get; private set; }
        internal Guid SubSchemaGuid { get; private set; }

        public FieldBuilder SetDocumentation(string documentation) { Documentation = documentation; return this; }
        public FieldBuilder SetSubSchemaGUID(Guid guid) { SubSchemaGuid = guid; return this; }
        /// <summary>
        /// UV fields are not counted here, though Revit also counts UV with float, double and XYZ
        /// as needing units.
        /// </summary>
        public bool NeedsUnits() => ValueType == typeof(double) || ValueType == typeof(float) || ValueType == typeof(XYZ);

        internal Field Build() => new Field(FieldName, ContainerType, ValueType, KeyType, Documentation) { SubSchemaGUID = SubSchemaGuid };
    }
}
