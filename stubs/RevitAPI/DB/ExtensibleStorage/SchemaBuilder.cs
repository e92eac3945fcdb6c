// Stand-in for Revit's API (host not available here): builds an extensible-storage schema and registers it on Finish.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _name;
        private string _vendorId;
        private string _documentation;
        private AccessLevel _read = AccessLevel.Public;
        private AccessLevel _write = AccessLevel.Public;
        private bool _finished;

        public SchemaBuilder(Guid guid)
        {
            if (Schema.Lookup(guid) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID is already registered.");
            _guid = guid;
        }

        public bool Ready() => !_finished && !string.IsNullOrEmpty(_name);
        /// <summary>
        /// Stores any name unchecked; Revit's setter throws on a name that AcceptableName rejects.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { _read = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { _write = writeAccessLevel; return this; }
        /// <summary>
        /// Here a name passes when it is non-empty and not yet a field name; Revit also requires it
        /// to start with a letter and hold only letters, digits and underscores.
        /// </summary>
        public bool AcceptableName(string name) => !string.IsNullOrEmpty(name) && _fields.All(f => f.FieldName != name);

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(new FieldBuilder(fieldName, ContainerType.Simple, fieldType, null));
        public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(new FieldBuilder(fieldName, ContainerType.Array, fieldType, null));
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(new FieldBuilder(fieldName, ContainerType.Map, valueType, keyType));

        private FieldBuilder Add(FieldBuilder field)
        {
            if (!AcceptableName(field.FieldName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is empty or already used in this schema.");
            _fields.Add(field);
            return field;
        }

        public Schema Finish()
        {
            if (_finished) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has already been built.");
            if (string.IsNullOrEmpty(_name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            _finished = true;
            return Schema.Register(new Schema(_guid, _name, _vendorId, _documentation, _read, _write, _fields.Select(f => f.Build())));
        }
    }
}
