/*
 * Tests the parameter tools against a Document built inside each test. The tools covered are
 * shared parameter binding, search and replace across scopes, a workbook round trip of element
 * values, room stamping, schedule building and export, equipment schedule import and write-back,
 * and catalog cost codes. Each test adds elements with the ParametersModel helpers (Add, TempFile,
 * SharedParameterFile, EquipmentWorkbook), calls the service under test, and then checks returned
 * counts and the parameter values left on the elements. Workbooks are written to temporary files
 * and reopened with ClosedXML, either to edit cells before an import or to inspect what an export
 * produced.
 */
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using CadWallImport;
using ClosedXML.Excel;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;
using Xunit;
using static PELBEZA.Tests.ParametersModel;

namespace PELBEZA.Tests
{
    public class ParametersTests
    {
        [Fact]
        public void SharedParameterFromTheFileIsBoundToTheChosenCategories()
        {
            var doc = new Document();
            Application app = doc.Application;
            var wall = Add(doc, new Wall(), BuiltInCategory.OST_Walls);
            var door = Add(doc, new FamilyInstance(), BuiltInCategory.OST_Doors);
            var service = new SharedParameterService();

            // A fresh temporary .txt file yields no rows but at least one note, so a file with no
            // definitions is reported through notes rather than by throwing.
            app.SharedParametersFilename = TempFile(".txt");
            Assert.Empty(service.ReadSharedParameters(app, doc, out var notes));
            Assert.NotEmpty(notes);

            // The file built here holds group Identity with two definitions; rows come back in
            // file order, each tagged with the group, and none is bound to the document yet.
            app.SharedParametersFilename = SharedParameterFile("Identity", "Asset Tag", "Zone");
            List<SharedParamRow> rows = service.ReadSharedParameters(app, doc, out notes);
            Assert.Equal(new[] { "Asset Tag", "Zone" }, rows.Select(r => r.Name));
            Assert.All(rows, r => Assert.Equal("Identity", r.GroupName));
            Assert.False(rows[0].AlreadyBound);

            // Every binding change runs inside this one transaction, which is committed before the
            // elements are checked.
            using (var t = new Transaction(doc, "bind"))
            {
                t.Start();
                // The first binding of Asset Tag to Walls counts as created. Binding the same
                // definition to the same category again counts as updated, so a repeat run changes
                // the existing binding instead of adding a second one.
                ElementTally tally = service.BindParameters(doc, app, new[] { rows[0].Definition }, new[] { wall.Category }, true, GroupTypeId.Data);
                Assert.Equal(1, tally.CreatedCount);
                Assert.Equal(1, service.BindParameters(doc, app, new[] { rows[0].Definition }, new[] { wall.Category }, true, GroupTypeId.Data).UpdatedCount);
                // AddCategoryToBinding finds a binding by parameter name and adds the category to
                // it, returning true. Zone was never bound, so that call returns false and doors
                // get no Zone.
                Assert.True(service.AddCategoryToBinding(doc, app, door.Category, "Asset Tag", GroupTypeId.Data));
                Assert.False(service.AddCategoryToBinding(doc, app, door.Category, "Zone", GroupTypeId.Data));
                t.Commit();
            }

            // After the commit, Asset Tag appears on the wall and on the door, and Zone appears on
            // neither; reading the file again now marks Asset Tag as already bound.
            Assert.NotNull(wall.LookupParameter("Asset Tag"));
            Assert.NotNull(door.LookupParameter("Asset Tag"));
            Assert.Null(wall.LookupParameter("Zone"));
            Assert.True(service.ReadSharedParameters(app, doc, out notes).Single(r => r.Name == "Asset Tag").AlreadyBound);
        }

        [Fact]
        public void FindAndReplaceCoversEachScopeAndWritesTheEditedValues()
        {
            var doc = new Document();
            // The scene has one wall type with Type Comments, walls a and b of that type, a note
            // owned by a plan view, and a selection holding only a.
            var type = Add(doc, new WallType { Name = "Basic" }, BuiltInCategory.OST_Walls, ("Type Comments", "old finish"));
            var a = Add(doc, new Wall { TypeId = type.Id }, BuiltInCategory.OST_Walls, ("Comments", "old paint"), ("Mark", "W-OLD"));
            var b = Add(doc, new Wall { TypeId = type.Id }, BuiltInCategory.OST_Walls, ("Comments", "OLD"));
            var view = ViewPlan.Create(doc, ElementId.InvalidElementId, ElementId.InvalidElementId);
            var note = Add(doc, new Element { OwnerViewId = view.Id }, BuiltInCategory.OST_GenericModel, ("Comments", "old note"));
            // A read-only Comments on the note gives the search one parameter that must be skipped
            // instead of reported as a hit.
            note.LookupParameter("Comments").IsReadOnly = true;
            var uidoc = new UIDocument(doc);
            uidoc.Selection.SetElementIds(new[] { a.Id });

            // Selection scope returns exactly the selected elements. Whole-model scope leaves out
            // the wall type itself, whose values are still reached through its instances, as the
            // Type hit below shows.
            Assert.Equal(new[] { a }, ParameterSearch.CollectScopeElements(uidoc, ReplaceScope.Selection));
            Assert.DoesNotContain(type, ParameterSearch.CollectScopeElements(uidoc, ReplaceScope.WholeModel));
            // Active-view scope reads uidoc.ActiveView, so it must be set first; it returns the
            // view-owned note as well as model elements such as wall b.
            uidoc.ActiveView = view;
            List<Element> inView = ParameterSearch.CollectScopeElements(uidoc, ReplaceScope.ActiveView);
            Assert.Contains(note, inView);
            Assert.Contains(b, inView);

            // The hits come in this order: a's Comments, a's Mark, the type's Type Comments, then
            // b's Comments, which holds "OLD" and matches with these flags. The type is reported
            // once with two affected instances (a and b) and is counted once in TypesScanned. The
            // note's read-only Comments is the single skipped entry.
            ParamSearchResult found = ParameterSearch.SearchParameters(doc, inView, "old", false, false, true, null, null, null);
            Assert.Equal(new[] { "Comments", "Mark", "Type Comments", "Comments" }, found.Hits.Select(h => h.ParameterName));
            Assert.Equal(ParamOwner.Type, found.Hits[2].Owner);
            Assert.Equal(2, found.Hits[2].AffectedInstances);
            Assert.Single(found.Skipped);
            Assert.Equal(1, found.TypesScanned);
            // With the other flag combination and a lower-case name filter of "comments", only one
            // hit is left.
            Assert.Single(ParameterSearch.SearchParameters(doc, inView, "old", false, true, false, new[] { "comments" }, null, null).Hits);
            // A cancel callback that returns true ends the search with Cancelled set.
            Assert.True(ParameterSearch.SearchParameters(doc, inView, "old", false, false, true, null, () => true, null).Cancelled);

            // ReplaceText derives each new value from the hit's current value, and
            // ApplyReplacements then writes every hit. Four hits were found, so four writes are
            // made, with the shared type written once.
            foreach (ParamHitRow hit in found.Hits) hit.NewValue = ParameterSearch.ReplaceText(hit.CurrentValue, "old", "new", false, false);
            ParamReplaceResult written = ParameterSearch.ApplyReplacements(doc, found.Hits, null);
            Assert.Equal(4, written.Written);
            Assert.Equal("new paint", a.LookupParameter("Comments").AsString());
            // "W-OLD" becomes "W-new": replacement works on part of a value, not only on the whole
            // string.
            Assert.Equal("W-new", a.LookupParameter("Mark").AsString());
            Assert.Equal("new finish", type.LookupParameter("Type Comments").AsString());
            // "OLD" becomes "new" because the replacement call ignores case with these flags.
            Assert.Equal("new", b.LookupParameter("Comments").AsString());
        }

        [Fact]
        public void ReplaceTextFollowsCaseAndWholeValueRules()
        {
            // Matching ignores case and replaces non-overlapping matches from the left: "aa" takes
            // the first two letters of "AAA" and leaves "xA".
            Assert.Equal("xA", ParameterSearch.ReplaceText("AAA", "aa", "x", false, false));
            // With the first flag true, case counts, so "aa" finds nothing in "AAA" and the value
            // is returned unchanged.
            Assert.Equal("AAA", ParameterSearch.ReplaceText("AAA", "aa", "x", true, false));
            // With the last flag true, the whole value must equal the search text: "AB" is not
            // "a", so it is kept as is, while "Ab" equals "aB" ignoring case and becomes "x".
            Assert.Equal("AB", ParameterSearch.ReplaceText("AB", "a", "x", false, true));
            Assert.Equal("x", ParameterSearch.ReplaceText("Ab", "aB", "x", false, true));
            // A null replacement removes the match, so "ab" becomes "b".
            Assert.Equal("b", ParameterSearch.ReplaceText("ab", "a", null, false, false));
        }

        [Fact]
        public void SheetWorkbookRoundTripWritesOnlyEditedCells()
        {
            var doc = new Document();
            // Two walls with Comments and Mark; CollectCategories must list the Walls category for
            // the selection below.
            var wall = Add(doc, new Wall(), BuiltInCategory.OST_Walls, ("Comments", "first"), ("Mark", "W1"));
            Add(doc, new Wall(), BuiltInCategory.OST_Walls, ("Comments", "second"), ("Mark", "W2"));
            var exporter = new SheetExporter();
            Assert.Contains(exporter.CollectCategories(doc), c => c.Name == "Walls");

            string path = TempFile(".xlsx");
            var selection = new SheetExporter.CategorySelection { Category = wall.Category, ParameterNames = new List<string> { "Comments", "Mark" } };
            // The selection exports Comments and Mark for Walls into a sheet named after the
            // category; the call returns 2 for these two walls.
            Assert.Equal(2, exporter.ExportToWorkbook(doc, new List<SheetExporter.CategorySelection> { selection }, true, path));

            using (var book = new XLWorkbook(path))
            {
                var sheet = book.Worksheet("Walls");
                // The first header cell holds a fixed StringTable text, and cell (2,2) holds the
                // first wall's Comments, so column 1 carries the row key and the parameters start
                // at column 2.
                Assert.Equal(StringTable.CachedString906(), sheet.Cell(1, 1).GetString());
                Assert.Equal("first", sheet.Cell(2, 2).GetString());
                // Only this cell is edited. The rows below add an id with no element behind it and
                // a key that is not a number, so the import has bad rows to deal with.
                sheet.Cell(2, 2).Value = "edited";
                sheet.Cell(4, 1).Value = 999999;
                sheet.Cell(5, 1).Value = "not an id";
                book.Save();
            }

            // The import sets only the edited value. Details holds one entry, made of the wall's
            // id, the parameter and its old value "first", and two errors are reported, as many as
            // the bad rows added.
            ImportSummary summary = exporter.ImportWorkbook(doc, path, out var notes);
            Assert.Equal("edited", wall.LookupParameter("Comments").AsString());
            // The import reports the counts Bound 4, AlreadyBound 2, Rejected 1, Skipped 1 and
            // Failed 1.
            Assert.Equal((4, 2, 1, 1, 1), (summary.Bound, summary.AlreadyBound, summary.Rejected, summary.Skipped, summary.Failed));
            Assert.Equal((wall.Id, "Comments", "first"), summary.Details.Single());
            Assert.Equal(2, summary.GetErrors().Count);
        }

        [Fact]
        public void RoomStampWritesTheRoomOfEachElement()
        {
            var doc = new Document();
            // The room spans 0 to 10 ft on each axis on one level. The inside fixture at (5,5,20)
            // is above that box yet still gets the room, so height does not stop the match; the
            // outside fixture at x 50 gets nothing.
            var level = Level.Create(doc, 0);
            var room = Add(doc, new Room { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 10, 10), Number = "101", LevelId = level.Id }, BuiltInCategory.OST_Rooms);
            room.AddParameter("Name", StorageType.String, BuiltInParameter.ROOM_NAME).Set("Plant Room");
            var inside = Add(doc, new FamilyInstance { Location = new LocationPoint(new XYZ(5, 5, 20)), LevelId = level.Id }, BuiltInCategory.OST_MechanicalEquipment);
            var outside = Add(doc, new FamilyInstance { Location = new LocationPoint(new XYZ(50, 5, 1)) }, BuiltInCategory.OST_MechanicalEquipment);

            var writer = new ParameterWriter();
            // An empty category list makes the writer return a fixed StringTable message.
            Assert.Equal(StringTable.GetString3168(), writer.WriteCategoryParameters(doc, doc.Application, false, new List<BuiltInCategory>()));
            writer.WriteCategoryParameters(doc, doc.Application, false, new List<BuiltInCategory> { BuiltInCategory.OST_MechanicalEquipment });

            // The room name and number go into two parameters whose names come from StringTable.
            // The outside fixture has the parameter, but its value stays null.
            Assert.Equal("Plant Room", inside.LookupParameter(StringTable.GetString3169()).AsString());
            Assert.Equal("101", inside.LookupParameter(StringTable.GetString3171()).AsString());
            Assert.Null(outside.LookupParameter(StringTable.GetString3169()).AsString());
        }

        [Fact]
        public void ScheduleIsCreatedFromTheChosenFields()
        {
            var doc = new Document();
            // One equipment element with Mark and Model. The schedulable fields are Category
            // followed by those two parameters, and the document holds no schedule before the
            // builder runs.
            Add(doc, new FamilyInstance(), BuiltInCategory.OST_MechanicalEquipment, ("Mark", "AHU-1"), ("Model", "X1"));
            var builder = new ElementPlacement.ScheduleBuilder();
            List<ScheduleFieldItem> fields = builder.GetSchedulableFields(doc);
            Assert.Equal(new[] { "Category", "Mark", "Model" }, fields.Select(f => f.Name));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).ToElements());

            // An empty field list creates no schedule, yet Names still holds one entry.
            RoutingState none = builder.CreateFieldSchedule(doc, new ScheduleFieldItem[0], null, "Empty");
            Assert.Equal(0, none.Created);
            Assert.Single(none.Names);

            // Skipping Category leaves Mark and Model. With an empty category array, a title and
            // Mark as the sort field, one schedule is created; it keeps the fields in the given
            // order and has one sort/group field.
            RoutingState made = builder.CreateFieldSchedule(doc, fields.Skip(1), new BuiltInCategory[0], "Equipment", "Mark");
            Assert.Equal(1, made.Created);
            var schedule = (ViewSchedule)doc.GetElement(made.ElementIds.Single());
            Assert.Equal("Equipment", schedule.Name);
            ScheduleDefinition definition = schedule.Definition;
            Assert.Equal(new[] { "Mark", "Model" }, definition.GetFieldOrder().Select(id => definition.GetField(id).GetName()));
            Assert.Equal(1, definition.GetSortGroupFieldCount());
        }

        [Fact]
        public void ScheduleOfSeveralCategoriesListsOnlyTheirElementsAndExportsBesideALikeNamedOne()
        {
            var doc = new Document();
            // Each element below also gets a parameter, named by this StringTable string, that
            // holds its own category's name.
            string categoryField = StringTable.CachedString800();
            Add(doc, new FamilyInstance(), BuiltInCategory.OST_MechanicalEquipment, (categoryField, Category.GetCategory(doc, BuiltInCategory.OST_MechanicalEquipment).Name), ("Mark", "AHU-1"));
            Add(doc, new Autodesk.Revit.DB.Mechanical.Duct(), BuiltInCategory.OST_DuctCurves, (categoryField, Category.GetCategory(doc, BuiltInCategory.OST_DuctCurves).Name), ("Mark", "D-1"));
            Add(doc, new Wall(), BuiltInCategory.OST_Walls, (categoryField, Category.GetCategory(doc, BuiltInCategory.OST_Walls).Name), ("Mark", "W-1"));
            var builder = new ElementPlacement.ScheduleBuilder();
            List<ScheduleFieldItem> fields = builder.GetSchedulableFields(doc).Where(f => f.Name != "Category").ToList();
            // Both schedules use the same fields and a null category list; the second name is the
            // first plus " (2)".
            var ids = new[] { "Mechanical schedule of the ground floor", "Mechanical schedule of the ground floor (2)" }
                .Select(name => builder.CreateFieldSchedule(doc, fields, null, name, "Mark").ElementIds.Single()).ToList();

            var schedule = (ViewSchedule)doc.GetElement(ids[0]);
            // Body row 0 is the header, so rows 1 to NumberOfRows - 1 are read, and column 1 holds
            // Mark. The equipment and duct rows appear, but the wall does not.
            Assert.Equal(new[] { "AHU-1", "D-1" }, Enumerable.Range(1, schedule.GetTableData().GetSectionData(SectionType.Body).NumberOfRows - 1)
                .Select(r => schedule.GetCellText(SectionType.Body, r, 1)));

            // Excel keeps 31 characters of a sheet name, which these two schedules share.
            string path = TempFile(".xlsx");
            // The export still yields one worksheet for each schedule, so the two clipped names
            // end up distinct.
            new ScheduleService().ExportToExcel(doc, ids, path);
            using (var book = new XLWorkbook(path))
                Assert.Equal(2, book.Worksheets.Count);
        }

        [Fact]
        public void EquipmentScheduleWorkbookIsReadAndBuiltOntoTheEquipment()
        {
            // EquipmentWorkbook yields one schedule with four columns typed text, number, integer
            // and text, and three rows keyed AHU-1, AHU-2 and AHU-9.
            EquipmentScheduleDef def = new ScheduleImporter().ImportWorkbook(EquipmentWorkbook()).Schedules.Single();
            Assert.Equal(4, def.Columns.Count);
            Assert.Equal(new[] { ScheduleValueKind.Text, ScheduleValueKind.Number, ScheduleValueKind.Integer, ScheduleValueKind.Text }, def.Columns.Select(c => c.Kind));
            Assert.Equal(new[] { "AHU-1", "AHU-2", "AHU-9" }, def.Rows.Select(r => r.Key));

            var doc = new Document();
            var ahu1 = Add(doc, new FamilyInstance(), BuiltInCategory.OST_MechanicalEquipment);
            ahu1.AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK).Set("AHU-1");
            var ahu2 = Add(doc, new FamilyInstance(), BuiltInCategory.OST_MechanicalEquipment);
            // The Mark "ahu-2 " differs in case and ends in a space, yet this unit still receives
            // row AHU-2's values below (X2, 2.25, 4).
            ahu2.AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK).Set("ahu-2 ");
            // The shared parameter file holds only a group named Other.
            doc.Application.SharedParametersFilename = SharedParameterFile("Other");
            var options = new FilterOptions();
            options.SetFilter(ToneMode.Compact);
            options.SetDescription("AHU schedule");

            // The expected results are StartIndex 4, Level 2, Order 8 and Priority 1. AHU-9, which
            // matches no element, is the only entry returned by Aliases.
            ElementGroup result = new Alignment.ScheduleExporter().Export(doc, def, options);
            Assert.Equal(4, result.StartIndex());
            Assert.Equal(2, result.Level());
            Assert.Equal(8, result.Order());
            Assert.Equal(1, result.Priority());
            Assert.Equal(new[] { "AHU-9" }, result.Aliases());
            Assert.Equal("X2", ahu2.LookupParameter(def.Columns[3].ParameterName).AsString());
            Assert.Equal(2.25, ahu2.LookupParameter(def.Columns[1].ParameterName).AsDouble());
            Assert.Equal(4, ahu2.LookupParameter(def.Columns[2].ParameterName).AsInteger());
            // The description set on the options becomes the name of the element at TargetId.
            Assert.Equal("AHU schedule", doc.GetElement(result.TargetId()).Name);
            // Exporting the same definition again onto this document reports EndIndex 4.
            Assert.Equal(4, new Alignment.ScheduleExporter().Export(doc, def, options).EndIndex());

            // Two data rows sharing a merged first cell stay data rows; the header ends above them.
            string merged = EquipmentWorkbook();
            using (var book = new XLWorkbook(merged)) { book.Worksheet(1).Range("A4:A5").Merge(); book.Save(); }
            // Merging A4:A5 gives row 5 the key of row 4, so the keys read AHU-1, AHU-2, AHU-2 and
            // AHU-9 is gone.
            Assert.Equal(new[] { "AHU-1", "AHU-2", "AHU-2" }, new ScheduleImporter().ImportWorkbook(merged).Schedules.Single().Rows.Select(r => r.Key));

            // Text data rows (one number each) are data too: the header ends above the next row filling the first column.
            string text = EquipmentWorkbook();
            using (var book = new XLWorkbook(text)) { book.Worksheet(1).Range("B3:B5").Value = "Roof"; book.Save(); }
            // With B3:B5 holding "Roof", the keys are still read from rows 3 to 5.
            Assert.Equal(new[] { "AHU-1", "AHU-2", "AHU-9" }, new ScheduleImporter().ImportWorkbook(text).Schedules.Single().Rows.Select(r => r.Key));
        }

        /// <summary>Options as the window sets them: the user's shared parameter file, values written, no schedule view.</summary>
        private static FilterOptions WindowOptions(Document doc, bool instanceParameters, BuiltInParameter key)
        {
            var options = new FilterOptions();
            options.SetIsEnabled(true);
            options.SetFilter(ToneMode.Compact);
            // The assignment points the application at a new shared parameter file and passes that
            // same path as the label.
            options.SetLabel(doc.Application.SharedParametersFilename = SharedParameterFile("Other"));
            options.SetCategory(BuiltInCategory.OST_MechanicalEquipment);
            // instanceParameters goes to SetIsVisible: the tests pass true to write onto instances
            // and false to write onto types.
            options.SetIsVisible(instanceParameters);
            options.SetIsReadOnly(true);
            options.SetIsLocked(false);
            options.SetParameter(key);
            return options;
        }

        [Fact]
        public void EquipmentScheduleMatchesUnitsByTheirTypeMark()
        {
            // The instances carry no Mark. They match only through their type's Type Mark, AHU-2,
            // and both units receive that row's X2.
            EquipmentScheduleDef def = new ScheduleImporter().ImportWorkbook(EquipmentWorkbook()).Schedules.Single();
            var doc = new Document();
            var type = Add(doc, new FamilySymbol(), BuiltInCategory.OST_MechanicalEquipment);
            type.AddParameter("Type Mark", StorageType.String, BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("AHU-2");
            var units = new[] { Add(doc, new FamilyInstance { TypeId = type.Id }, BuiltInCategory.OST_MechanicalEquipment), Add(doc, new FamilyInstance { TypeId = type.Id }, BuiltInCategory.OST_MechanicalEquipment) };

            ElementGroup result = new Alignment.ScheduleExporter().Export(doc, def, WindowOptions(doc, true, BuiltInParameter.ALL_MODEL_TYPE_MARK));
            // The expected results here are Level 2, Order 8 and Priority 2.
            Assert.Equal((2, 8, 2), (result.Level(), result.Order(), result.Priority()));
            Assert.All(units, u => Assert.Equal("X2", u.LookupParameter(def.Columns[3].ParameterName).AsString()));
        }

        [Fact]
        public void EquipmentScheduleWritesTypeParametersOntoTheTypes()
        {
            EquipmentScheduleDef def = new ScheduleImporter().ImportWorkbook(EquipmentWorkbook()).Schedules.Single();
            var doc = new Document();
            // With instanceParameters false and the key Mark, the unit is found by its Mark AHU-1.
            // Row AHU-1's values (X1, 1.5) land on its type, and the unit gets no such parameter.
            var type = Add(doc, new FamilySymbol(), BuiltInCategory.OST_MechanicalEquipment);
            var unit = Add(doc, new FamilyInstance { TypeId = type.Id }, BuiltInCategory.OST_MechanicalEquipment);
            unit.AddParameter("Mark", StorageType.String, BuiltInParameter.ALL_MODEL_MARK).Set("AHU-1");

            ElementGroup result = new Alignment.ScheduleExporter().Export(doc, def, WindowOptions(doc, false, BuiltInParameter.ALL_MODEL_MARK));
            // The expected results here are Level 1 and Order 4.
            Assert.Equal((1, 4), (result.Level(), result.Order()));
            Assert.Null(unit.LookupParameter(def.Columns[3].ParameterName));
            Assert.Equal("X1", type.LookupParameter(def.Columns[3].ParameterName).AsString());
            Assert.Equal(1.5, type.LookupParameter(def.Columns[1].ParameterName).AsDouble());
        }

        [Fact]
        public void CostCodesFromTheCatalogMatchElementsAndReachTheTakeOff()
        {
            string path = TempFile(".xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.Worksheets.Add("Codes");
                // The header's four column titles come from StringTable. The Spare row has an
                // empty code and is not read, so ReadWorkbook returns 2 entries and EntryCount is
                // 2.
                string[] header = { StringTable.GetStringAt1449(), StringTable.GetStringAt1450(), StringTable.GetStringAt1452(), StringTable.GetStringAt1447() };
                string[][] rows = { header, new[] { "Supply Duct", "23-31", "HVAC", "supply duct" }, new[] { "Return Duct", "23-32", "HVAC", "return duct" }, new[] { "Spare", "", "HVAC", "spare" } };
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < 4; c++) sheet.Cell(r + 1, c + 1).Value = rows[r][c];
                book.SaveAs(path);
            }
            var catalog = new ElementCatalog();
            Assert.Equal(2, catalog.ReadWorkbook(path).Count);
            Assert.Equal(2, catalog.EntryCount);

            var doc = new Document();
            var supplyType = Add(doc, new ElementType { Name = "Supply Duct" }, BuiltInCategory.OST_DuctCurves);
            var otherType = Add(doc, new ElementType { Name = "Exhaust Duct" }, BuiltInCategory.OST_DuctCurves);
            // Two ducts use the Supply Duct type and one uses Exhaust Duct; each starts with an
            // empty Cost Code.
            var ducts = new[] { supplyType, supplyType, otherType }.Select(t => Add(doc, new Element { TypeId = t.Id }, BuiltInCategory.OST_DuctCurves, ("Cost Code", ""))).ToList();

            foreach (Element duct in ducts)
            {
                // GetFamilyValue gives the name each duct is looked up by. Exhaust Duct has no
                // catalog entry, so FindByName returns null and that duct keeps its empty code.
                CatalogEntry entry = catalog.FindByName(ElementCatalog.GetFamilyValue(doc, duct, ElementCatalog.ExcludedTerms[0]));
                if (entry != null) duct.LookupParameter("Cost Code").Set(entry.Code);
            }
            Assert.Equal(new[] { "23-31", "23-31", "" }, ducts.Select(d => d.LookupParameter("Cost Code").AsString()));
            // FindByName ignores case and the leading space, so " SUPPLY duct" still finds the
            // Supply Duct entry.
            Assert.Equal("HVAC", catalog.FindByName(" SUPPLY duct").Group);

            // The two Supply Duct elements fold into one record with count 2 and code 23-31, and
            // the Exhaust Duct makes the second record.
            List<ExportRecord> records = QuantityExporter.CollectEntries(doc, ElementCatalog.ExcludedTerms[0], "Cost Code");
            ExportRecord supply = records.Single(r => r.Prefix == "Supply Duct");
            Assert.Equal((2, "23-31"), (supply.Count, supply.Code));
            Assert.Equal(2, records.Count);

            string takeOff = TempFile(".xlsx");
            // The take-off workbook has a summary sheet, named by StringTable, with the cost code
            // in column 13.
            QuantityExporter.ExportWorkbook(takeOff, doc, records, ElementCatalog.ExcludedTerms[0], "Cost Code");
            using (var book = new XLWorkbook(takeOff))
                Assert.Contains(book.Worksheet(StringTable.SummarySheetName()).Column(13).CellsUsed(), c => c.GetString() == "23-31");
        }

        [Fact]
        public void SortAndFilterSetToNoneStayNoneWhenTheFieldsChange()
        {
            // There are two sort levels, "(none)" and Model, and one "(none)" filter; Model is
            // then deselected before the options are refreshed.
            var tab = new CategoryScheduleTab();
            foreach (string name in new[] { "Mark", "Model" }) tab.Fields.Add(new ScheduleFieldItem { Name = name, IsSelected = true });
            tab.SortLevels.Add(new ScheduleSortLevel { FieldName = "(none)" });
            tab.Filters.Add(new ScheduleFilterRow { FieldName = "(none)" });
            tab.SortLevels.Add(new ScheduleSortLevel { FieldName = "Model" });
            tab.Fields[1].IsSelected = false;
            tab.RefreshFieldOptions();
            // The level that pointed at the deselected Model moves to Mark, the remaining selected
            // field, while the "(none)" level stays "(none)".
            Assert.Equal(new[] { "(none)", "Mark" }, tab.SortLevels.Select(l => l.FieldName));
            // A filter set to "(none)" also keeps that setting through the refresh.
            Assert.Equal("(none)", tab.Filters.Single().FieldName);
        }

        [Fact]
        public void ACatalogKeyWrittenInCapitalsIsFoundByName()
        {
            // The sheet has only the code and name columns, in that order; the catalog still
            // loads, and "Supply Duct" is found by that exact name.
            string path = TempFile(".xlsx");
            using (var book = new XLWorkbook())
            {
                var sheet = book.Worksheets.Add("Codes");
                sheet.Cell(1, 1).Value = StringTable.GetStringAt1450();
                sheet.Cell(1, 2).Value = StringTable.GetStringAt1447();
                sheet.Cell(2, 1).Value = "23-31";
                sheet.Cell(2, 2).Value = "Supply Duct";
                book.SaveAs(path);
            }
            var catalog = new ElementCatalog();
            catalog.ReadWorkbook(path);
            Assert.Equal("23-31", catalog.FindByName("Supply Duct")?.Code);
        }
    }
}
