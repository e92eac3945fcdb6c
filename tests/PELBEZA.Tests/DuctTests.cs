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
        private readonly DuctMetrics _metrics = new DuctMetrics();

        [Fact]
        public void WeightsComeFromTheDuctWallAreaOfEachShapeTimesTheUnitWeightOfItsGauge()
        {
            var doc = new Document();
            var round = Duct(doc, ConnectorProfileType.Round, 1, 1, 10);
            var rect = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            var oval = Duct(doc, ConnectorProfileType.Oval, 2, 1, 10);
            var box = doc.AddElement(new FamilyInstance { Name = "Plenum", ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, XYZ.Zero, 1, 1, 1) });

            Assert.Equal(new[] { DuctShapeKind.Round, DuctShapeKind.Rectangular, DuctShapeKind.Oval, DuctShapeKind.Unknown },
                new Element[] { round, rect, oval, box }.Select(_metrics.GetShapeKind));

            // The solid's faces less both end openings leave the duct wall: perimeter times length.
            // An oval opening is counted as its width times height.
            var r = _metrics.ComputeFreeArea(round);
            Assert.Equal(10 * Math.PI, r.FreeArea, 0.01);
            Assert.Equal(1, r.MaxSize, 9);
            Assert.Equal(60, _metrics.ComputeFreeArea(rect).FreeArea, 6);
            Assert.Equal(609.6, _metrics.GetMaxSizeMm(rect), 6);
            double ovalCap = 1 * 1 + Math.PI / 4;
            Assert.Equal(10 * (2 + Math.PI) + 2 * ovalCap - 2 * 2, _metrics.ComputeFreeArea(oval).FreeArea, 0.01);
            // No connectors: the whole surface counts and there is no size to look up.
            var b = _metrics.ComputeFreeArea(box);
            Assert.Equal(6, b.FreeArea, 6);
            Assert.Equal(0, b.MaxSize);

            // Unit weights per gauge (kg/m²) come from the value sheets of the weight workbook.
            string path = Path.Combine(TestEnvironment.NewFolder(), "weights.xlsx");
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
            Assert.Equal(5.0, table.GetLimit(true, 24));
            Assert.Equal(4.5, table.GetLimit(false, 24));
            Assert.Null(table.GetLimit(true, 22));
            // Without a gauge sheet there is nothing to look a gauge up in.
            Assert.False(table.HasData);
            Assert.Single(problems);
            Assert.Null(table.LookupSection(304.8, "Low"));

            double kg = table.GetLimit(true, 24).Value * _metrics.ComputeFreeArea(rect).FreeArea * 0.092903;
            Assert.Equal(27.8709, kg, 4);
        }

        [Fact]
        public void InsulationAreaIsTheWholeOuterSurfaceOfTheExistingInsulation()
        {
            var doc = new Document();
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            duct.AddParameter("System Name", StorageType.String, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set("SA-1");
            var insType = doc.AddElement(new DuctInsulationType { Name = "Wrap" });
            var ins = DuctInsulation.Create(doc, duct.Id, insType.Id, 0.25);
            ins.ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, XYZ.Zero, 2.5, 1.5, 10);

            Assert.Equal(ins.Id, InsulationLiningBase.GetInsulationIds(doc, duct.Id).Single());
            Assert.Equal(DuctShapeKind.Unknown, _metrics.GetShapeKind(ins));
            // Insulation has no connectors, so nothing is taken off: both ends and the outside.
            Assert.Equal(2 * 2.5 * 1.5 + 2 * (2.5 + 1.5) * 10, _metrics.ComputeFreeArea(ins).FreeArea, 6);
            Assert.Equal("SA-1", _metrics.ResolveName(duct));
        }

        [Fact]
        public void LiningAreaLeavesOutTheFittingsOpeningsAndTheSystemNameIsFoundAcrossTheNetwork()
        {
            var doc = new Document();
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            var fitting = doc.AddElement(new FamilyInstance { Name = "Transition", ModelGeometry = Extrusion(ConnectorProfileType.Rectangular, new XYZ(10, 0, 0), 2, 1, 2) });
            fitting.MEPModel = new MechanicalFitting(fitting);
            foreach (double x in new[] { 10.0, 12.0 })
            {
                var c = fitting.MEPModel.ConnectorManager.AddConnector(Domain.DomainHvac, ConnectorType.End, new XYZ(x, 0, 0));
                c.Shape = ConnectorProfileType.Rectangular; c.Width = 2; c.Height = 1;
            }
            var next = Duct(doc, ConnectorProfileType.Round, 1, 1, 5, new XYZ(12, 0, 0));
            duct.ConnectorManager.Lookup(1).ConnectTo(fitting.MEPModel.ConnectorManager.Lookup(0));
            fitting.MEPModel.ConnectorManager.Lookup(1).ConnectTo(next.ConnectorManager.Lookup(0));

            Assert.Equal(2 * (2 + 1) * 2, _metrics.ComputeFreeArea(fitting).FreeArea, 6);
            Assert.Equal(new[] { duct.Id, next.Id }, _metrics.GetConnectedElements(fitting).Select(e => e.Id));
            // Nothing in the network is named yet: the placeholder comes back.
            Assert.Equal(StringTable.GetStringAt1493(), _metrics.ResolveName(duct));

            next.AddParameter("System Name", StorageType.String, BuiltInParameter.RBS_SYSTEM_NAME_PARAM).Set("RA-2");
            Assert.Equal("RA-2", _metrics.ResolveName(duct));
        }
        [Fact]
        public void DuctScheduleGetsItsColumnsAndValuesAndANameOfItsOwn()
        {
            var doc = new Document();
            var app = doc.Application;
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            duct.AddParameter("Duct Area", StorageType.Double);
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
            Assert.Equal("Rectangular", duct.Parameters.Cast<Parameter>().Single(p => p.Definition.Name.EndsWith("Shape")).AsString());

            var second = builder.CreateSchedule(doc, app, BuiltInCategory.OST_DuctCurves, "Ducts", fields, new List<Element> { duct }, values, out error);
            Assert.Equal("Ducts" + StringTable.StringAt698() + "2", second.Name);
            var replaced = builder.CreateSchedule(doc, app, BuiltInCategory.OST_DuctCurves, "Ducts", fields, new List<Element> { duct }, values, out error, true);
            Assert.Equal("Ducts", replaced.Name);
            Assert.Null(doc.GetElement(first.Id));
        }
        [Fact]
        public void PickedAreaParameterIsCreatedInTheSharedFileAndBoundToDuctsThenFittings()
        {
            var doc = new Document();
            var app = doc.Application;
            var duct = Duct(doc, ConnectorProfileType.Rectangular, 2, 1, 10);
            var service = new SharedParameterService();
            string file = Path.Combine(TestEnvironment.NewFolder(), "shared.txt");
            File.WriteAllText(file, StringTable.GetString3186());
            service.SetSharedParameterFilename(app, file);

            var definition = service.FindOrCreateSharedParameter(app, "PELBEZA", "Insulation Area", SpecTypeId.Area, out string error);
            Assert.NotNull(definition);
            Assert.Equal(definition.GUID, service.FindOrCreateSharedParameter(app, "PELBEZA", "Insulation Area", SpecTypeId.Area, out error).GUID);

            ElementTally bound;
            using (var t = new Transaction(doc, "bind"))
            {
                t.Start();
                bound = service.BindParameters(doc, app, new[] { definition }, new[] { duct.Category }, true, GroupTypeId.Data);
                t.Commit();
            }
            Assert.Equal(1, bound.CreatedCount);
            Assert.NotNull(duct.LookupParameter("Insulation Area"));
            var row = service.ReadSharedParameters(app, doc, out var notes).Single();
            Assert.Equal(("PELBEZA", "Insulation Area", true), (row.GroupName, row.Name, row.AlreadyBound));

            // Bound already: nothing new is made, and the fittings category joins the binding.
            var fittings = Category.GetCategory(doc, BuiltInCategory.OST_DuctFitting);
            var fitting = doc.AddElement(new FamilyInstance { Name = "Elbow", Category = fittings });
            using (var t = new Transaction(doc, "bind again"))
            {
                t.Start();
                Assert.Equal(0, service.BindParameters(doc, app, new[] { definition }, new[] { fittings }, true, GroupTypeId.Data).CreatedCount);
                Assert.True(service.AddCategoryToBinding(doc, app, fittings, "Insulation Area", GroupTypeId.Data));
                t.Commit();
            }
            Assert.NotNull(fitting.LookupParameter("Insulation Area"));
        }
    }
}
