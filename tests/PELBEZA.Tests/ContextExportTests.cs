/*
 * Runs ModelReport.Export on a model with one level and one pipe, then parses the written JSON
 * snapshots and checks selected properties. File and property names come from StringTable entries.
 * A second export with default options adds the snapshot that was skipped the first time.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class ContextExportTests
    {
        [Fact]
        public void ContextExportWritesEachChosenSnapshotAndReadsBack()
        {
            var doc = new Document("Context");
            // The level sits at 10 ft, which reads back below as 3048.0, that is 10 × 304.8 mm.
            Level.Create(doc, 10).Name = "L1";
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            var pipe = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, ElementId.InvalidElementId, XYZ.Zero, new XYZ(10, 0, 0));
            string folder = TestEnvironment.NewFolder();

            // Turning IncludeHealth off skips one snapshot, so it is listed as skipped and its
            // file is never written.
            var result = ModelReport.Export(doc, folder, new ModelReport.ReportOptions { IncludeHealth = false }, null);

            Assert.Empty(result.Failed);
            Assert.Equal(new[] { StringTable.GetTableString3857() }, result.Skipped);
            Assert.Equal(3, result.Written.Count);
            JsonElement Read(string name) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, name))).RootElement;

            var status = Read(StringTable.GetTableString3853());
            Assert.Equal("Context", status.GetProperty(StringTable.GetTableString3864()).GetString());
            var level = status.GetProperty(StringTable.StringAt524()).EnumerateArray().Single();
            Assert.Equal(3048.0, level.GetProperty(StringTable.StringAt485()).GetDouble());

            var open = Read(StringTable.GetTableString3855());
            Assert.Equal(2, open.GetProperty(StringTable.GetTableString3877()).GetInt64());
            Assert.Equal(pipe.Id.Value, open.GetProperty(StringTable.GetTableString3884())[0].GetProperty(StringTable.GetTableString3885()).GetInt64());

            var records = Read(StringTable.GetTableString3859()).GetProperty(StringTable.GetStringAt1555()).EnumerateArray().ToList();
            Assert.Equal(1, Assert.Single(records).GetProperty(StringTable.GetString2552()).GetInt64());

            Assert.False(File.Exists(Path.Combine(folder, StringTable.GetTableString3857())));
            // Default options include that snapshot, and the second run writes it into the same
            // folder.
            result = ModelReport.Export(doc, folder, new ModelReport.ReportOptions(), null);
            Assert.Empty(result.Failed);
            Assert.Equal(6, Read(StringTable.GetTableString3857()).GetProperty(StringTable.StringAt546()).GetArrayLength());
        }
    }
}
