// Stand-in for Revit's API (host not available here): the values of one schema's fields, held in memory and attached to an element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>An invalid entity (no schema), as Element.GetEntity returns when nothing is stored.</summary>
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid guid) : this(Schema.Lookup(guid)) { }
        public Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var pair in other._values) _values[pair.Key] = CopyValue(pair.Value);
        }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValidObject => true;
        public bool IsValid() => Schema != null;
        /// <summary>
        /// Always true here, unlike Revit, which grants read or write access only as the schema's
        /// access levels allow the calling add-in.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        public FieldType Get<FieldType>(string fieldName) => Get<FieldType>(RequireField(fieldName));
        public FieldType Get<FieldType>(Field field)
        {
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not valid.");
            if (_values.TryGetValue(field.FieldName, out var value))
                return (FieldType)CopyValue(value);
            return (FieldType)DefaultValue(typeof(FieldType));
        }

        public void Set<FieldType>(string fieldName, FieldType value) => Set(RequireField(fieldName), value);
        public void Set<FieldType>(Field field, FieldType value)
        {
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not valid.");
            if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A field value cannot be null.");
            _values[field.FieldName] = CopyValue(value);
        }

        public void Clear(string fieldName) => _values.Remove(RequireField(fieldName).FieldName);
        public void Clear(Field field) { if (field != null) _values.Remove(field.FieldName); }

        private Field RequireField(string fieldName)
        {
            var field = Schema?.GetField(fieldName);
            if (field == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named '" + fieldName + "'.");
            return field;
        }

        private static object CopyValue(object value)
        {
            if (value == null || value is string) return value;
            var type = value.GetType();
            if (value is IDictionary dictionary && type.IsGenericType)
                return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(type.GetGenericArguments()), dictionary);
            if (value is IList list && !type.IsArray && type.IsGenericType)
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GetGenericArguments()[0]), list);
            if (value is Entity entity) return new Entity(entity);
            return value;
        }

        private static object DefaultValue(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type == typeof(ElementId)) return ElementId.InvalidElementId;
            if (type == typeof(Entity)) return new Entity();
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                var arguments = type.GetGenericArguments();
                if (definition == typeof(IList<>) || definition == typeof(List<>))
                    return Activator.CreateInstance(typeof(List<>).MakeGenericType(arguments));
                if (definition == typeof(IDictionary<,>) || definition == typeof(Dictionary<,>))
                    return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(arguments));
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
