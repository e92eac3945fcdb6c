/*
 * Tests the model snapshot round trip in ModelAuditReport. ExportWorkbook writes levels and placed
 * elements to an xlsx file, CompareWorkbookToModel lists what has changed since then, and
 * RepairFromWorkbook moves levels and elements back. A file that cannot be read must leave the
 * model unchanged.
 */
using System.IO;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ElementPlacement;
using Xunit;

namespace PELBEZA.Tests
{
    public class SnapshotTests
    {
        [Fact]
        public void SnapshotCapturedThenModelChangedIsComparedAndRestored()
        {
            var doc = new Document("Snap");
            var level = Level.Create(doc, 10);
            var unit = doc.AddElement(new FamilyInstance { Name = "AHU", Category = Category.GetCategory(doc, BuiltInCategory.OST_MechanicalEquipment), Location = new LocationPoint(new XYZ(1, 2, 0)), LevelId = level.Id });
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            var pipe = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, level.Id, XYZ.Zero, new XYZ(10, 0, 0));
            string path = Path.Combine(TestEnvironment.NewFolder(), "snap.xlsx");

            Assert.True(ModelAuditReport.ExportWorkbook(doc, null, path, out var summary, out string error), error);
            // The snapshot holds one level, the unit and the pipe as two elements, and one open
            // end.
            Assert.Equal((1, 2, 1), (summary.LevelCount, summary.ElementCount, summary.OpenEndCount));

            level.Elevation = 12;
            ElementTransformUtils.MoveElement(doc, unit.Id, new XYZ(1, 0, 0));
            ((LocationCurve)pipe.Location).Curve = Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0));
            var added = doc.AddElement(new FamilyInstance { Name = "Pump", Location = new LocationPoint(XYZ.Zero) });

            // Each change carries a kind, the element id and a Difference, and distances in it are
            // given in millimetres.
            var changes = ModelAuditReport.CompareWorkbookToModel(doc, path, null, out error);
            Assert.Null(error);
            Assert.Equal(StringTable.GetString2518(), changes[0].Kind);                 // level moved ranks first
            Assert.Equal((int)level.Id.Value, changes[0].ItemId);
            var moved = changes.Where(c => c.Kind == StringTable.GetString2521()).ToDictionary(c => c.ItemId, c => c.Difference);
            // The unit moved 1 ft, which is 304.8 mm, and the pipe moved 5 ft sideways, which is
            // 1524 mm.
            Assert.Equal(304.8, moved[(int)unit.Id.Value], 1);
            Assert.Equal(1524.0, moved[(int)pipe.Id.Value], 1);
            // The pump added after the export is listed as a new element.
            Assert.Contains(changes, c => c.Kind == StringTable.GetString2524() && c.ItemId == (int)added.Id.Value);

            pipe.Pinned = true;
            // With the pipe pinned, repair resets the level to 10 and moves the unit back, but
            // counts the pipe as a failure and leaves it where it is.
            Assert.True(ModelAuditReport.RepairFromWorkbook(doc, path, null, true, true, out var log, out error), error);
            Assert.Equal((1, 1, 1), (log.LevelsFixed, log.ElementsMoved, log.Failures));   // the pinned pipe stays put
            Assert.Equal(10, level.Elevation, 6);
            Assert.True(((LocationPoint)unit.Location).Point.IsAlmostEqualTo(new XYZ(1, 2, 0)));

            pipe.Pinned = false;
            // On this second run the unit already matches and counts as unchanged, and the now
            // unpinned pipe is moved back.
            Assert.True(ModelAuditReport.RepairFromWorkbook(doc, path, null, false, true, out log, out error));
            Assert.Equal((1, 1), (log.ElementsMoved, log.ElementsUnchanged));
            var after = ModelAuditReport.CompareWorkbookToModel(doc, path, null, out error);
            // Repair leaves the added pump in place, so its entry is the only difference left.
            Assert.Equal(new[] { StringTable.GetString2524() }, after.Select(c => c.Kind).ToArray());
        }

        [Fact]
        public void SnapshotThatCannotBeReadChangesNothing()
        {
            var doc = new Document("Snap");
            var level = Level.Create(doc, 10);
            string path = Path.Combine(TestEnvironment.NewFolder(), "missing.xlsx");
            // A missing file gives an empty change list plus an error, and repair returns false
            // without touching the level.
            Assert.Empty(ModelAuditReport.CompareWorkbookToModel(doc, path, null, out string error));
            Assert.NotNull(error);
            Assert.False(ModelAuditReport.RepairFromWorkbook(doc, path, null, true, true, out _, out error));
            Assert.Equal(10, level.Elevation);
        }
    }
}
