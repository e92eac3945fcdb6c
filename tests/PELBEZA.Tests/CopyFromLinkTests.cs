/*
 * Exercises the link-copy workflow against in-memory documents: a two-pipe linked model is built,
 * copied into a host through LinkedElementCopier, then rejoined, compared, type-swapped and
 * searched for families. Most tests share the Link and Copy helpers, so each starts from a fresh
 * host holding two copies moved by the link's 10 ft translation, with the copier's report already
 * asserted valid. Later stages such as ElementCopier, ElementComparer, TypeSwapper and
 * FamilyLoader are then called directly on those copies and their link ids, and their counters are
 * checked against worked numbers. One test builds comparison records by hand to check how
 * DimensionCreator groups them into areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using CadWallImport;
using ClosedXML.Excel;
using ElementPlacement;
using PELBEZA.Models;
using Xunit;

namespace PELBEZA.Tests
{
    public class CopyFromLinkTests
    {
        /// <summary>
        /// Fixed GUID that makes Fire Rating a shared parameter, so parameter copying can match it
        /// by share rather than by name.
        /// </summary>
        private static readonly Guid FireRating = new Guid("5a1e0c55-0000-4000-8000-000000000001");

        // A link holding two pipes joined end to end, each with a built-in, a shared and a
        // project parameter, placed 10 ft east of the host.
        private static LinkedModelInfo Link(out List<ElementId> ids)
        {
            var linkDoc = new Document("Link");
            var level = Level.Create(linkDoc, 0);
            var type = linkDoc.AddElement(new PipeType { Name = "Steel" });
            var system = linkDoc.AddElement(new PipingSystemType { Name = "Water" });
            var a = Pipe.Create(linkDoc, system.Id, type.Id, level.Id, new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            var b = Pipe.Create(linkDoc, system.Id, type.Id, level.Id, new XYZ(10, 0, 0), new XYZ(20, 0, 0));
            // Joins the two pipes' coincident connectors at x = 10, giving the link one joint that
            // the network walk and the rejoin tests depend on.
            End(a, new XYZ(10, 0, 0)).ConnectTo(End(b, new XYZ(10, 0, 0)));
            foreach (var pipe in new[] { a, b })
            {
                // Comments is a built-in, Fire Rating a shared and Zone and Tag plain project
                // parameters, one of each kind that the parameter test checks.
                pipe.AddParameter("Comments", StorageType.String, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("link");
                pipe.AddParameter("Fire Rating", StorageType.String, guid: FireRating).Set("EI60");
                pipe.AddParameter("Zone", StorageType.String).Set("Z1");
                pipe.AddParameter("Tag", StorageType.String).Set("T1");
            }
            ids = new List<ElementId> { a.Id, b.Id };
            // With the translation of (10, 0, 0), the link pipe from 0 to 10 is expected at 10 to
            // 20 in the host and the other at 20 to 30.
            return new LinkedModelInfo { DocumentTitle = "Link", IsLoaded = true, LinkDocument = linkDoc, Transform = Transform.CreateTranslation(new XYZ(10, 0, 0)) };
        }

        /// <summary>
        /// First throws when no connector sits at the point, so a copy at the wrong position fails
        /// the test at once.
        /// </summary>
        private static Connector End(MEPCurve pipe, XYZ at) =>
            pipe.ConnectorManager.Connectors.Cast<Connector>().First(c => c.Origin.IsAlmostEqualTo(at));

        /// <summary>
        /// Creates the host's level before the copy, and fails with the report's labels joined when
        /// the report is invalid.
        /// </summary>
        private static ReportState Copy(Document host, LinkedModelInfo link, List<ElementId> ids)
        {
            Level.Create(host, 0);
            ReportState report = new LinkedElementCopier().RunCopy(host, link, ids, true);
            Assert.True(report.IsValid, string.Join("; ", report.Labels));
            return report;
        }

        [Fact]
        public void LinkElementsAreCopiedAtTheLinkPositionJoinedAndRecorded()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            // The empty host holds no type of the link's pipes, so none of them is called matched.
            var routing = WallSplitting.RoutingComparison.CompareDocuments(host, link.LinkDocument, ids);
            // Both pipes share the one Steel type, and the count of 1 is expected for them
            // together.
            Assert.Equal(1, routing.MismatchedCount);
            Assert.DoesNotContain("present and matched", routing.Summary);
            ReportState report = Copy(host, link, ids);

            Assert.Equal(2, report.ElementIds.Count);
            Assert.Equal(1, report.Level);
            var copies = report.ElementIds.Select(id => (Pipe)host.GetElement(id)).ToList();
            // The link pipe that starts at the origin must start at x = 10 once the translation is
            // applied.
            Assert.Contains(copies, p => ((LocationCurve)p.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0, 0)));
            // That copy's end at x = 20 is the link's joint moved 10 ft, so its being connected
            // shows the joint was recreated between the copies.
            Assert.True(End(copies.First(p => ((LocationCurve)p.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 0, 0))), new XYZ(20, 0, 0)).IsConnected);
            // The binding of the copies to the link is stored in the host and read back.
            Assert.True(report.IsDirty);
            // Both lists are sorted by id value before comparing, so only membership is checked,
            // not stored order.
            Assert.Equal(report.ElementIds.OrderBy(i => i.Value), LinkStorage.CollectLinkedElements(host, out _, out _).OrderBy(i => i.Value));
            // The run report is written as text beside the workbooks.
            Assert.True(File.Exists(ReportWriter.WriteReport(report, "Link", "Host", DateTime.Now, TimeSpan.FromSeconds(1), "at link")));
        }

        // Copy_Click's two scopes with the window's defaults: ticked categories go through Resolve
        // (ids by name, MEP check, network walk), a pasted id grows along its network first.
        [Fact]
        public void TickedCategoriesAndAPastedPipeResolveToTheJoinedNetworkAndCopyAtTheLinkPosition()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            var linkDoc = link.LinkDocument;
            var service = new LinkedElementCopier();
            // Ticks only the first pipe's category name, compared ignoring case.
            var ticked = new HashSet<string>(service.GetCategoryCounts(linkDoc).Select(c => c.Name)
                .Where(n => n == linkDoc.GetElement(ids[0]).Category.Name), StringComparer.OrdinalIgnoreCase);

            // The id is pasted as the text of its numeric value.
            var pasted = LinkedElementCopier.SelectIdsFromText(linkDoc, ids[0].Value.ToString(), out _);
            Assert.True(LinkedElementCopier.ContainsBuiltInCategory(linkDoc, pasted));
            // Starting from the single pasted pipe with nothing ticked, the walk must still reach
            // both pipes through their joint.
            Assert.Equal(ids, service.ExpandNetwork(linkDoc, new HashSet<string>(), pasted, 6, 60000).Ids.OrderBy(i => i.Value));

            Assert.True(LinkedElementCopier.HasCategoryNamed(linkDoc, ticked));
            var resolved = service.ExpandNetwork(linkDoc, ticked, service.GetIdsByCategoryName(linkDoc, ticked), 6, 60000).Ids;
            Assert.True(LinkedElementCopier.ContainsBuiltInCategory(linkDoc, resolved));
            // The host is still empty here, so there is no type for a collision.
            Assert.Empty(new TypeCollisionFinder().FindTypeCollisions(host, linkDoc, resolved));
            // The level is created only after the collision check, just before the copy needs it.
            Level.Create(host, 0);
            ReportState report = service.RunCopy(host, link, resolved, true, false, false, true, true, true, true, 500, null, 25, false, false, false);

            Assert.True(report.IsValid, string.Join("; ", report.Labels));
            var starts = report.ElementIds.Select(id => ((LocationCurve)host.GetElement(id).Location).Curve.GetEndPoint(0));
            // Start x values of 10 and 20 show both pipes shifted by the link's 10 ft translation.
            Assert.Equal(new[] { 10.0, 20.0 }, starts.Select(p => p.X).OrderBy(x => x));
        }

        // MEP scope: a duct fitting's family type that the host also holds is a type collision.
        [Fact]
        public void ADuctFittingTypeTheHostAlsoHoldsIsFoundAsATypeCollision()
        {
            var link = new Document("Link");
            var elbow = link.AddElement(new FamilySymbol { Name = "Standard", Family = link.AddElement(new Family { Name = "Elbow" }) });
            var fitting = link.AddElement(new FamilyInstance { Symbol = elbow, Category = Category.GetCategory(link, BuiltInCategory.OST_DuctFitting) });
            var host = new Document("Host");
            host.AddElement(new FamilySymbol { Name = "Standard", Family = host.AddElement(new Family { Name = "Elbow" }) });

            // The link and host hold separate Elbow families and Standard symbols; the match is on
            // family and type name.
            var collision = Assert.Single(new TypeCollisionFinder().FindTypeCollisions(host, link, new List<ElementId> { fitting.Id }));
            Assert.Equal(("Elbow", "Standard"), (collision.FamilyName, collision.TypeName));
        }

        // Placing instead of copying: a duct with no matching system classification takes the
        // target's mechanical system type, not the piping one indexed first.
        [Fact]
        public void APlacedDuctTakesAMechanicalSystemTypeWhenItsClassificationMatchesNone()
        {
            var link = new Document("Link");
            // The duct gets no system type and no level, so placement has to choose a system type
            // for it.
            var duct = Duct.Create(link, ElementId.InvalidElementId, link.AddElement(new DuctType { Name = "Rect", FamilyName = "Duct" }).Id, ElementId.InvalidElementId, new XYZ(0, 5, 0), new XYZ(10, 5, 0));
            var host = new Document("Host");
            Level.Create(host, 0);
            host.AddElement(new DuctType { Name = "Rect", FamilyName = "Duct" });
            // The piping system type is added before the mechanical one, so choosing by order
            // alone would pick it.
            host.AddElement(new PipingSystemType { Name = "Water", SystemClassification = MEPSystemClassification.DomesticColdWater });
            var air = host.AddElement(new MechanicalSystemType { Name = "Air", SystemClassification = MEPSystemClassification.SupplyAir });

            // The identity transform keeps the duct at its link coordinates.
            ElementPlacer.PlacementResult placed = new ElementPlacer().PlaceElements(host, link, new List<ElementId> { duct.Id }, Transform.Identity, false);

            Assert.Equal(1, placed.CreatedLineCount);
            Assert.Equal(air.Id, host.GetElement(placed.CreatedElementIds[0]).get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId());
        }

        [Fact]
        public void RejoinPairsTheLinksJointsOntoTheRecordedCopies()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            var copies = Copy(host, link, ids).ElementIds.Select(id => (Pipe)host.GetElement(id)).ToList();
            // The window shows ConnectedCount - AlreadyConnectedCount as "made by this pass".
            LinkedElementCopier.CopyResult intact = new LinkedElementCopier().CopyFromLink(host, link, ids, link.Transform);
            Assert.Equal(new[] { 1, 0 }, new[] { intact.ConnectedCount, intact.ConnectedCount - intact.AlreadyConnectedCount });
            // Breaks the copies' joint at x = 20, where the link joint at x = 10 lands after the
            // translation.
            End(copies[0], new XYZ(20, 0, 0)).DisconnectFrom(End(copies[1], new XYZ(20, 0, 0)));

            LinkedElementCopier.CopyResult result = new LinkedElementCopier().CopyFromLink(host, link, ids, link.Transform);

            Assert.True(string.IsNullOrEmpty(result.Message), result.Message);
            Assert.Equal(2, result.LinkedElementCount);
            // Two link elements map onto their two copies, with one link joint between them.
            Assert.Equal(2, result.MappedPairCount);
            Assert.Equal(1, result.ConnectionCount);
            // Now AlreadyConnectedCount is 0, so the single connection, 1 - 0 = 1, is made by this
            // pass.
            Assert.Equal(new[] { 1, 1 }, new[] { result.ConnectedCount, result.ConnectedCount - result.AlreadyConnectedCount });
            Assert.True(End(copies[0], new XYZ(20, 0, 0)).IsConnected);
        }

        [Fact]
        public void ParameterValuesAreCarriedByShareAndNameButNotOntoReadOnlyOrUnlistedBuiltIns()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            var copies = Copy(host, link, ids).ElementIds;
            foreach (var copy in copies.Select(host.GetElement))
            {
                // Every value is overwritten with old, so any value carried back from the link
                // shows.
                foreach (var name in new[] { "Comments", "Fire Rating", "Zone", "Tag" }) copy.LookupParameter(name).Set("old");
                // Tag becomes read-only so that it is counted as skipped.
                copy.LookupParameter("Tag").IsReadOnly = true;
            }

            ElementPairBuffer pairs = ElementCopier.BuildMapping(link.LinkDocument, ids, host, copies, link.Transform);
            ElementCopier.CopyResult result = new ElementCopier().CopyElements(host, link.LinkDocument, pairs);

            Assert.Equal(2, pairs.ElementPairs.Count);
            // Each copy gives one shared match (Fire Rating), one name match (Zone) and one
            // read-only skip (Tag); two copies double each count.
            Assert.Equal(2, result.SharedMatched);
            Assert.Equal(2, result.NameMatched);
            Assert.Equal(2, result.ReadOnlySkipped);
            Assert.Equal(0, result.BuiltInMatched);     // the syncable built-in list is empty
            var first = host.GetElement(copies[0]);
            // Comments stays old because no built-in is synced, and Tag stays old because it is
            // read-only.
            Assert.Equal(new[] { "old", "EI60", "Z1", "old" }, new[] { "Comments", "Fire Rating", "Zone", "Tag" }.Select(n => first.LookupParameter(n).AsString()));
        }

        [Fact]
        public void ComparisonWithTheLinkFindsMovedAddedAndChangedElementsAndWritesThemToAWorkbook()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            var copies = Copy(host, link, ids).ElementIds;
            var moved = host.GetElement(copies[0]);
            ElementTransformUtils.MoveElement(host, moved.Id, new XYZ(0, 0.1, 0));   // 30 mm
            host.GetElement(copies[1]).LookupParameter("Zone").Set("Z9");
            var linkDoc = link.LinkDocument;
            // A third pipe that exists only in the link, placed at y = 50 away from the others, to
            // be reported as added.
            var extra = Pipe.Create(linkDoc, ElementId.InvalidElementId, linkDoc.GetElement(ids[0]).TypeId, ElementId.InvalidElementId, new XYZ(0, 50, 0), new XYZ(10, 50, 0));
            var all = ids.Concat(new[] { extra.Id }).ToList();

            ElementComparer.ComparisonReport report = ElementComparer.CompareDocuments(host, copies, linkDoc, all, link.Transform, true, true);

            // Three elements each give one record: the moved copy, the copy whose Zone was
            // changed, and the added pipe.
            Assert.Equal(3, report.ProcessedCount);
            Assert.Equal(1, report.MovedCount);
            Assert.Equal(1, report.AddedCount);
            Assert.Equal(new[] { extra.Id }, report.AddedElementIds);
            Assert.Equal(1, report.ElementsWithParamChanges);
            Assert.Equal(3, report.Records.Count);

            string folder = TestEnvironment.NewFolder();
            string path = TradeExcelExporter.ExportToExcel(report.Records, folder, "t", out string error);
            Assert.True(path != null, error);
            using (var book = new XLWorkbook(path))
            {
                var sheet = book.Worksheets.First();
                // One header row plus three record rows gives a last used row of 4.
                Assert.Equal(4, sheet.LastRowUsed().RowNumber());
                // The first used header cell's column is read as the id column, and the added
                // pipe's id must appear below its header.
                var idColumn = sheet.Row(1).CellsUsed().First().Address.ColumnNumber;
                Assert.Contains(sheet.Column(idColumn).CellsUsed().Skip(1), c => c.GetValue<long>() == extra.Id.Value);
            }
        }

        [Fact]
        public void ChangedRecordsAreGatheredIntoAreasWorstFirst()
        {
            // The change kind stored in unchanged is given to record 10, which then appears in no
            // area.
            var unchanged = global::App.Resources.StringTable.CachedString973();
            var records = new List<ElementComparer.ElementRecord>();
            // Three moved pipes at x = 0, 1 and 2 with type keys 100, 101 and 102.
            for (int i = 0; i < 3; i++) records.Add(new ElementComparer.ElementRecord { ElementKey = i + 1, TypeKey = 100 + i, ChangeKind = "moved", HasTransform = true, TransformedX = i, FamilyTypeName = "Pipe" });
            // An added record with no type key, far away at x = 100.
            records.Add(new ElementComparer.ElementRecord { ElementKey = 9, ChangeKind = "added", HasTransform = true, TransformedX = 100, TransformedY = 0 });
            records.Add(new ElementComparer.ElementRecord { ElementKey = 10, TypeKey = 110, ChangeKind = unchanged, HasTransform = true });

            List<DimensionCreator.FamilyRecord> areas = DimensionCreator.CreateDimensions(records, null, 5d, 8, 2);

            // The three moved records form one area and the added record another; 3 + 1 = 4 of 5
            // records, record 10 being left out.
            Assert.Equal(new[] { 3, 1 }, areas.Select(a => a.Count));
            Assert.Equal(4, DimensionCreator.CountPlaced(areas));
            // The centre lies at x = 1, midway between 0 and 2, and the width of 2 is that span.
            Assert.True(areas[0].Centre.IsAlmostEqualTo(new XYZ(1, 0, 0)) && areas[0].SharedAvailable);
            Assert.Equal(2.0, areas[0].Width(), 6);
            // Only two of the three type keys are listed, and the list is marked truncated.
            Assert.Equal(new long[] { 100, 101 }, areas[0].HostIds());
            Assert.True(areas[0].HostIdsTruncated());
            // The added record has no type key and shows up only as an orphan id.
            Assert.Equal(new long[] { 9 }, areas[1].OrphanIds());
            // With the other limits of 1 and 40, the same records give a single area.
            Assert.Single(DimensionCreator.CreateDimensions(records, null, 5d, 1, 40));
        }

        [Fact]
        public void TypesAreSwappedBackToTheLinksAndFamiliesLoadedOnce()
        {
            var host = new Document("Host");
            var link = Link(out var ids);
            var copies = Copy(host, link, ids).ElementIds;
            // The host type shares the link type's name and, after the next line, its family name,
            // so it becomes the swap target.
            var steel = host.AddElement(new PipeType { Name = "Steel", FamilyName = "Pipe Types", Category = host.GetElement(copies[0]).Category });
            var copper = host.AddElement(new PipeType { Name = "Copper", FamilyName = "Pipe Types", Category = steel.Category });
            ((PipeType)link.LinkDocument.GetElement(link.LinkDocument.GetElement(ids[0]).TypeId)).FamilyName = "Pipe Types";
            // Moving every copy to Copper creates the mismatch that the swap must undo.
            foreach (var id in copies) host.GetElement(id).ChangeTypeId(copper.Id);
            var pairs = new ElementPairBuffer();
            // The pairs are built by hand, each link pipe paired with the copy at the same index.
            for (int i = 0; i < 2; i++) pairs.ElementPairs.Add(new KeyValuePair<ElementId, ElementId>(ids[i], copies[i]));

            TypeSwapper.SwapReport swap = new TypeSwapper().SwapElementTypes(host, link.LinkDocument, pairs, null);

            // Both copies are found mismatched and both are swapped back to Steel.
            Assert.Equal(2, swap.MismatchCount());
            Assert.Equal(2, swap.SwappedCount());
            Assert.All(copies, id => Assert.Equal(steel.Id, host.GetElement(id).GetTypeId()));

            var linkDoc = link.LinkDocument;
            var valve = linkDoc.AddElement(new Family { Name = "Valve" });
            var symbol = linkDoc.AddElement(new FamilySymbol { Name = "DN50", Family = valve });
            var instance = linkDoc.AddElement(new FamilyInstance { Symbol = symbol });
            var loader = new FamilyLoader();
            // One family is found and loaded from the valve, and the pipe id passed with it makes
            // up the one invalid symbol.
            FamilyLoader.LoadReport loaded = loader.LoadFamilies(host, linkDoc, new List<ElementId> { instance.Id, ids[0] });
            Assert.Equal(new[] { 1, 1, 1 }, new[] { loaded.Found, loaded.Loaded, loaded.InvalidSymbols });
            Assert.Contains(new FilteredElementCollector(host).OfClass(typeof(Family)).Cast<Family>(), f => f.Name == "Valve");
            // Valve is now in the host, so loading it again counts as a name conflict.
            Assert.Equal(1, loader.LoadFamilies(host, linkDoc, new List<ElementId> { instance.Id }).NameConflicts);
        }
    }
}
