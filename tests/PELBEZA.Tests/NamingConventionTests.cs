/*
 * Tests the type naming workflow: CategoryMapper collects the family and system types of a
 * discipline, maps each one to a CategoryMapping by code, and renames it to a
 * prefix-code-name-suffix form, while TypeItem and SystemTypeItem hold the chosen mapping and
 * compliance state. The first test builds a document with structural and other types and follows
 * mapping, renaming and a failed rename. The second reads a category sheet written with ClosedXML
 * and counts items the way the dashboard scan does.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ClosedXML.Excel;
using ElementPlacement;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class NamingConventionTests
    {
        /// <summary>
        /// Reuses a family of the given name if one exists, otherwise creates one in the category,
        /// so several types can share a family.
        /// </summary>
        private static FamilySymbol AddType(Document doc, BuiltInCategory category, string family, string name)
        {
            Category cat = Category.GetCategory(doc, category);
            Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == family)
                ?? doc.AddElement(new Family { Name = family, FamilyCategory = cat });
            return doc.AddElement(new FamilySymbol { Name = name, Family = fam, Category = cat });
        }

        /// <summary>
        /// A null code gives null, and so does a code that no mapping holds, ignoring case.
        /// </summary>
        private static CategoryMapping Match(IEnumerable<CategoryMapping> mappings, string code) =>
            code == null ? null : mappings.FirstOrDefault(m => string.Equals(m.Code, code, System.StringComparison.OrdinalIgnoreCase));

        [Fact]
        public void NamingConventionCollectsADisciplineMapsItsCodesAndRenames()
        {
            var doc = new Document();
            FamilySymbol column = AddType(doc, BuiltInCategory.OST_StructuralColumns, "Concrete Column", "300x300");
            FamilySymbol other = AddType(doc, BuiltInCategory.OST_StructuralColumns, "Concrete Column", "400x400");
            FamilySymbol door = AddType(doc, BuiltInCategory.OST_Doors, "Single Door", "900");
            var wallType = doc.AddElement(new WallType { Name = "Generic 200", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
            // Both columns are library aluminium: "Metal - Aluminum" is named aluminium, not steel.
            var aluminium = doc.AddElement(new Material { Name = "Metal - Aluminum" });
            // Both column types get the same material, the source of the material segment in their
            // new names.
            foreach (var s in new[] { column, other }) s.AddParameter("Structural Material", StorageType.ElementId).Set(aluminium.Id);

            var mapper = new CategoryMapper();
            const OptionKind structural = OptionKind.Extended;
            var mappings = CategoryMapper.BuildCategoryMappings();
            // Two column types give their one family once; the door family is left out.
            Assert.Equal(new[] { "Concrete Column" }, mapper.GetFamiliesByDiscipline(doc, structural).Select(f => f.Name));
            Assert.Equal(new[] { "300x300", "400x400" }, mapper.GetFamilySymbols(doc, structural).Select(s => s.Name));
            // The wall type is the only system type collected, paired with its string-table kind.
            Assert.Equal((wallType, StringTable.GetString3049()), mapper.GetTypesByDiscipline(doc, structural).Single());
            // A door is no structural category: it is not collected and has no code to map.
            Assert.Null(mapper.GetFamilyCategoryName(door.Family, structural));
            Assert.Null(mapper.GetSymbolCategoryName(door, structural));

            // The lambdas supply the ST prefix and the OWN suffix used in the new name.
            var item = new TypeItem(column, () => "ST", () => "OWN", CategoryMapper.UsesSecondaryDiscipline(structural));
            item.SelectedCategory = Match(mappings, mapper.GetSymbolCategoryName(column, structural));
            Assert.Equal("Structural Columns", item.SelectedCategory.CategoryName);
            var system = new SystemTypeItem(wallType, StringTable.GetString3049(), () => "ST", () => "OWN", true);
            system.SelectedCategory = Match(mappings, mapper.LookupTypeName(system.SystemKind, structural));
            Assert.Equal("Walls", system.SelectedCategory.CategoryName);

            ElementNotice renamed = mapper.RenameType(doc, item);
            Assert.True(renamed.Visible);
            Assert.StartsWith("ST-" + item.SelectedCategory.Code + "-", column.Name);
            // The ALM segment comes from the aluminium structural material set above.
            Assert.Contains("-ALM-", column.Name);
            Assert.Equal(column.Name, renamed.Items.Single().Item2);
            Assert.True(mapper.RenameSystemType(doc, system).Visible);
            // The system type receives its NewName after SanitizeName.
            Assert.Equal(CategoryMapper.SanitizeName(system.NewName), wallType.Name);

            // A rename to a name another type of the family holds fails into a hidden notice.
            var clash = new TypeItem(other, () => "ST", () => "OWN", true);
            // Gives the second column the same mapping as the renamed first one.
            clash.SelectedCategory = item.SelectedCategory;
            ElementNotice failed = mapper.RenameType(doc, clash);
            Assert.False(failed.Visible);
            Assert.False(string.IsNullOrEmpty(failed.Label));
            // The failed rename leaves the type's name as it was.
            Assert.Equal("400x400", other.Name);
        }

        [Fact]
        public void DashboardCountsCompliantRenameAndUnmappedItemsAgainstASheet()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "categories.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Categories");
                ws.Cell(1, 1).Value = StringTable.CachedString801();
                ws.Cell(1, 2).Value = StringTable.CachedString804();
                // The one mapping row links the Mechanical Equipment category to the code ME.
                ws.Cell(2, 1).Value = "Mechanical Equipment";
                ws.Cell(2, 2).Value = "ME";
                wb.SaveAs(path);
            }
            var mappings = new CategoryMappingReader().ReadCategoryMappings(path, out var warnings);
            Assert.Empty(warnings);

            var doc = new Document();
            // This name already has the HV-ME-name-OWN form that a rename produces.
            AddType(doc, BuiltInCategory.OST_MechanicalEquipment, "Pump", "HV-ME-Pump 50-OWN");
            AddType(doc, BuiltInCategory.OST_MechanicalEquipment, "Pump", "Pump 80");
            AddType(doc, BuiltInCategory.OST_PlumbingFixtures, "Basin", "Basin 600");
            AddType(doc, BuiltInCategory.OST_LightingFixtures, "Downlight", "DL 100");
            doc.AddElement(new PipeType { Name = "Steel", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });

            // The dashboard's scan: mechanical types, each mapped by its category code, then counted.
            var mapper = new CategoryMapper();
            var types = mapper.GetFamilySymbols(doc, OptionKind.Standard).Select(s => new TypeItem(s, () => "HV", () => "OWN")).ToList();
            var systems = mapper.GetTypesByDiscipline(doc, OptionKind.Standard).Select(p => new SystemTypeItem(p.Item1, p.Item2, () => "HV", () => "OWN")).ToList();
            types.ForEach(t => t.SelectedCategory = Match(mappings, mapper.GetSymbolCategoryName(t.RevitType, OptionKind.Standard)));
            systems.ForEach(s => s.SelectedCategory = Match(mappings, mapper.LookupTypeName(s.SystemKind, OptionKind.Standard)));

            Assert.Equal(3, types.Count);
            Assert.Equal(StringTable.GetString3054(), systems.Single().SystemKind);
            int compliant = types.Count(t => t.IsQaCompliant) + systems.Count(s => s.IsQaCompliant);
            int needs = types.Count(t => t.IsMapped && !t.IsQaCompliant) + systems.Count(s => s.IsMapped && !s.IsQaCompliant);
            int unmapped = types.Count(t => !t.IsMapped) + systems.Count(s => !s.IsMapped);
            // One compliant (the already-named pump), one needing a rename (Pump 80), and two
            // unmapped: the remaining type and the one system type, neither of which has a
            // matching row.
            Assert.Equal((1, 1, 2), (compliant, needs, unmapped));
            // The new name is built as prefix, code, original name and suffix: HV, ME, Pump 80 and
            // OWN.
            Assert.Equal("HV-ME-Pump 80-OWN", types.Single(t => t.OriginalName == "Pump 80").NewName);
        }
    }
}
