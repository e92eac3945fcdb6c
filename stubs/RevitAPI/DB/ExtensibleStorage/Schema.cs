// Stand-in for Revit's API (host not available here): an extensible-storage schema, registered for the whole session by its GUID.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        private static readonly ConcurrentDictionary<Guid, Schema> Registry = new ConcurrentDictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        internal Schema(Guid guid, string schemaName, string vendorId, string documentation, AccessLevel readAccessLevel, AccessLevel writeAccessLevel, IEnumerable<Field> fields)
        {
            GUID = guid;
            SchemaName = schemaName;
            VendorId = vendorId;
            Documentation = documentation ?? string.Empty;
            ReadAccessLevel = readAccessLevel;
            WriteAccessLevel = writeAccessLevel;
            _fields = fields.ToList();
            foreach (var field in _fields) field.Schema = this;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        /// <summary>
        /// Always the text of Guid.Empty here, since this stub keeps no application GUID, while
        /// Revit returns the one the schema was built with.
        /// </summary>
        public string ApplicationGUID => Guid.Empty.ToString();
        public string Documentation { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        public bool IsValidObject => true;

        public IList<Field> ListFields() => _fields.ToList();
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        public static Schema Lookup(Guid guid) => Registry.TryGetValue(guid, out var schema) ? schema : null;
        public static IList<Schema> ListSchemas() => Registry.Values.ToList();

        /// <summary>Forgets a schema, as Revit does only when the session ends.</summary>
        public static void EraseSchemaAndAllEntities(Schema schema, bool overrideWriteAccessWithUserPermission)
        {
            // This only drops the schema from this stub's registry and leaves entities already
            // stored on elements in place, unlike Revit, which also erases those entities.
            if (schema != null) Registry.TryRemove(schema.GUID, out _);
        }

        internal static Schema Register(Schema schema)
        {
            if (!Registry.TryAdd(schema.GUID, schema))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID is already registered.");
            return schema;
        }
    }
}
