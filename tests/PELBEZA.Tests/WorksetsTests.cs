/*
 * Exercises the workset tools against an in-memory workshared Document. A workbook maps categories
 * to target worksets; it is imported, read against the model, planned, applied, saved into the
 * document and exported again. Package worksets are created, then found again as existing or
 * renamed, and a duct is planned onto one of them. A cleanup deletes the ticked, deletable
 * worksets and moves their elements to a chosen workset. Each fact builds its own document, so no
 * state passes between them.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ClosedXML.Excel;
using PELBEZA.Models;
using Updater;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class WorksetsTests
    {
        /// <summary>
        /// The map, creator and cleaner all refuse a non-workshared document, as the plain new
        /// Document() cases below show.
        /// </summary>
        private static Document Workshared() => new Document("Tower") { IsWorkshared = true };

        /// <summary>
        /// The category is set before the element is added, so later planning finds it under that
        /// category. The same element is returned, so a fact can read its WorksetId after a move.
        /// </summary>
        private static T On<T>(Document doc, T element, BuiltInCategory category, Workset ws) where T : Element
        {
            element.Category = Category.GetCategory(doc, category);
            doc.AddElement(element).WorksetId = ws.Id;
            return element;
        }

        [Fact]
        public void WorkbookMapIsPlannedAndAppliedThenSavedExportedAndReadBack()
        {
            var doc = Workshared();
            var table = doc.GetWorksetTable();
            var first = table.GetWorkset(table.GetActiveWorksetId());
            // The sheet targets " arch ", but the stray wall still moves to "Arch". Target
            // matching therefore ignores the padding and the letter case.
            var arch = table.Add("Arch", WorksetKind.UserWorkset);
            // The stray wall is to be moved and the placed one is already right. The floor points
            // at a missing workset and the ceiling has no sheet row. That gives the (1, 1, 1, 1)
            // plan below.
            var stray = On(doc, new Wall(), BuiltInCategory.OST_Walls, first);
            var placed = On(doc, new Wall(), BuiltInCategory.OST_Walls, arch);
            var floor = On(doc, new Floor(), BuiltInCategory.OST_Floors, first);
            On(doc, new Ceiling(), BuiltInCategory.OST_Ceilings, first);
            // Sheet keys use the category names read back from the model, so they match whatever
            // GetCategory assigns.
            string walls = stray.Category.Name, floors = floor.Category.Name;

            string path = Path.Combine(TestEnvironment.NewFolder(), "map.xlsx");
            using (var book = new XLWorkbook())
            {
                // The sheet name and headings come from LicenseStrings so they equal what Import
                // expects. A workbook without them makes Import throw, as the second fact checks.
                var sheet = book.Worksheets.Add(LicenseStrings.ajQ());
                sheet.Cell(1, 1).Value = LicenseStrings.ajs();
                sheet.Cell(1, 2).Value = LicenseStrings.EM();
                sheet.Cell(1, 3).Value = LicenseStrings.ajT();
                sheet.Cell(2, 1).Value = LicenseStrings.hk(); sheet.Cell(2, 2).Value = walls; sheet.Cell(2, 3).Value = " arch ";
                sheet.Cell(3, 1).Value = LicenseStrings.hk(); sheet.Cell(3, 2).Value = floors; sheet.Cell(3, 3).Value = "Nowhere";
                book.SaveAs(path);
            }

            // The sheet has two entries but three rows come back, matching the three categories
            // placed in the model.
            var rows = WorksetMapService.Read(doc, WorksetMapService.Import(path), out string notice);
            Assert.Null(notice);
            Assert.Equal(3, rows.Count);
            // Plan checks each row's target against Worksets(doc). Targets it cannot find are
            // counted in UnknownTargets and named in UnknownWorksets.
            var plan = WorksetMapService.Plan(rows, WorksetMapService.Worksets(doc));
            Assert.Equal((1, 1, 1, 1), (plan.Movable, plan.AlreadyRight, plan.UnknownTargets, plan.Unmapped));
            Assert.Equal(new[] { "Nowhere" }, plan.UnknownWorksets);

            // Only the stray wall moves. The floor stays on the first workset because "Nowhere"
            // names no workset.
            var result = WorksetMapService.Apply(doc, plan.ByTarget);
            Assert.Equal((1, 0, false), (result.Moved, result.NotMoved(), result.RolledBack));
            Assert.Equal(arch.Id, stray.WorksetId);
            Assert.Equal(first.Id, floor.WorksetId);
            Assert.Equal(arch.Id, placed.WorksetId);

            // If Save fails, the error text becomes the assertion message.
            Assert.True(WorksetMapService.Save(doc, rows, out string error), error);
            // Saved targets keep the spelling read from the sheet, trimmed: " arch " is stored as
            // "arch", not "Arch".
            var saved = WorksetMapService.Definitions(doc);
            Assert.Equal(new[] { "Nowhere", "arch" }, saved.Select(e => e.Target));   // kept in kind and key order
            var again = WorksetMapService.Read(doc, saved, out _);
            // After the apply, the saved map asks for no further moves, so applying it again
            // changes nothing.
            Assert.Equal(0, WorksetMapService.Plan(again, WorksetMapService.Worksets(doc)).Movable);

            string export = Path.Combine(TestEnvironment.NewFolder(), "export.xlsx");
            // The workset names are written to a second sheet below its heading row, and the map
            // rows keep their lowercase target.
            WorksetMapService.Export(again, new[] { "Arch" }, export);
            Assert.Equal("arch", WorksetMapService.Import(export).Single(e => e.Key == walls).Target);
            using (var book = new XLWorkbook(export))
                Assert.Equal("Arch", book.Worksheet(LicenseStrings.Qz()).Cell(2, 1).GetString());
        }

        [Fact]
        public void MapNeedsAWorksharedModelAndAWorkbookWithItsHeadings()
        {
            // A non-workshared model gives an empty result and a notice, even with null entries,
            // because that check comes first.
            Assert.Empty(WorksetMapService.Read(new Document(), null, out string notice));
            Assert.Equal(LicenseStrings.qj(), notice);

            string path = Path.Combine(TestEnvironment.NewFolder(), "bad.xlsx");
            using (var book = new XLWorkbook())
            {
                // A workbook without the expected sheet makes Import throw instead of returning no
                // entries.
                book.Worksheets.Add("Other").Cell(1, 1).Value = LicenseStrings.EM();
                book.SaveAs(path);
            }
            Assert.Throws<InvalidDataException>(() => WorksetMapService.Import(path));
        }

        [Fact]
        public void PackageWorksetsAreCreatedOnceThenDuctsArePlannedOntoThemAndMoved()
        {
            var doc = Workshared();
            var creator = new WorksetCreator();
            var hvac = PackageCatalog.BuiltInPackages().Single(p => p.Package == MechanicalPackage.Hvac);
            var defs = hvac.Worksets.Take(4).ToList();   // the stand-in names of the rest differ only in case

            // Names are built by joining "ORG", "ME" and each description. The false flag leaves
            // existing worksets unrenamed, and the error stays null on success.
            var results = creator.CreateWorksets(doc, defs, "ORG", "ME", hvac.Title, false, out string error);
            Assert.Null(error);
            Assert.All(results, r => Assert.Equal(WorksetCreator.WorksetStatus.Created, r.Status));
            var ids = creator.GetWorksetIdsByName(doc);
            // The expected name is built separately, so the name-to-id map confirms the naming
            // rule.
            string ductsName = WorksetCreator.JoinNonEmptyParts("ORG", "ME", defs[0].Description);
            Assert.Equal(results[0].WorksetId, ids[ductsName]);

            // Repeating a definition finds the existing workset and returns its id instead of
            // adding a duplicate.
            var twice = creator.CreateWorksets(doc, defs.Take(1).ToList(), "ORG", "ME", hvac.Title, false, out _);
            Assert.Equal((WorksetCreator.WorksetStatus.Existing, ids[ductsName]), (twice[0].Status, twice[0].WorksetId));
            // With the flag set, the existing workset is renamed instead. Planning must then use
            // renamed[0].WorksetName, not ductsName.
            var renamed = creator.CreateWorksets(doc, defs.Take(1).ToList(), "ORG", "ME", hvac.Title, true, out _);
            Assert.Equal(WorksetCreator.WorksetStatus.Renamed, renamed[0].Status);
            Assert.NotEqual(ductsName, renamed[0].WorksetName);

            creator.CreateWorksets(new Document(), defs, "ORG", "ME", hvac.Title, false, out error);
            Assert.Equal(LicenseStrings.qj(), error);

            // The window plans with the name each row holds: the qualified one Create wrote on it, else NameFor.
            var table = doc.GetWorksetTable();
            var duct = On(doc, new Duct(), BuiltInCategory.OST_DuctCurves, table.GetWorkset(table.GetActiveWorksetId()));
            var planner = new WorksetPlanner();
            // Both lookup maps are taken after the rename, so they hold the new name the selector
            // returns for defs[0].
            var (rows, summary) = planner.PlanAssignments(doc, defs,
                d => d == defs[0] ? renamed[0].WorksetName : WorksetCreator.JoinNonEmptyParts("ORG", "ME", d.Description),
                creator.GetWorksetNamesById(doc), creator.GetWorksetIdsByName(doc));
            Assert.Equal(1, summary.Matched);
            Assert.Equal(renamed[0].WorksetName, rows.Single().TargetWorkset);
            // BuildReport performs the move and returns the counts, along with warning and refusal
            // lists.
            var (moved, warnings, refused) = planner.BuildReport(doc, rows);
            Assert.Equal((1, 0, 0), (moved, warnings.Count, refused.Count));
            // The creator's result holds the id as an int, so it is compared with IntegerValue.
            Assert.Equal(renamed[0].WorksetId, duct.WorksetId.IntegerValue);
        }

        [Fact]
        public void CleanupListsEmptyWorksetsTickedAndDeletesThemMovingWhatTheyHoldButNotThoseOthersHold()
        {
            var doc = Workshared();
            var table = doc.GetWorksetTable();
            var kept = table.GetWorkset(table.GetActiveWorksetId());
            var leftovers = table.Add("Leftovers", WorksetKind.UserWorkset);
            var empty = table.Add("Old empty", WorksetKind.UserWorkset);
            var full = table.Add("Old full", WorksetKind.UserWorkset);
            var held = table.Add("Held", WorksetKind.UserWorkset);
            // A workset owned by another user reports CanDelete as false and survives the cleanup.
            held.Owner = "someone else";
            var ducts = Enumerable.Range(0, 3).Select(_ => On(doc, new Duct(), BuiltInCategory.OST_DuctCurves, full)).ToList();

            // Worksets named in the second argument are left out of the list.
            var rows = WorksetCleaner.GetWorksetRows(doc, new[] { kept.Name, leftovers.Name });
            Assert.Equal(new[] { "Old full", "Held", "Old empty" }, rows.Select(r => r.Name));
            // A workset that holds elements starts unticked and shows its element count with a
            // suffix. An empty one starts ticked.
            Assert.Equal((false, "3" + PELBEZA.Resources.Strings.Worksets_StatusSuffixElements), (rows[0].IsSelected, rows[0].Status));
            Assert.False(rows[1].CanDelete);
            Assert.True(rows[2].IsSelected);

            rows[0].IsSelected = true;   // ticked by hand in the cleanup window
            // Elements on deleted worksets move to the workset whose integer id is passed here.
            var done = WorksetCleaner.DeleteWorksets(doc, rows, leftovers.Id.IntegerValue);
            // Two worksets are deleted, "Old full" and "Old empty", and all three ducts are moved.
            Assert.Equal((2, 3), (done.DeletedCount, done.ElementCount));
            var left = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Select(w => w.Name);
            Assert.Equal(new[] { kept.Name, "Leftovers", "Held" }, left);
            // The null-conditional makes a deleted duct fail the comparison instead of throwing.
            Assert.All(ducts, d => Assert.Equal(leftovers.Id, doc.GetElement(d.Id)?.WorksetId));
        }
    }
}
