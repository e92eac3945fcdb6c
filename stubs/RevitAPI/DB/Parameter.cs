// Stand-in for Revit's API (host not available here): a parameter of an element that keeps its value in memory.
using System;

namespace Autodesk.Revit.DB
{
    public class Parameter
    {
        private object _value;

        /// <summary>Stand-in only: a parameter on an element, as a test builds it.</summary>
        public Parameter(Element element, Definition definition, StorageType storageType)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public Guid GUID { get; set; }
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public bool HasValue => _value != null;
        public bool UserModifiable => !IsReadOnly;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => _value is double d ? d : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                case StorageType.Double: return HasValue ? AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
                case StorageType.Integer: return HasValue ? AsInteger().ToString() : null;
                case StorageType.ElementId:
                    var id = AsElementId();
                    return Element?.Document?.GetElement(id)?.Name ?? (HasValue ? id.ToString() : null);
                default: return AsString();
            }
        }

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType kind, object value)
        {
            if (IsReadOnly || kind != StorageType) return false;
            _value = value;
            return true;
        }
        /// <summary>Stand-in only: a copy of this parameter, with its value, on another element.</summary>
        internal Parameter CopyFor(Element owner) => new Parameter(owner, Definition, StorageType) { IsReadOnly = IsReadOnly, GUID = GUID, Id = Id, _value = _value };
        public ForgeTypeId GetUnitTypeId() => DisplayUnitTypeId ?? Autodesk.Revit.DB.UnitTypeId.Feet;
        /// <summary>Stand-in only: the unit a double value is shown in.</summary>
        public ForgeTypeId DisplayUnitTypeId { get; set; }
    
        /// <summary>Sets the value from its text (numbers in invariant form); false when the text does not fit the storage type.</summary>
        public bool SetValueString(string valueString)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            switch (StorageType)
            {
                case StorageType.String: return Set(valueString);
                case StorageType.Double: return double.TryParse(valueString, System.Globalization.NumberStyles.Float, culture, out double d) && Set(d);
                case StorageType.Integer: return int.TryParse(valueString, System.Globalization.NumberStyles.Integer, culture, out int i) && Set(i);
                default: return false;
            }
        }
}
}
