/*
 * Runs single audit checks against small in-memory documents, first in a state that should give no
 * findings and then after a change that should. Run wraps one check in an AuditRunner pass and
 * fails the test at once if the section did not run or raised an error. Rows flattens every
 * finding into (state, severity, element id) tuples, so expected results can be compared as plain
 * sequences. The naming test loads a schema into the static NamingSchemaStore and unloads it in a
 * finally block, so the schema never stays loaded past that test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Audit.Checks;
using AuditChecks2;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    // One test per check family of AuditChecks3.BuiltInChecks(): a model that passes it, then one that fails it.
    public class AuditChecksTests
    {
        private static AuditSection Run(Document doc, AuditRuleset rules, IAuditCheck check)
        {
            // The last two runner arguments are null. Single() expects exactly one section for the
            // one check passed in, and throws if the runner returns none or several.
            AuditSection s = new AuditRunner().Run(doc, new UIDocument(doc), rules, new[] { check }, null, null).Sections.Single();
            // A check that did not run or that failed would otherwise show up as an empty findings
            // list and pass silently. The message gives the key and the not-configured reason,
            // falling back to the skipped reason.
            Assert.True(s.Ran && s.Error == null, s.Key + ": " + (s.NotConfiguredReason ?? s.SkippedReason));
            return s;
        }

        /// <summary>
        /// Rows keep finding order and then row order. ElemIdValue is the element id as a long; the
        /// unmeasurable file-name case below expects 0 there.
        /// </summary>
        private static List<(FindingState, AuditSeverity, long)> Rows(AuditSection s) =>
            s.Findings.SelectMany(f => f.Rows).Select(r => (r.State, r.Severity, r.ElemIdValue)).ToList();

        [Fact]
        public void NamingChecksPassSchemaNamesAndFlagOthers()
        {
            // One naming sheet (Building-Type-Floor with allowed codes) for levels and one, bound by its sheet name, for model files.
            Assert.True(NamingSchemaStore.TryLoad(NamingTests.WriteSchemaWorkbook("Level Names", "Model File Naming"), out string error), error);
            // try/finally makes Unload run even when an assertion fails.
            try
            {
                var rules = AuditRuleset.Defaults();
                // The title, the file name and the level all follow the loaded schema, so both the
                // file check (NamingCheck) and the level check (NamingAuditCheck) start with no
                // findings.
                var doc = new Document("B1-FFL-L01", "/models/B1-FFL-L01.rvt");
                Level.Create(doc, 0).Name = "B1-FFL-L01";
                Assert.Empty(Run(doc, rules, new NamingCheck()).Findings);
                Assert.Empty(Run(doc, rules, new NamingAuditCheck()).Findings);

                // XYZ is not among the allowed codes, so this level should come back
                // NotInVocabulary. B1-FFL lacks its floor part, so the next level should come back
                // Malformed.
                var odd = Level.Create(doc, 10);
                odd.Name = "B1-XYZ-L01";
                var stub = Level.Create(doc, 20);
                stub.Name = "B1-FFL";
                // Rows are sorted by element id, so the result does not depend on the order in
                // which the check emits them.
                Assert.Equal(new[] { (FindingState.NotInVocabulary, AuditSeverity.Warning, odd.Id.Value), (FindingState.Malformed, AuditSeverity.Warning, stub.Id.Value) },
                    Rows(Run(doc, rules, new NamingAuditCheck())).OrderBy(r => r.Item3));
                // NamingCheck reads the file name from the path, not the title, since all three
                // documents here share the title "x".
                Assert.Equal(FindingState.NotInVocabulary, Rows(Run(new Document("x", "/models/B1-SSL-L09.rvt"), rules, new NamingCheck())).Single().Item1);
                Assert.Equal(FindingState.Malformed, Rows(Run(new Document("x", "/models/B1-FFL.rvt"), rules, new NamingCheck())).Single().Item1);
                // An empty path leaves nothing to measure. A single Info row with element id 0 is
                // expected rather than a naming state.
                Assert.Equal((FindingState.Unmeasurable, AuditSeverity.Info, 0L), Rows(Run(new Document("x", ""), rules, new NamingCheck())).Single());
            }
            finally
            {
                NamingSchemaStore.Unload();
            }
            // Once the schema is unloaded, the level check reports itself unconfigured under
            // default rules. Whether it is configured hangs on the store, not on the ruleset.
            Assert.False(new NamingAuditCheck().IsConfigured(AuditRuleset.Defaults(), out _));
        }

        [Fact]
        public void CoordinateCheckPassesExpectedBasePointAndFlagsDrift()
        {
            var doc = new Document();
            var basePoint = BasePoint.GetProjectBasePoint(doc);
            // Parameter values are in feet. 10 ft is 3048 mm, which is 2 mm from the expected 3050
            // mm and inside the 5 mm tolerance.
            basePoint.AddParameter("E/W", StorageType.Double, BuiltInParameter.BASEPOINT_EASTWEST_PARAM).Set(10.0);
            var north = basePoint.AddParameter("N/S", StorageType.Double, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
            north.Set(0.0);
            basePoint.AddParameter("Elev", StorageType.Double, BuiltInParameter.BASEPOINT_ELEVATION_PARAM).Set(0.0);
            var rules = AuditRuleset.Defaults();
            var expected = rules.Coordinates.Expected;
            expected.Enabled = true;
            expected.EastWestMm = 3050;
            expected.PositionToleranceMm = 5;
            expected.AngleToleranceDeg = 0.5;

            // Within tolerance, only the two base point locations are listed (as information).
            Assert.Equal(new[] { FindingState.Ok, FindingState.Ok }, Rows(Run(doc, rules, new CoordinateAlignmentCheck())).Select(r => r.Item1));

            // 1 ft north is 304.8 mm away from the value the first run accepted. The rotation of
            // π/6 is 30°, well past the 0.5° angle tolerance.
            north.Set(1.0);
            doc.ActiveProjectLocation.Position = new ProjectPosition(0, 0, 0, Math.PI / 6);
            // Ok rows are dropped, leaving only the drift rows.
            var drift = Rows(Run(doc, rules, new CoordinateAlignmentCheck())).Where(r => r.Item1 != FindingState.Ok).ToList();
            // Distinct folds the drift rows into one tuple. Every non-Ok row must be an
            // OutOfTolerance warning on the base point.
            Assert.Equal(new[] { (FindingState.OutOfTolerance, AuditSeverity.Warning, basePoint.Id.Value) }, drift.Distinct());
            // The count shows that the drift produced two such rows, not one.
            Assert.Equal(2, drift.Count);
        }

        [Fact]
        public void EnvelopeAndLevelBandChecksPassElementsInsideAndFlagOutliers()
        {
            // Grids span 0..100 ft each way, levels sit at 0 and 10 ft; the tolerance is 1 m (3.28 ft).
            var doc = new Document();
            doc.AddElement(new Grid { Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(100, 0, 0)) });
            doc.AddElement(new Grid { Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 100, 0)) });
            Level ground = Level.Create(doc, 0), first = Level.Create(doc, 10);
            var walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls);
            // Each wall sits at y = 50, inside the grid span. Its base constraint parameter ties
            // it to a level, which lets the band check judge its height against that level.
            Wall Wall(double x, double z, Level level)
            {
                var w = doc.AddElement(new Wall { Category = walls, Location = new LocationPoint(new XYZ(x, 50, z)) });
                w.AddParameter("Base Constraint", StorageType.ElementId, BuiltInParameter.WALL_BASE_CONSTRAINT).Set(level.Id);
                return w;
            }
            // At x = 50 and z = 5 on the ground level, this wall is inside the envelope and inside
            // the ground level's band.
            Wall(50, 5, ground);
            var rules = AuditRuleset.Defaults();
            rules.Envelope.ToleranceMm = 1000;
            rules.Envelope.CheckLevelBands = true;
            // The scope limits both checks to walls.
            rules.Scope.Categories.Add(new CategoryScope { BuiltInCategory = "OST_Walls" });
            Assert.Empty(Run(doc, rules, new EnvelopeCheck()).Findings);
            Assert.Empty(Run(doc, rules, new LevelBandCheck()).Findings);

            var far = Wall(200, 5, ground);          // 96.7 ft east of the padded envelope
            var sunk = Wall(50, 5, first);           // 1.7 ft below the first level's band
            AuditRow outside = Run(doc, rules, new EnvelopeCheck()).Findings.Single().Rows.Single();
            Assert.Equal((FindingState.OutOfTolerance, far.Id.Value), (outside.State, outside.ElemIdValue));
            // MeasuredValue is in millimetres: 100 ft beyond the grids × 304.8 = 30480 mm, less
            // the 1000 mm tolerance, gives 29480.
            Assert.Equal(100 * 304.8 - 1000, outside.MeasuredValue.Value, 6);
            AuditRow below = Run(doc, rules, new LevelBandCheck()).Findings.Single().Rows.Single();
            Assert.Equal((FindingState.OutOfTolerance, sunk.Id.Value), (below.State, below.ElemIdValue));
            // The wall sits 5 ft below the first level at 10 ft. That is 1524 mm, less 1000 mm,
            // giving 524 mm.
            Assert.Equal(5 * 304.8 - 1000, below.MeasuredValue.Value, 6);

            rules.Envelope.CheckLevelBands = false;
            // With the band switch off, LevelBandCheck reports itself unconfigured.
            Assert.False(new LevelBandCheck().IsConfigured(rules, out _));
        }

        [Fact]
        public void FamilyHostCheckPassesHostedInstancesAndFlagsMissingDeletedAndOrphanedHosts()
        {
            var doc = new Document();
            var doors = Category.GetCategory(doc, BuiltInCategory.OST_Doors);
            // The family's placement type is the hosted one, so its instances are expected to have
            // a host.
            var family = doc.AddElement(new Family { Name = "Door", FamilyPlacementType = FamilyPlacementType.OneLevelBasedHosted });
            var symbol = doc.AddElement(new FamilySymbol { Name = "900", Family = family, Category = doors });
            var wall = doc.AddElement(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
            FamilyInstance Door(Element host) => doc.AddElement(new FamilyInstance { Category = doors, Symbol = symbol, Host = host });
            var parent = Door(wall);
            // An empty ruleset is enough here: the check runs without any rule values.
            Assert.Empty(Run(doc, new AuditRuleset(), new FamilyHostCheck()).Findings);

            // Three failures: loose never had a host (Empty); stranded's host is deleted
            // (Corrupt); nested belongs to a parent that is deleted (Corrupt). The deleted parent
            // itself is expected to give no row.
            var loose = Door(null);
            var gone = doc.AddElement(new Wall { Category = wall.Category });
            var stranded = Door(gone);
            var nested = Door(null);
            parent.AddSubComponent(nested);
            doc.Delete(gone.Id);
            doc.Delete(parent.Id);
            Assert.Equal(new[] { (FindingState.Empty, AuditSeverity.Warning, loose.Id.Value), (FindingState.Corrupt, AuditSeverity.Warning, stranded.Id.Value), (FindingState.Corrupt, AuditSeverity.Warning, nested.Id.Value) },
                Rows(Run(doc, new AuditRuleset(), new FamilyHostCheck())).OrderBy(r => r.Item3));
        }

        [Fact]
        public void DisconnectedCheckPassesAClosedRunAndFlagsOpenEnds()
        {
            var doc = new Document();
            var type = doc.AddElement(new PipeType { Name = "Standard", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves) });
            // Each pipe lies at z = 0 between the two points given. Invalid ids are passed for the
            // two ids around the type.
            Pipe Pipe(double x0, double y0, double x1, double y1) => Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, ElementId.InvalidElementId, type.Id, ElementId.InvalidElementId, new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));
            var a = Pipe(0, 0, 10, 0);
            var b = Pipe(10, 0, 10, 10);
            var c = Pipe(10, 10, 0, 0);
            // Each pipe's connector 1 is joined to the next pipe's connector 0. This closes the
            // loop a→b→c→a, so no connector is left open.
            a.ConnectorManager.Lookup(1).ConnectTo(b.ConnectorManager.Lookup(0));
            b.ConnectorManager.Lookup(1).ConnectTo(c.ConnectorManager.Lookup(0));
            c.ConnectorManager.Lookup(1).ConnectTo(a.ConnectorManager.Lookup(0));
            Assert.Empty(Run(doc, new AuditRuleset(), new DisconnectedElementCheck()).Findings);

            // Breaking c–a leaves c's connector 1 and a's connector 0 open. Both pipes are flagged
            // Critical, and b, connected at both ends, is not flagged.
            c.ConnectorManager.Lookup(1).DisconnectFrom(a.ConnectorManager.Lookup(0));
            AuditFinding open = Run(doc, new AuditRuleset(), new DisconnectedElementCheck()).Findings.Single();
            Assert.Equal(new[] { (FindingState.OutOfTolerance, AuditSeverity.Critical, a.Id.Value), (FindingState.OutOfTolerance, AuditSeverity.Critical, c.Id.Value) },
                open.Rows.Select(r => (r.State, r.Severity, r.ElemIdValue)).OrderBy(r => r.ElemIdValue));
            // EvidenceCount matches the two open ends.
            Assert.Equal(2, open.EvidenceCount);
        }

        [Fact]
        public void AreaAndSpaceChecksFlagTheirOwnCategory()
        {
            var doc = new Document();
            // Every element gets the same number. Only the category and whether a location point
            // is set differ, so those are what the definitions below tell apart.
            SpatialElement Add(SpatialElement e, BuiltInCategory category, bool placed)
            {
                e.Category = Category.GetCategory(doc, category);
                e.Number = "7";
                e.Location = placed ? new LocationPoint(new XYZ(0, 0, 0)) : null;
                return doc.AddElement(e);
            }
            long unplacedArea = Add(new SpatialElement(), BuiltInCategory.OST_Areas, false).Id.Value;
            long zeroArea = Add(new SpatialElement(), BuiltInCategory.OST_Areas, true).Id.Value;
            long unplacedSpace = Add(new Autodesk.Revit.DB.Mechanical.Space(), BuiltInCategory.OST_MEPSpaces, false).Id.Value;
            Add(new Autodesk.Revit.DB.Mechanical.Space(), BuiltInCategory.OST_MEPSpaces, true);
            // Each call builds an McDefinitionCheck from the registry definition found by key, and
            // returns the flagged element ids in ascending order.
            long[] Flagged(string key) => Rows(Run(doc, AuditRuleset.Defaults(), new McDefinitionCheck(CheckRegistry.FindCheck(key)))).Select(r => r.Item3).OrderBy(i => i).ToArray();

            // The three area definitions each flag a different set of areas: only the unplaced
            // one, only the placed one, or both. The space definition flags only the unplaced
            // space. No definition reaches across into the other category.
            Assert.Equal(new[] { unplacedArea }, Flagged(StringTable.StringAt4166()));
            Assert.Equal(new[] { zeroArea }, Flagged(StringTable.StringAt4169()));
            Assert.Equal(new[] { unplacedArea, zeroArea }, Flagged(StringTable.StringAt4172()));
            Assert.Equal(new[] { unplacedSpace }, Flagged(StringTable.StringAt4175()));
        }

        [Fact]
        public void ModelCheckerDefinitionCheckGradesItsValueAgainstTheRule()
        {
            McCheckDef north = CheckRegistry.FindCheck(StringTable.GetTableString4061());
            // The definition's rule is PassFailValue, so the section reports its outcome through
            // ValuePassed.
            Assert.Equal(McRule.PassFailValue, north.Rule);
            var doc = new Document();
            var reading = BasePoint.GetProjectBasePoint(doc).AddParameter("N/S", StorageType.Double, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM);
            reading.Set(10.0);
            var rules = AuditRuleset.Defaults();
            // The expected value must equal 10. A reading of 10.0 passes, and the later reading of
            // 10.5 fails.
            rules.ModelChecker.PbpNorthSouth = new McExpectedValue { Value = 10, MustEqual = true };
            Assert.True(Run(doc, rules, new McDefinitionCheck(north)).ValuePassed);

            reading.Set(10.5);
            Assert.False(Run(doc, rules, new McDefinitionCheck(north)).ValuePassed);
            // A definition whose key the check cannot resolve is unconfigured and must give a
            // reason.
            Assert.False(new McDefinitionCheck(new McCheckDef { Key = "none" }).IsConfigured(rules, out string reason));
            Assert.NotNull(reason);
        }
    }
}
