using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ElementPlacement
{
    /// <summary>
    /// Copies the writable instance parameter values of one family instance onto another (a
    /// re-created insert) and lists the ones that did not take.
    /// </summary>
    public static class ParameterCopier
    {
        public sealed class ParameterValue
        {
            public string Name;
            public StorageType StorageType;
            public object Value;
        }

        public sealed class CopyResult
        {
            public readonly List<ParameterValue> Values = new List<ParameterValue>();
        }

        public static CopyResult CopyParameters(FamilyInstance source, FamilyInstance target)
        {
            CopyResult result = new CopyResult();
            foreach (Parameter parameter in source.Parameters)
            {
                if (parameter == null || parameter.Definition == null || parameter.IsReadOnly || !parameter.HasValue) continue;
                Parameter destination = target.LookupParameter(parameter.Definition.Name);
                if (destination == null || destination.IsReadOnly || destination.StorageType != parameter.StorageType) continue;
                object value = ValueOf(parameter);
                try { SetValue(destination, value); } catch { }
                result.Values.Add(new ParameterValue { Name = parameter.Definition.Name, StorageType = parameter.StorageType, Value = value });
            }
            return result;
        }

        /// <summary>Names of the copied values that the target does not hold.</summary>
        public static List<string> FindMismatches(FamilyInstance target, CopyResult copy)
        {
            List<string> names = new List<string>();
            foreach (ParameterValue value in copy.Values)
            {
                Parameter parameter = target.LookupParameter(value.Name);
                if (parameter == null || !Equals(ValueOf(parameter), value.Value)) names.Add(value.Name);
            }
            return names;
        }

        /// <summary>Of the given names, those whose values still differ between the two instances.</summary>
        public static List<string> CompareNamedParameters(FamilyInstance source, FamilyInstance target, List<string> names)
        {
            List<string> differing = new List<string>();
            foreach (string name in names)
            {
                Parameter first = source.LookupParameter(name), second = target.LookupParameter(name);
                if (first == null || second == null || !Equals(ValueOf(first), ValueOf(second))) differing.Add(name);
            }
            return differing;
        }

        private static object ValueOf(Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.Double: return parameter.AsDouble();
                case StorageType.Integer: return parameter.AsInteger();
                case StorageType.ElementId: return parameter.AsElementId();
                default: return parameter.AsString();
            }
        }

        private static void SetValue(Parameter parameter, object value)
        {
            if (value is double number) parameter.Set(number);
            else if (value is int integer) parameter.Set(integer);
            else if (value is ElementId id) parameter.Set(id);
            else parameter.Set(value as string);
        }
    }
}
