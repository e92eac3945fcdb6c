/*
 * Builds small in-memory documents, runs HealthCheckRunner over them and checks each section's
 * severity, the averaged score and grade, the Excel export, the baseline read back from that
 * workbook and the trend rows from a later run against it. The first test plants one problem for
 * each severity and follows the same document through export, reload and a second run. The other
 * two show that an empty document passes every check that runs, and that enabling worksharing
 * makes a section run that is otherwise skipped.
 */
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ClosedXML.Excel;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class HealthTests
    {
        /// <summary>
        /// Each call adds a new pipe type named "Standard", so every pipe made here carries a type
        /// name that the run's "P" argument does not prefix.
        /// </summary>
        private static Pipe AddPipe(Document doc, XYZ a, XYZ b)
        {
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            return Pipe.Create(doc, ElementId.InvalidElementId, type.Id, ElementId.InvalidElementId, a, b);
        }

        [Fact]
        public void HealthCheckGradesEachProblemAndExportsABaselineTheNextRunComparesTo()
        {
            var doc = new Document("Tower");
            var pipe = AddPipe(doc, XYZ.Zero, new XYZ(10, 0, 0));                     // open ends: Critical
            doc.AddElement(new ImportInstance { Name = "site.dwg", IsLinked = false }); // import: Warning
            doc.AddElement(new ViewSheet { Name = "A101" });                          // empty sheet: Info
            var runner = new HealthCheckRunner();

            HealthCheckReport report = runner.RunChecks(doc, "P", "");

            // Single throws unless exactly one section has the title, so these lookups also prove
            // that section titles are unique.
            HealthSeverity Of(string title) => report.Sections.Single(s => s.Title == title).Severity;
            Assert.Equal(HealthSeverity.Pass, Of(StringTable.GetStringAt1716()));
            Assert.Equal(HealthSeverity.Warning, Of(StringTable.GetStringAt1721()));   // "Standard" lacks the prefix
            // In a document without worksharing this section is skipped rather than graded; the
            // third test shows the same section running once worksharing is enabled.
            Assert.True(report.Sections.Single(s => s.Title == StringTable.GetStringAt1711()).WasSkipped);
            Assert.Equal(HealthSeverity.Critical, Of(StringTable.GetStringAt1712()));
            Assert.Equal(HealthSeverity.Warning, Of(StringTable.CachedString1742()));
            Assert.Equal(HealthSeverity.Info, Of(StringTable.CachedString1754()));
            var open = report.Sections.Single(s => s.Title == StringTable.GetStringAt1712()).Issues.Single();
            Assert.Equal(new[] { pipe.Id }, open.ElementIds);
            // The skipped section is left out of the average, so five grades count: Pass 100,
            // Warning 50, Critical 0, Warning 50, Info 100 gives 300 / 5 = 60, and Info scores
            // like Pass.
            Assert.Equal(60, report.Score);                                           // (100+50+0+50+100)/5
            Assert.Equal("NEEDS WORK", report.Grade);

            string path = Path.Combine(TestEnvironment.NewFolder(), "health.xlsx");
            runner.ExportToExcel(report, path);
            using (var book = new XLWorkbook(path))
            {
                var summary = book.Worksheet(StringTable.CachedString1003());
                // The summary sheet reports "CRITICAL" in this cell, matching the single Critical
                // section in the report.
                Assert.Equal("CRITICAL", summary.Cell(11, 2).GetString());
                Assert.Equal(StringTable.CachedString1766(), summary.Cell(10, 2).GetString());
            }
            HealthBaseline baseline = runner.LoadBaseline(path);
            Assert.Equal(60, baseline.Score);
            // The baseline holds six rows, one for every section including the skipped one, even
            // though the score averaged only five.
            Assert.Equal(6, baseline.Rows.Count);

            // Removing the open-ended pipe clears that section's only issue, so the rerun has one
            // issue fewer than the baseline, and that section's row leads the trend with a delta
            // of -1.
            doc.Delete(pipe.Id);
            var trend = HealthCheckRunner.BuildTrendRows(runner.RunChecks(doc, "P", ""), baseline);
            Assert.Equal(-1, trend.First().Delta);
            Assert.Equal(StringTable.GetStringAt1712(), trend.First().Title);
        }

        [Fact]
        public void CleanModelPassesEveryCheckThatRuns()
        {
            var doc = new Document("Clean");
            // Empty prefix arguments and an empty document leave nothing for any check to report.
            var report = new HealthCheckRunner().RunChecks(doc, "", "");
            Assert.All(report.Sections.Where(s => !s.WasSkipped), s => Assert.Equal(HealthSeverity.Pass, s.Severity));
            Assert.Equal(100, report.Score);
            Assert.Equal("EXCELLENT", report.Grade);
        }

        [Fact]
        public void WorksharedModelFlagsElementsLeftOnTheDefaultWorkset()
        {
            var doc = new Document("Shared");
            // Enabling worksharing with these two workset names is what makes the section run
            // instead of being skipped.
            doc.EnableWorksharing("Shared Levels and Grids", StringTable.CachedString892());
            doc.AddElement(new ImportInstance { Name = "x", IsLinked = true });
            var section = new HealthCheckRunner().RunChecks(doc, "", "").Sections.Single(s => s.Title == StringTable.GetStringAt1711());
            Assert.False(section.WasSkipped);
            // The single linked import added above is enough to raise this section to Critical.
            Assert.Equal(HealthSeverity.Critical, section.Severity);
        }
    }
}
