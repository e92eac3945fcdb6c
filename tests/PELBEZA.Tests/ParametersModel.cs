/*
 * Builds in-memory Revit elements and throwaway files for the parameter tests: categorised
 * elements carrying text parameters, an equipment schedule workbook and a shared parameter file.
 * Each file gets a fresh GUID name under TestEnvironment.Root, so separate calls do not reuse a
 * path.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace PELBEZA.Tests
{
    /// <summary>In-memory models and files for the parameter tests.</summary>
    internal static class ParametersModel
    {
        /// <summary>
        /// The category is set, the element added to the document, and each name/value pair becomes
        /// a String parameter. The element is returned with the caller's type T, so it can be used
        /// inline.
        /// </summary>
        public static T Add<T>(Document doc, T element, BuiltInCategory category, params (string Name, string Value)[] texts) where T : Element
        {
            element.Category = Category.GetCategory(doc, category);
            doc.AddElement(element);
            foreach (var (name, value) in texts) element.AddParameter(name, StorageType.String).Set(value);
            return element;
        }

        public static string TempFile(string extension) => Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + extension);

        /// <summary>A manufacturer's equipment schedule workbook: a title row, a header and three units (AHU-1, AHU-2, AHU-9).</summary>
        public static string EquipmentWorkbook()
        {
            string path = TempFile(".xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.Worksheets.Add("AHU");
                sheet.Cell(1, 1).Value = "Air handling units";
                // Written from row 2: the header is in row 2 and the units in rows 3–5. Every
                // cell, numbers included, is assigned as a string.
                string[][] cells = { new[] { "Tag", "Airflow", "Fans", "Model" }, new[] { "AHU-1", "1.5", "2", "X1" }, new[] { "AHU-2", "2.25", "4", "X2" }, new[] { "AHU-9", "3", "1", "X9" } };
                for (int r = 0; r < cells.Length; r++)
                    for (int c = 0; c < 4; c++) sheet.Cell(r + 2, c + 1).Value = cells[r][c];
                book.SaveAs(path);
            }
            return path;
        }

        /// <summary>A shared parameter file with one group holding the given text parameters.</summary>
        public static string SharedParameterFile(string group, params string[] names)
        {
            string path = TempFile(".txt");
            // Tab-separated text in the shared parameter file layout: META and GROUP sections,
            // with one group whose ID is 1.
            string text = "*META\tVERSION\tMINVERSION\nMETA\t2\t1\n*GROUP\tID\tNAME\nGROUP\t1\t" + group + "\n";
            // Each PARAM line gets a new GUID, the TEXT type and group 1. Calling with no names
            // gives a file with the group but no parameters.
            foreach (string name in names) text += "PARAM\t" + Guid.NewGuid() + "\t" + name + "\tTEXT\t\t1\t1\t\t1\t0\n";
            File.WriteAllText(path, text);
            return path;
        }
    }
}
