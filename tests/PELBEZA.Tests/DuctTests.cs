/*
 * Checks the duct measurements and the tools that use them. DuctMetrics gives the shape, the free
 * surface area with connector openings removed, the largest size, the connected elements and the
 * system name. SectionTable reads per-gauge unit weights from a workbook. ScheduleBuilder creates,
 * numbers and replaces schedules. SharedParameterService binds area parameters first to Ducts and
 * then to Duct Fittings. The tests build their models with DuctTestModel and reckon expected areas
 * by hand from the extruded sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ClosedXML.Excel;
using PELBEZA.Models;
using WallSplitting;
using Xunit;
using static PELBEZA.Tests.DuctTestModel;

namespace PELBEZA.Tests
{
    public class DuctTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own DuctMetrics.
        /// </summary>
        private readonly DuctMetrics _metrics = new DuctMetrics();

        [Fact]
        public void WeightsComeFromTheDuctWallAreaOfEachShapeTimesTheUnitWeightOfItsGauge()
        {
            var doc = new Document();
            var round = Duct(doc, ConnectorProfileType.Round, 1, 1, 10);
            var rect = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            var oval = Duct(doc, ConnectorProfileType.Oval, 2, 1, 10);
            var box = doc.AddElement(new FamilyInstance { Name = "Plenum", ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, XYZ.Zero, 1, 1, 1) });

            // The plenum is a FamilyInstance with no duct type or connectors, so its shape is
            // Unknown.
            Assert.Equal(new[] { DuctShapeKind.Round, DuctShapeKind.Rectangular, DuctShapeKind.Oval, DuctShapeKind.Unknown },
                new Element[] { round, rect, oval, box }.Select(_metrics.GetShapeKind));

            // The solid's faces less both end openings leave the duct wall: perimeter times length.
            // An oval opening is counted as its width times height.
            var r = _metrics.ComputeFreeArea(round);
            // A round duct of diameter 1 and length 10 has a wall of π × 1 × 10. The tolerance
            // allows for the arc geometry.
            Assert.Equal(10 * Math.PI, r.FreeArea, 0.01);
            // MaxSize is in feet, here the 1 ft diameter.
            Assert.Equal(1, r.MaxSize, 9);
            // A 2 by 1 rectangle has a perimeter of 6, and 6 × 10 gives 60.
            Assert.Equal(60, _metrics.ComputeFreeArea(rect).FreeArea, 6);
            // The larger side is 2 ft, and 2 × 304.8 gives 609.6 mm.
            Assert.Equal(609.6, _metrics.GetMaxSizeMm(rect), 6);
            // The true area of one oval end is the 1 by 1 middle plus two half-circles of diameter
            // 1, that is 1 + π/4. The removed opening counts as w × h = 2 per end, so the expected
            // area is the wall plus two true ends minus 2 × 2.
            double ovalCap = 1 * 1 + Math.PI / 4;
            Assert.Equal(10 * (2 + Math.PI) + 2 * ovalCap - 2 * 2, _metrics.ComputeFreeArea(oval).FreeArea, 0.01);
            // No connectors: the whole surface counts and there is no size to look up.
            var b = _metrics.ComputeFreeArea(box);
            // A unit cube with no connectors keeps all six faces.
            Assert.Equal(6, b.FreeArea, 6);
            Assert.Equal(0, b.MaxSize);

            // Unit weights per gauge (kg/m²) come from the value sheets of the weight workbook.
            string path = Path.Combine(TestEnvironment.NewFolder(), "weights.xlsx");
            // The first sheet holds gauge 24 at 5.0 and a row whose gauge is "x". The second holds
            // gauge 24 at 4.5 under a header that has only its first cell filled.
            using (var wb = new XLWorkbook())
            {
                var gv = wb.AddWorksheet(StringTable.GetStringAt1494());
                gv.Cell(1, 1).Value = "Gauge"; gv.Cell(1, 2).Value = "kg/m2";
                gv.Cell(2, 1).Value = 24; gv.Cell(2, 2).Value = 5.0;
                gv.Cell(3, 1).Value = "x"; gv.Cell(3, 2).Value = 9.0;
                var bs = wb.AddWorksheet(StringTable.GetStringAt1495());
                bs.Cell(1, 1).Value = "Gauge"; bs.Cell(2, 1).Value = 24; bs.Cell(2, 2).Value = 4.5;
                wb.SaveAs(path);
            }
            var table = new SectionTable();
            table.Load(path, out var problems);
            // GetLimit(true, …) reads from the first sheet and GetLimit(false, …) from the second.
            Assert.Equal(5.0, table.GetLimit(true, 24));
            Assert.Equal(4.5, table.GetLimit(false, 24));
            // A gauge that is not in the sheet gives null rather than zero.
            Assert.Null(table.GetLimit(true, 22));
            // Without a gauge sheet there is nothing to look a gauge up in.
            Assert.False(table.HasData);
            // Load reports exactly one problem for this workbook.
            Assert.Single(problems);
            // Without data, the section lookup returns null.
            Assert.Null(table.LookupSection(304.8, "Low"));
            // A comma-decimal machine reads the number cells as the same numbers.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The culture is changed only for this load and is put back in the finally block, so
            // later tests are not affected.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { var local = new SectionTable(); local.Load(path, out _); Assert.Equal(4.5, local.GetLimit(false, 24)); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

            // 5.0 kg/m² × 60 ft² × 0.092903 m²/ft² = 5 × 5.57418 = 27.8709 kg.
            double kg = table.GetLimit(true, 24).Value * _metrics.ComputeFreeArea(rect).FreeArea * 0.092903;
            Assert.Equal(27.8709, kg, 4);
        }

        [Fact]
        public void InsulationAreaIsTheWholeOuterSurfaceOfTheExistingInsulation()
        {
            var doc = new Document();
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            // The system name is set on the duct itself, so ResolveName can answer without
            // searching the network.
            duct.AddParameter("System Name", StorageType.String, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set("SA-1");
            var insType = doc.AddElement(new DuctInsulationType { Name = "Wrap" });
            // Insulation 0.25 thick around a 2 by 1 duct gives the 2.5 by 1.5 outer section used
            // on the next line.
            var ins = DuctInsulation.Create(doc, duct.Id, insType.Id, 0.25);
            ins.ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, XYZ.Zero, 2.5, 1.5, 10);

            // The one insulation hosted by the duct is found from the duct's id.
            Assert.Equal(ins.Id, InsulationLiningBase.GetInsulationIds(doc, duct.Id).Single());
            Assert.Equal(DuctShapeKind.Unknown, _metrics.GetShapeKind(ins));
            // Insulation has no connectors, so nothing is taken off: both ends and the outside.
            Assert.Equal(2 * 2.5 * 1.5 + 2 * (2.5 + 1.5) * 10, _metrics.ComputeFreeArea(ins).FreeArea, 6);
            // Expected: 2 × 3.75 + 80 = 87.5.
            Assert.Equal("SA-1", _metrics.ResolveName(duct));
        }

        [Fact]
        public void LiningAreaLeavesOutTheFittingsOpeningsAndTheSystemNameIsFoundAcrossTheNetwork()
        {
            var doc = new Document();
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            // The fitting spans x = 10 to 12, and the round duct begins where the fitting ends.
            var fitting = Fitting(doc, new XYZ(10, 0, 0), 2, 1, 2);
            var next = Duct(doc, ConnectorProfileType.Round, 1, 1, 5, new XYZ(12, 0, 0));
            // The duct's end connector meets the fitting's start connector, and the fitting's end
            // connector meets the next duct.
            duct.ConnectorManager.Lookup(1).ConnectTo(fitting.MEPModel.ConnectorManager.Lookup(0));
            fitting.MEPModel.ConnectorManager.Lookup(1).ConnectTo(next.ConnectorManager.Lookup(0));

            // Both openings are removed, leaving perimeter 6 × length 2 = 12.
            Assert.Equal(2 * (2 + 1) * 2, _metrics.ComputeFreeArea(fitting).FreeArea, 6);
            // The connected elements come back in the fitting's connector order: upstream duct
            // first.
            Assert.Equal(new[] { duct.Id, next.Id }, _metrics.GetConnectedElements(fitting).Select(e => e.Id));
            // Nothing in the network is named yet: the placeholder comes back.
            Assert.Equal(StringTable.GetStringAt1493(), _metrics.ResolveName(duct));

            // Only the duct on the far side of the fitting is named, so the first duct's name must
            // be found through the fitting.
            next.AddParameter("System Name", StorageType.String, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set("RA-2");
            Assert.Equal("RA-2", _metrics.ResolveName(duct));
        }
        [Fact]
        public void DuctScheduleGetsItsColumnsAndValuesAndANameOfItsOwn()
        {
            var doc = new Document();
            var app = doc.Application;
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            // Duct Area already exists on the duct as a number, and the built-in field writes 60.0
            // into it.
            duct.AddParameter("Duct Area", StorageType.Double);
            // The first field has an explicit text data type and is not built-in. The second
            // points at the existing Duct Area parameter.
            var fields = new List<ScheduleFieldSpec>
            {
                new ScheduleFieldSpec { Heading = "Shape", ParameterName = "Shape", DataType = SpecTypeId.String.Text },
                new ScheduleFieldSpec { Heading = "Area (m2)", ParameterName = "Duct Area", IsBuiltIn = true },
            };
            var values = new Dictionary<ElementId, Dictionary<string, object>>
            {
                [duct.Id] = new Dictionary<string, object> { ["Shape"] = "Rectangular", ["Duct Area"] = 60.0 }
            };
            var builder = new WallSplitting.ScheduleBuilder();

            var first = builder.CreateSchedule(doc, app, BuiltInCategory.OST_DuctCurves, "Ducts", fields, new List<Element> { duct }, values, out string error);
            Assert.Null(error);
            Assert.Equal("Ducts", first.Name);
            Assert.Equal(60.0, duct.LookupParameter("Duct Area").AsDouble());
            var headings = Enumerable.Range(0, first.Definition.GetFieldCount()).Select(i => first.Definition.GetField(i).ColumnHeading).ToList();
            Assert.Equal(new[] { "Shape", "Area (m2)" }, headings);
            // The shape text is written to a parameter whose name ends with "Shape".
            Assert.Equal("Rectangular", duct.Parameters.Cast<Parameter>().Single(p => p.Definition.Name.EndsWith("Shape")).AsString());

            var second = builder.CreateSchedule(doc, app, BuiltInCategory.OST_DuctCurves, "Ducts", fields, new List<Element> { duct }, values, out error);
            // Reusing a taken name adds the StringAt698 text and the number 2 to it.
            Assert.Equal("Ducts" + StringTable.StringAt698() + "2", second.Name);
            // The final true replaces the old schedule instead: the name stays "Ducts" and the
            // first schedule is deleted.
            var replaced = builder.CreateSchedule(doc, app, BuiltInCategory.OST_DuctCurves, "Ducts", fields, new List<Element> { duct }, values, out error, true);
            Assert.Equal("Ducts", replaced.Name);
            Assert.Null(doc.GetElement(first.Id));
        }
        [Fact]
        public void AreaParameterPickedForDuctsJoinsFittingsSoInsulationAndLiningApplyWriteBoth()
        {
            var doc = new Document();
            var app = doc.Application;
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            var fitting = Fitting(doc, new XYZ(10, 0, 0), 2, 1, 2);
            var service = new SharedParameterService();
            string file = Path.Combine(TestEnvironment.NewFolder(), "shared.txt");
            File.WriteAllText(file, StringTable.GetString3186());
            // Points the application at the shared parameter file just written.
            service.SetSharedParameterFilename(app, file);
            var ducts = Category.GetCategory(doc, BuiltInCategory.OST_DuctCurves);
            var fittings = Category.GetCategory(doc, BuiltInCategory.OST_DuctFitting);

            // Bind as ParameterPickerWindow does, or add the category to the binding already there.
            bool Bind(IEnumerable<ExternalDefinition> defs, Category category, string name)
            {
                using (var t = new Transaction(doc, "bind"))
                {
                    t.Start();
                    // The || only tries AddCategoryToBinding when BindParameters created nothing.
                    // Both run inside one committed transaction.
                    bool bound = service.BindParameters(doc, app, defs, new[] { category }, true, GroupTypeId.Data).CreatedCount > 0
                        || service.AddCategoryToBinding(doc, app, category, name, GroupTypeId.Data);
                    t.Commit();
                    return bound;
                }
            }
            foreach (string name in new[] { "Duct Insulation Area", "Duct Liner Area" })
            {
                // The picker creates the parameter in the shared file and binds it to Ducts; the
                // window then reads it back from the file by name and adds Duct Fittings.
                var definition = service.FindOrCreateSharedParameter(app, "PELBEZA", name, SpecTypeId.Area, out string error);
                // A second call must return the same GUID, so calling it twice never creates a
                // duplicate definition.
                Assert.Equal(definition.GUID, service.FindOrCreateSharedParameter(app, "PELBEZA", name, SpecTypeId.Area, out error).GUID);
                Assert.True(Bind(new[] { definition }, ducts, name));
                // The row is found by name while ignoring case, and AlreadyBound confirms the
                // binding to Ducts took effect.
                var row = service.ReadSharedParameters(app, doc, out var notes).Single(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                Assert.True(row.AlreadyBound);
                // Binding the definition read back from the file to Duct Fittings must also
                // succeed, so both categories share the parameter.
                Assert.True(Bind(new[] { row.Definition }, fittings, name));
            }

            // Lining Apply: each ticked row gets its own measured area.
            foreach (var e in new Element[] { duct, fitting })
                Assert.True(e.LookupParameter("Duct Liner Area").Set(_metrics.ComputeFreeArea(e).FreeArea));
            // Insulation Apply: each host gets the area of its insulation.
            var insType = doc.AddElement(new DuctInsulationType { Name = "Wrap" });
            // Each host gets a 0.25 wrap whose solid matches its own length.
            DuctInsulation.Create(doc, duct.Id, insType.Id, 0.25).ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, XYZ.Zero, 2.5, 1.5, 10);
            DuctInsulation.Create(doc, fitting.Id, insType.Id, 0.25).ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, new XYZ(10, 0, 0), 2.5, 1.5, 2);
            foreach (var e in new Element[] { duct, fitting })
            {
                // The first insulation hosted by each element supplies the area that is written to
                // that element.
                var ins = doc.GetElement(InsulationLiningBase.GetInsulationIds(doc, e.Id).First());
                Assert.True(e.LookupParameter("Duct Insulation Area").Set(_metrics.ComputeFreeArea(ins).FreeArea));
            }

            // Lining: 60 for the duct and 12 for the fitting, rounded to six places.
            Assert.Equal(new[] { 60.0, 12.0 }, new Element[] { duct, fitting }.Select(e => Math.Round(e.LookupParameter("Duct Liner Area").AsDouble(), 6)));
            // Insulation: 7.5 for the two ends plus 80 for the duct's sides, and 7.5 plus 16 for
            // the fitting's sides.
            Assert.Equal(new[] { 2 * 2.5 * 1.5 + 2 * 4 * 10.0, 2 * 2.5 * 1.5 + 2 * 4 * 2.0 },
                new Element[] { duct, fitting }.Select(e => Math.Round(e.LookupParameter("Duct Insulation Area").AsDouble(), 6)));
        }
    }
}
