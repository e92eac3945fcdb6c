// Stand-in for Revit's API (host not available here): a field of an extensible-storage schema.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Field
    {
        internal Field(string fieldName, ContainerType containerType, Type valueType, Type keyType, string documentation)
        {
            FieldName = fieldName;
            ContainerType = containerType;
            ValueType = valueType;
            KeyType = keyType;
            Documentation = documentation ?? string.Empty;
        }

        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
        public string Documentation { get; }
        public Schema Schema { get; internal set; }
        public Guid SubSchemaGUID { get; internal set; }
        /// <summary>
        /// Fixed at true here; Revit reports false once the object is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }
}
