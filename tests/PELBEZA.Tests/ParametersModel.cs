using System;
using System.IO;
using Autodesk.Revit.DB;

namespace PELBEZA.Tests
{
    /// <summary>In-memory models and files for the parameters part's tests.</summary>
    internal static class ParametersModel
    {
        public static T Add<T>(Document doc, T element, BuiltInCategory category, params (string Name, string Value)[] texts) where T : Element
        {
            element.Category = Category.GetCategory(doc, category);
            doc.AddElement(element);
            foreach (var (name, value) in texts) element.AddParameter(name, StorageType.String).Set(value);
            return element;
        }

        public static string TempFile(string extension) => Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + extension);

        /// <summary>A shared parameter file with one group holding the given text parameters.</summary>
        public static string SharedParameterFile(string group, params string[] names)
        {
            string path = TempFile(".txt");
            string text = "*META\tVERSION\tMINVERSION\nMETA\t2\t1\n*GROUP\tID\tNAME\nGROUP\t1\t" + group + "\n";
            foreach (string name in names) text += "PARAM\t" + Guid.NewGuid() + "\t" + name + "\tTEXT\t\t1\t1\t\t1\t0\n";
            File.WriteAllText(path, text);
            return path;
        }
    }
}
