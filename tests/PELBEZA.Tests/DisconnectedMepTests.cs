/*
 * Builds pipe layouts along the X axis in memory and checks how open connector ends are found,
 * paired and joined. DisconnectedFinder lists every element with open ends.
 * ConnectorMatcher.FindMatches turns close pairs into rows that carry a gap, a plan and an
 * applicability flag. ConnectAll then joins the chosen rows, after which the finder and the
 * matcher are run again to confirm the new state.
 */
using System.Linq;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CadWallImport;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class DisconnectedMepTests
    {
        /// <summary>
        /// Converts millimetres to the document's feet: 304.8 mm make one foot.
        /// </summary>
        private const double Mm = 1 / 304.8;

        /// <summary>
        /// Lays a straight pipe from x0 to x1 on the X axis, with y and z at zero and the diameter
        /// given in feet.
        /// </summary>
        private static Pipe AddPipe(Document doc, PipeType type, double x0, double x1, double diameter)
        {
            var pipe = Pipe.Create(doc, ElementId.InvalidElementId, type.Id, ElementId.InvalidElementId, new XYZ(x0, 0, 0), new XYZ(x1, 0, 0));
            pipe.Diameter = diameter;
            return pipe;
        }

        [Fact]
        public void OpenEndsAreFoundPairedAndJoined()
        {
            var doc = new Document("MEP");
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            var a = AddPipe(doc, type, 0, 10, 0.1);
            var b = AddPipe(doc, type, 10 + 10 * Mm, 20, 0.1);          // 10 mm short of a
            // This pipe starts 10 ft past the end of b, so nothing pairs with it.
            AddPipe(doc, type, 30, 40, 0.1);                            // 100 mm+ away from everything

            // All three pipes still have open ends before any join, so the finder reports all
            // three.
            Assert.Equal(3, new DisconnectedFinder().FindDisconnected(doc).Count);
            var matcher = new ConnectorMatcher();
            var options = new ConnectorMatchOptions();
            // Only the 10 mm gap between a and b becomes a row.
            var row = Assert.Single(matcher.FindMatches(doc, options));
            // The gap comes back in millimetres, checked to one decimal place.
            Assert.Equal(10, row.GapMm, 1);
            Assert.Equal(JoinPlan.MoveElement, row.Plan);
            Assert.True(row.CanApply);

            var result = matcher.ConnectAll(doc, new[] { row }.ToList(), options);
            // The one row that was applied connects, and none fail.
            Assert.Equal((1, 0), (result.Connected, result.Failed));
            var open = new DisconnectedFinder().FindDisconnected(doc);
            // After the join, a and b each keep only their far end open, while the lone pipe keeps
            // both: sorted, this gives 1, 1, 2.
            Assert.Equal(new[] { 1, 1, 2 }, open.Select(i => i.OpenEnds).OrderBy(n => n).ToArray());
            // None of the ends left open are close to one another, so no rows remain.
            Assert.Empty(matcher.FindMatches(doc, options));
        }

        [Fact]
        public void FlexRunWithOpenEndsIsFound()
        {
            var doc = new Document("MEP");
            var type = doc.AddElement(new PipeType { Name = "Flex", Category = Category.GetCategory(doc, BuiltInCategory.OST_FlexPipeCurves) });
            // The pipe is given the flex category of its type, and the finder still reports it
            // with both ends open.
            AddPipe(doc, type, 0, 10, 0.1).Category = type.Category;

            Assert.Equal(2, Assert.Single(new DisconnectedFinder().FindDisconnected(doc)).OpenEnds);
        }

        [Fact]
        public void SizeMismatchIsReportedNotJoinedUnlessAllowed()
        {
            var doc = new Document("MEP");
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            AddPipe(doc, type, 0, 10, 0.1);
            // The gap is 5 mm, but the diameter of 0.2 ft differs from the 0.1 ft of the first
            // pipe.
            AddPipe(doc, type, 10 + 5 * Mm, 20, 0.2);
            var matcher = new ConnectorMatcher();

            var row = Assert.Single(matcher.FindMatches(doc, new ConnectorMatchOptions()));
            // A size mismatch still yields a row, but it cannot be applied and its Issue text must
            // say why.
            Assert.False(row.CanApply);
            Assert.NotEmpty(row.Issue);
            // Turning RequireSizeMatch off lets the same pair be applied.
            Assert.True(Assert.Single(matcher.FindMatches(doc, new ConnectorMatchOptions { RequireSizeMatch = false })).CanApply);
            // With ClearanceMm set to 2, the 5 mm pair no longer produces any row.
            Assert.Empty(matcher.FindMatches(doc, new ConnectorMatchOptions { ClearanceMm = 2 }));
        }
    }
}
