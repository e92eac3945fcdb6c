using System.IO;
using System.Linq;
using Alignment;
using Xunit;

namespace PELBEZA.Tests
{
    public class WallsTests
    {
        [Fact]
        public void CadReaderReadsLayersHeaderAndTheChosenLayersGeometry()
        {
            string path = WallsTestData.Dxf(
                WallsTestData.Polyline("Walls", new double[] { 0, 0, 10, 0, 10, 5, 0, 5 }, new double[] { 0, 1, 0, 0 }),
                WallsTestData.Line("walls", 20, 0, 30, 0),
                WallsTestData.Line("WALLS", 40, 0, 40, 0),
                WallsTestData.Line("Notes", 0, 0, 1, 1),
                "0|ARC|5|3C|8|Notes|10|0|20|0|30|0|40|2|50|0|51|90");

            CadImportResult layersOnly = CadReader.Read(path);
            Assert.True(layersOnly.Loaded);
            Assert.Equal("AutoCad2000", layersOnly.AcadVersion);
            Assert.Equal("Millimeters", layersOnly.InsertionUnits);
            Assert.Empty(layersOnly.Segments);
            Assert.Equal(new[] { "Walls", "Notes", "0", "EMPTY" }, layersOnly.Layers.Select(l => l.Name));
            Assert.Equal(new[] { 3, 2, 0, 0 }, layersOnly.Layers.Select(l => l.Count));

            CadImportResult walls = CadReader.ReadDocument(path, "WALLS", null);
            Assert.Equal(1, walls.PolylineCount);
            // Four closed polyline edges (one a bulge arc) and one line; the zero-length line is dropped.
            Assert.Equal(5, walls.Segments.Count);
            var arc = walls.Segments.Single(s => s.IsArc);
            Assert.Equal(5.0, arc.End.Y - arc.Start.Y, 6);
            Assert.Equal(2.5, arc.Radius, 6);
            Assert.Equal(10.0, walls.Segments.Last().Length, 6);

            CadImportResult notes = CadReader.ReadDocument(path, "Notes", null);
            Assert.Equal(2, notes.Segments.Count);
            Assert.Equal(2.0, notes.Segments.Single(s => s.IsArc).Radius, 6);
        }

        [Fact]
        public void CadReaderReportsMissingAndMalformedFiles()
        {
            string missing = Path.Combine(TestEnvironment.NewFolder(), "none.dxf");
            Assert.False(CadReader.Read(missing).Loaded);
            Assert.NotNull(CadReader.Read(missing).ErrorMessage);

            string broken = Path.Combine(TestEnvironment.NewFolder(), "broken.dxf");
            File.WriteAllText(broken, "SECTION\nnot a group code\n");
            CadImportResult result = CadReader.Read(broken);
            Assert.False(result.Loaded);
            Assert.NotNull(result.ErrorMessage);
        }
    }
}
