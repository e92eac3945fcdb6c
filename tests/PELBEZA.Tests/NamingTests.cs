/*
 * Tests for the naming tools. They build throwaway Excel workbooks with ClosedXML, read them into
 * schema sets and browser plans, and check segment validation, the static NamingSchemaStore load
 * and unload cycle, rebinding a schema through the exported index, and level, view template and
 * type renaming on an in-memory Document. NamingSchemaStore is used through static members, so
 * every test that loads it also unloads it. In one test the unload sits in a finally block, so a
 * failed assertion still leaves nothing loaded for later tests. No Transaction is opened anywhere
 * here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using CadWallImport;
using ClosedXML.Excel;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class NamingTests
    {
        // A naming-standard sheet: title, the Site/Building/Level header block, the allowed codes
        // below it (column A blank) and an example name in column A.
        /// <summary>A naming-schema workbook: each sheet a Building-Type-Floor schema with its allowed codes.</summary>
        internal static string WriteSchemaWorkbook(params string[] sheets)
        {
            // The file name is fixed, so each workbook relies on the folder from
            // TestEnvironment.NewFolder() to keep it apart from the others.
            string path = Path.Combine(TestEnvironment.NewFolder(), "standard.xlsx");
            using (var wb = new XLWorkbook())
            {
                // With no sheet names given, one "Level Names" sheet is written. Every sheet gets
                // identical content, so whatever target a schema is bound to comes from its sheet
                // name alone.
                foreach (string sheet in sheets.Length == 0 ? new[] { "Level Names" } : sheets)
                {
                    var ws = wb.Worksheets.Add(sheet);
                    ws.Cell(1, 1).Value = "Level naming";
                    // rows[r][c] lands in cell (r + 2, c + 1). The Site block starts in A2,
                    // Building/Type/Floor fill B3:D3, the XX/XXX/X00 pattern row is row 4, and the
                    // codes are B1/FFL/L01 in row 5 and B2/SSL/L02 in row 6.
                    string[][] rows =
                    {
                        new[] { "Site", "S1", "S2", "S3" }, new[] { "Building", "Building", "Type", "Floor" },
                        new[] { "Level", "XX", "XXX", "X00" }, new[] { "", "B1", "FFL", "L01" }, new[] { "", "B2", "SSL", "L02" },
                    };
                    for (int r = 0; r < rows.Length; r++)
                        for (int c = 0; c < 4; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
                    // Row 7 stays empty between the codes and the example. The example is the only
                    // text in the sheet that contains a hyphen.
                    ws.Cell(8, 1).Value = "B1-FFL-L01";
                }
                // SaveAs runs inside the using block, so the file is complete before the workbook
                // is disposed.
                wb.SaveAs(path);
            }
            return path;
        }

        [Fact]
        public void SchemaWorkbookIsReadCheckedKeptAndExportedWithItsBinding()
        {
            string source = WriteSchemaWorkbook();
            NamingSchemaSet set = new NamingSchemaReader().ReadWorkbook(source);
            // For returns the schema bound to a target. Here that is the default "Level Names"
            // sheet.
            NamingSchema schema = set.For(SchemaTarget.Levels);
            Assert.Equal("-", schema.Separator);
            Assert.Equal(new[] { "Building", "Type", "Floor" }, schema.Segments.Select(s => s.Name));
            // Codes from different rows can be mixed: B2 comes from row 6, FFL and L01 from row 5,
            // and the name still gives no problems.
            Assert.Empty(schema.Validate("B2-FFL-L01"));
            // Each call yields exactly one problem: XYZ is no Type code, "B1-FFL" lacks its Floor
            // segment, and the empty name fails as a whole.
            Assert.Single(schema.Validate("B1-XYZ-L01"));
            Assert.Single(schema.Validate("B1-FFL"));
            Assert.Single(schema.Validate(""));

            // On failure TryLoad returns false with a message in error, which becomes the
            // assertion message.
            Assert.True(NamingSchemaStore.TryLoad(source, out string error), error);
            Assert.True(NamingSchemaStore.IsLoaded);
            Assert.Equal(source, NamingSchemaStore.SchemaPath());
            Assert.Equal(3, NamingSchemaStore.GetSchema(SchemaTarget.Levels).SegmentCount);
            // This unload keeps the static store from leaking into the other tests in this class.
            NamingSchemaStore.Unload();
            Assert.False(NamingSchemaStore.IsLoaded);

            // The exported index lists the binding; edited there, it rebinds the schema on import.
            string exported = Path.ChangeExtension(source, ".out.xlsx");
            new NamingWorkbookExporter().ExportToFile(exported, set);
            using (var wb = new XLWorkbook(exported))
            {
                // The index sheet is named by StringTable.GetString2686(). Row 6 holds the only
                // schema, with its key in column A and its target in column E.
                var index = wb.Worksheet(StringTable.GetString2686());
                Assert.Equal(schema.Key, index.Cell(6, 1).GetString());
                Assert.Equal("Levels", index.Cell(6, 5).GetString());
                index.Cell(6, 5).Value = "Views";
                // The original sheet is copied in under its own name, so the import finds the
                // sheet that the rebound schema's SourceSheet refers to.
                new XLWorkbook(source).Worksheet("Level Names").CopyTo(wb, "Level Names");
                wb.Save();
            }
            NamingSchemaSet rebound = new NamingWorkbookExporter().ImportFromFile(exported);
            // Editing the target cell to "Views" is enough to move the schema. After that, nothing
            // is bound to Levels, and For returns null.
            Assert.Equal(SchemaTarget.Views, rebound.Schemas.Single(s => s.SourceSheet == "Level Names").Target);
            Assert.Null(rebound.For(SchemaTarget.Levels));
        }

        [Fact]
        public void UnrecognisedSheetsReadAsUnboundAndClaimNoTool()
        {
            // All three sheets have the same content. Only the "Type Names" sheet gets a target,
            // and "Appendix" and "Notes" come back with SchemaTarget.None.
            NamingSchemaSet read = new NamingSchemaReader().ReadWorkbook(WriteSchemaWorkbook("Type Names", "Appendix", "Notes"));
            // The schema window counts and clash-checks as bound every schema whose target is not None.
            Assert.Equal(new[] { "Type Names" }, read.Schemas.Where(s => s.Target != SchemaTarget.None).Select(s => s.SourceSheet));
        }

        [Fact]
        public void BrowserPlanSheetIsReadBelowItsHeaderWithItsMajorGroups()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "browser.xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("VIEWS");
                ws.Cell(1, 1).Value = "Browser organisation";
                // The title is in row 1 and the header in row 2. The second data row (row 4)
                // leaves Major, Minor and SubMinor Group blank.
                string[][] rows = { new[] { "Major Group", "Minor Group", "SubMinor Group", "Sheet/View Name" },
                    new[] { "10-AR", "Plans", "20-Lighting", "Ground Plan" }, new[] { "", "", "", "Room Names Plan" } };
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < 4; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
                wb.SaveAs(path);
            }
            BrowserPlan plan = new NamingSchemaReader().ReadWorkbook(path).BrowserPlans.Single();
            // The title and header rows produce no rows. The blank Major Group in row 4 takes
            // "10-AR" from the row above.
            Assert.Equal(new[] { ("10-AR", "Ground Plan"), ("10-AR", "Room Names Plan") }, plan.Rows.Select(r => (r.MajorGroup, r.ViewName)));
        }

        [Fact]
        public void FineTuningProposesTypeNamesFromALoadedTypesConvention()
        {
            // A workbook holding only "Type Names" provides the types convention. The finally
            // block unloads it even if an assertion fails.
            Assert.True(NamingSchemaStore.TryLoad(WriteSchemaWorkbook("Type Names"), out string error), error);
            try
            {
                // As the fine-tuning preview builds a type row's proposal (family names unticked).
                NamingSchema schema = NamingHelpers.LoadSchema(false, false, "AR");
                // The false, false, "AR" arguments return the "Type Names" schema, and the call at
                // the end of this try block shows that a true second argument returns null.
                Assert.Equal("Type Names", schema?.SourceSheet);
                var fields = new WallSplitting.ReportSettings { Title = "ORG", Prefix = "OWN", Suffix = "AR", Separator = "DOR", Footer = "Doors",
                    Replacements = NamingHelpers.BuildSegmentMap(schema, "L01-B2-SSL") };
                // Header is filled before ComposeName, in the same order the preview uses.
                fields.Header = NamingHelpers.NormalizeTextWith(schema, "L01-B2-SSL", fields);
                Assert.Equal("B2-SSL-L01", NamingHelpers.ComposeName(schema, fields));
                Assert.Null(NamingHelpers.LoadSchema(false, true, "AR"));
            }
            finally { NamingSchemaStore.Unload(); }
        }

        [Fact]
        public void LevelsGetProposedNamesByElevationAndAreRenamed()
        {
            // ResetTables is static and runs first, so this test starts from the same tables
            // whatever ran before it.
            LevelNamer.ResetTables();
            var doc = new Document();
            Level ground = Level.Create(doc, 0), roof = Level.Create(doc, 13.0), pit = Level.Create(doc, -13.0);
            var namer = new LevelNamer();
            List<LevelNameRow> rows = namer.GetLevelNameRows(doc);
            // Rows come back sorted by elevation, lowest first: -13, 0, 13.
            Assert.Equal(new[] { pit.Id, ground.Id, roof.Id }, rows.Select(r => r.LevelId));

            namer.ApplyParsedNames(rows, "ORG", "B1", "FFL");
            namer.ComputeProposedNames(rows, "ORG");
            // The level below ground and the one at ground level get different floor codes, taken
            // from StringTable. The proposed name is ORG, B1 and FFL followed by the floor code,
            // joined by JoinNameParts.
            Assert.Equal(StringTable.CachedString1895(), rows[0].FloorCode);
            Assert.Equal(StringTable.StringAt610(), rows[1].FloorCode);
            Assert.Equal(LevelNamer.JoinNameParts("ORG", "B1", "FFL", StringTable.StringAt610()), rows[1].ProposedName);
            Assert.StartsWith("OK", rows[1].StatusText);

            // RenameLevels returns how many names it applied and a list of errors. All three
            // levels are renamed.
            var (renamed, errors) = namer.RenameLevels(doc, rows.Select(r => (r.LevelId, r.ProposedName)).ToList());
            Assert.Equal(3, renamed);
            Assert.Empty(errors);
            Assert.Equal(rows[1].ProposedName, ground.Name);

            // Two levels below ground both take the basement code: a duplicate that cannot apply.
            Level.Create(doc, -20.0);
            // A fourth level at -20 joins the one at -13 below ground. After sorting, these two
            // are rows 0 and 1.
            rows = namer.GetLevelNameRows(doc);
            rows.ForEach(r => r.Name = "Level");
            namer.ApplyParsedNames(rows, "ORG", "B1", "FFL");
            namer.ComputeProposedNames(rows, "ORG");
            Assert.StartsWith("DUPLICATE", rows[0].StatusText);
            Assert.StartsWith("DUPLICATE", rows[1].StatusText);
        }

        [Fact]
        public void ViewTemplatesAreListedNamedBySchemaAndRenamed()
        {
            var doc = new Document();
            // The template is an ordinary View with IsTemplate set. The view added next refers to
            // it through ViewTemplateId, which is what UsedBy counts.
            var template = doc.AddElement(new View { Name = "Arch plan 1-100", IsTemplate = true, Scale = 50 });
            doc.AddElement(new View { Name = "Level 1", ViewTemplateId = template.Id, Scale = 50 });
            var service = new ViewTemplateService();
            var row = service.GetTemplateRows(doc).Single();
            Assert.Equal(1, row.UsedBy);
            // "ME" does not occur in "x_AR plan", so "AR" is matched even though it is listed
            // second.
            Assert.Equal("AR", ViewTemplateService.MatchFirstCandidate("x_AR plan", new[] { "ME", "AR" }));

            // The segments are joined in Index order with "_", and each value is looked up in
            // Replacements by segment name: "PBZ" + "_" + "PLAN".
            var schema = new NamingSchema { Separator = "_" };
            schema.Segments.Add(new NamingSegment { Index = 1, Name = "Org" });
            schema.Segments.Add(new NamingSegment { Index = 2, Name = "Use" });
            var ctx = new WallSplitting.ReportSettings();
            ctx.Replacements["Org"] = "PBZ";
            ctx.Replacements["Use"] = "PLAN";
            string proposed = NamingHelpers.ComposeName(schema, ctx);
            Assert.Equal("PBZ_PLAN", proposed);

            // The row's ViewId is the template's own id, so RenameViews renames the template
            // element itself.
            var (renamed, errors) = service.RenameViews(doc, new List<(ElementId, string)> { (row.ViewId, proposed) });
            Assert.Equal(1, renamed);
            Assert.Equal("PBZ_PLAN", template.Name);
        }

        [Fact]
        public void BrowserNamesComeFromThePlanAbbreviationsAndTheLevel()
        {
            var doc = new Document();
            var view = doc.AddElement(new ViewPlan { Name = "Ground Plan", ViewType = ViewType.FloorPlan });
            view.AddParameter("Major Group", StorageType.String).Set("10-AR");
            view.AddParameter("Sub-Minor Group", StorageType.String).Set("20-Lighting");
            // The level name is set through PLAN_VIEW_LEVEL, and the dictionary passed below maps
            // it to "L00".
            view.AddParameter("Level", StorageType.String, BuiltInParameter.PLAN_VIEW_LEVEL).Set("Level 00");

            var plan = new BrowserPlan { SourceSheet = "VIEWS" };
            plan.Abbreviations.Add(new SegmentValue { Code = "LT", Meaning = "Lighting" });
            var resolver = new ViewNameResolver();
            var map = resolver.BuildPlanMappings(plan, out var warnings);
            var item = new ViewItem(view);
            // Trace of the expected name: "10-AR" loses its numeric prefix and gives "AR";
            // "20-Lighting" gives "Lighting", which the abbreviation turns into "LT"; "Level 00"
            // becomes "L00"; the view's own name comes last, all joined with "-".
            resolver.ApplyViewMetadata(new List<ViewItem> { item }, map,
                new Dictionary<string, string> { { "Level 00", "L00" } }, null);
            Assert.Equal("AR-LT-L00-Ground Plan", item.NewName);
            Assert.Equal("Ready", item.StatusText);

            // A null plan produces an empty map and exactly one warning, written to the reused
            // warnings variable.
            Assert.Null(new ViewNameResolver().BuildPlanMappings(null, out warnings).Keys.FirstOrDefault());
            Assert.Single(warnings);
        }

        [Fact]
        public void FineTuneRowsListTheTypesAndRenameThem()
        {
            var doc = new Document();
            var wall = doc.AddElement(new WallType { Name = "Generic 200", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
            // This wall type has no Category, so GetFineTuneRows leaves it out and only the first
            // type is listed.
            doc.AddElement(new WallType { Name = "No category" });
            var catalog = new FineTuneCatalog();
            var row = catalog.GetFineTuneRows(doc).Single();
            Assert.Equal(wall.Id, row.TypeId);
            Assert.Equal("Type", row.RowKind);

            // Id 999 matches no element. That entry becomes the one error, while the valid rename
            // still applies.
            var (applied, errors) = catalog.ApplyTypeNames(doc, new List<(ElementId, string)> { (wall.Id, "WAL_200"), (new ElementId(999), "X") });
            Assert.Equal(1, applied);
            Assert.Single(errors);
            Assert.Equal("WAL_200", wall.Name);
        }

        [Fact]
        public void ComplianceReportRoundTripsStatusesByElementId()
        {
            // A GUID in the file name keeps each run's report apart in the shared temp folder.
            string path = Path.Combine(Path.GetTempPath(), "pelbeza-compliance-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            var rows = new List<SheetWorkbook.ExportRow>
            {
                new SheetWorkbook.ExportRow { ElementId = new ElementId(5), TypeName = "Doors", ActualValue = "D1", ExpectedValue = "D1", IsCompliant = true },
                new SheetWorkbook.ExportRow { ElementId = new ElementId(6), TypeName = "Doors", ActualValue = "x", ExpectedValue = "D2", IsCompliant = true },
                new SheetWorkbook.ExportRow { ElementId = new ElementId(7), TypeName = "", ActualValue = "y", IsCompliant = false },
            };
            new SheetWorkbook().WriteSheets(path, new[] { ("Types", rows) });
            using (var wb = new XLWorkbook(path))
                Assert.Equal(new[] { StringTable.GetCachedString4425(), StringTable.GetCachedString4424(), StringTable.GetCachedString4426() },
                    Enumerable.Range(2, 3).Select(r => wb.Worksheet("Types").Cell(r, 5).GetString()));
            // Reading the file back returns the rows in sheet order, identified by their ElementId
            // values.
            Assert.Equal(new long[] { 5, 6, 7 }, new SheetWorkbook().ReadSheets(path).Select(r => r.ElementId.Value));
        }
    }
}
