/*
 * Exercises the audit end to end. It covers a run over every built-in check with its score, the
 * ruleset's JSON round trip, and the merge of a company file with rules stored in the model. It
 * also covers both workbook exports, fixes and view commands sent through AuditEventHandler, code
 * format matching and the model checker XML loader. Project builds the shared fixture, and Send
 * drives the handler as a request from the window would. Tests that write files or fill the static
 * company cache undo that in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using App.Resources;
using Audit.Checks;
using AuditChecks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CadWallImport;
using ClosedXML.Excel;
using PELBEZA.Models;
using PELBEZA.UI;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class AuditTests
    {
        // A project whose information carries Client = ACME and an empty Number; the rules expect
        // another client (critical), a number (warning) and a Status parameter it lacks (info).
        private static (Document doc, UIDocument uidoc, AuditRuleset rules) Project()
        {
            // The document path is empty.
            var doc = new Document("Audited", "");
            var info = doc.ProjectInformation;
            info.AddParameter("Client", StorageType.String).Set("ACME");
            info.AddParameter("Number", StorageType.String).Set("");
            var rules = AuditRuleset.Defaults();
            // The client differs, so the run should give Malformed and Critical. The number is
            // empty, giving Empty and Warning. Status is not on the element at all, giving
            // NotBound and Info.
            rules.ProjectInfo.Add(new ExpectedValue { ParameterName = "Client", Expected = "Contoso", Severity = AuditSeverity.Critical });
            rules.ProjectInfo.Add(new ExpectedValue { ParameterName = "Number", Severity = AuditSeverity.Warning });
            rules.ProjectInfo.Add(new ExpectedValue { ParameterName = "Status", Severity = AuditSeverity.Info });
            return (doc, new UIDocument(doc), rules);
        }

        private static AuditReply Send(UIDocument uidoc, AuditRequest request)
        {
            var handler = new AuditEventHandler(uidoc.Document);
            AuditReply reply = null;
            handler.Finished += (s, r) => reply = r;
            // The handler takes one pending request at a time. A second TrySetRequest before
            // Execute is refused.
            Assert.True(handler.TrySetRequest(request));
            Assert.False(handler.TrySetRequest(new AuditRequest()));
            // The request runs inside Execute, against the UIApplication's active document.
            // Finished hands the reply back.
            handler.Execute(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()) { ActiveUIDocument = uidoc });
            // A null reply means Finished was not raised during Execute.
            Assert.NotNull(reply);
            return reply;
        }

        [Fact]
        public void AuditOfTheBuiltInChecksGivesFindingsOfEachSeverityAndAScore()
        {
            var (doc, uidoc, rules) = Project();
            var checks = AuditChecks3.BuiltInChecks();
            // IndexByKey holding as many entries as there are checks means no two built-in checks
            // share a key.
            Assert.Equal(checks.Count, AuditChecks3.IndexByKey(checks).Count);

            AuditReport report = new AuditRunner().Run(doc, uidoc, rules, checks, null, null);

            Assert.Equal(checks.Count, report.Sections.Count);
            // The assertion names every section that raised an error together with its message.
            Assert.Empty(report.Sections.Where(s => s.Error != null).Select(s => s.Key + ": " + s.Error));
            AuditSection info = report.Sections.Single(s => s.Key == "projectInfo");
            // Sorting in descending order puts Critical, then Warning, then Info, following the
            // enum's numeric order.
            Assert.Equal(new[] { AuditSeverity.Critical, AuditSeverity.Warning, AuditSeverity.Info },
                info.Findings.Select(f => f.Severity).OrderByDescending(s => s));
            // States are compared in rule order, matching the three project info rules as added.
            Assert.Equal(new[] { FindingState.Malformed, FindingState.Empty, FindingState.NotBound },
                info.Findings.Select(f => f.Rows.Single().State));
            // Default rules leave the cost code check unconfigured.
            Assert.False(report.Sections.Single(s => s.Key == "costCode").IsConfigured);
            Assert.Equal("Audited", report.Stamp.DocumentTitle);
            Assert.False(report.Score.HasNothingToScore);
            Assert.True(report.Score.Critical >= 1 && report.Score.Warning >= 1 && report.Score.Info >= 1);
            // With findings at every severity, the score is expected to be neither the 100 of a
            // clean model nor 0.
            Assert.InRange(report.Score.Value, 1, 99);
        }

        [Fact]
        public void RulesetRoundTripsThroughJsonAndMergesCompanyUnderProject()
        {
            var rules = AuditRuleset.Defaults();
            rules.Title = "Office";
            // The toggle both disables costCode and overrides its severity. Both settings must
            // survive serialization.
            rules.Checks.Add(new CheckToggle { Key = "costCode", Enabled = false, Severity = AuditSeverity.Error });
            rules.Envelope.ToleranceMm = 2500;
            rules.Coordinates.Expected.Enabled = true;
            rules.ModelChecker.PbpAngle = new McExpectedValue { Value = 12.5, MustEqual = false };
            rules.Scope.Categories.Add(new CategoryScope { BuiltInCategory = "OST_Walls", Display = "Walls" });
            rules.ProjectInfo.Add(new ExpectedValue { ParameterName = "Client", Expected = "Contoso", MatchCase = true });

            AuditRuleset back = RulesetSerializer.Deserialize(RulesetSerializer.Serialize(rules), out string error);
            Assert.Null(error);
            Assert.Equal("Office", back.Title);
            Assert.False(back.IsCheckEnabled("costCode"));
            // SeverityFor returns the stored Error rather than the Info fallback.
            Assert.Equal(AuditSeverity.Error, back.SeverityFor("costCode", AuditSeverity.Info));
            Assert.Equal(2500, back.Envelope.ToleranceMm);
            Assert.True(back.Coordinates.Expected.Enabled);
            Assert.False(back.ModelChecker.PbpAngle.MustEqual);
            Assert.Equal("OST_Walls", back.Scope.Categories.Single().BuiltInCategory);
            Assert.True(back.ProjectInfo.Single().MatchCase);
            // Codes was not changed, so the two code rules that Defaults supplied come back.
            Assert.Equal(2, back.Codes.Count);
            // Malformed JSON yields null plus an error text instead of an exception.
            Assert.Null(RulesetSerializer.Deserialize("{ not json", out error));
            Assert.NotNull(error);

            // Company file: check toggles and project info. Project (in the model): project info; its
            // object blocks (envelope...) always win, being present in every stored ruleset.
            string company = Path.Combine(TestEnvironment.NewFolder(), "rules.json");
            Assert.True(AuditRulesetCache.TrySaveCompanyFile(rules, company, out error), error);
            var doc = new Document();
            var project = AuditRuleset.Defaults();
            project.ProjectInfo.Add(new ExpectedValue { ParameterName = "Number" });
            // The project ruleset goes into the model through a SaveProjectRules request, the same
            // way the window saves it.
            Assert.Equal("The rules are saved into this model.", Send(new UIDocument(doc),
                new AuditRequest { Action = AuditAction.SaveProjectRules, RulesJson = RulesetSerializer.Serialize(project) }).Line);
            try
            {
                AuditRuleset merged = AuditRulesetCache.BuildAuditRuleset(doc, out MergeReport merge);
                Assert.True(merge.CompanyFileFound && merge.ProjectRulesFound);
                // Project info comes only from the project rules: the company's Client rule is
                // replaced, not added to.
                Assert.Equal("Number", merged.ProjectInfo.Single().ParameterName);
                // The 2500 mm tolerance from the company file loses to the project's default
                // 10000, because the project's envelope block wins.
                Assert.Equal(10000, merged.Envelope.ToleranceMm);
                // The company file's toggle still disables costCode.
                Assert.False(merged.IsCheckEnabled("costCode"));
                // BlockSource records, per rules block, which source supplied it.
                Assert.Equal(RuleBlockSource.Project, merged.BlockSource[global::App.Resources.StringTable.StringAt469()]);
                Assert.Equal(RuleBlockSource.Company, merged.BlockSource[global::App.Resources.StringTable.StringAt464()]);
                Assert.Equal(RuleBlockSource.Project, merged.BlockSource[global::App.Resources.StringTable.StringAt510()]);
            }
            finally
            {
                File.Delete(company);
                // Removes both the file and the cached company ruleset, so later tests see no
                // company rules.
                AuditRulesetCache.ClearCompanyRuleset();
            }
        }

        [Fact]
        public void ProjectRulesAreKeptInAndClearedFromTheModel()
        {
            var doc = new Document();
            var uidoc = new UIDocument(doc);
            var rules = AuditRuleset.Defaults();
            // A 9000-character title makes a long JSON body, which must come back from storage
            // unchanged.
            rules.Title = new string('x', 9000);
            string json = RulesetSerializer.Serialize(rules);

            Send(uidoc, new AuditRequest { Action = AuditAction.SaveProjectRules, RulesJson = json });
            Assert.Equal(json, RulesetStorage.ReadRuleset(doc, out string failure));
            Assert.Null(failure);
            // Saving creates exactly one DataStorage element in the model.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage)).ToElements());
            Assert.Equal(rules.Title, AuditRulesetCache.BuildAuditRuleset(doc, out MergeReport merge).Title);

            AuditReply cleared = Send(uidoc, new AuditRequest { Action = AuditAction.ClearProjectRules });
            Assert.Null(cleared.Error);
            Assert.False(RulesetStorage.HasRuleset(doc));
            // After clearing, the merged rules no longer carry the saved title.
            Assert.False(AuditRulesetCache.BuildAuditRuleset(doc, out merge).Title == rules.Title);
        }

        [Fact]
        public void PowerBiExportWritesItsWorkbook()
        {
            var (doc, uidoc, rules) = Project();
            string folder = TestEnvironment.NewFolder();
            AuditReply reply = Send(uidoc, new AuditRequest
            {
                Action = AuditAction.RunPowerBiExport, Rules = rules, PbiFolder = folder, RulesetTitle = "Office", AddinVersion = "1.0.0"
            });
            Assert.Null(reply.Error);
            Assert.Equal(folder, Path.GetDirectoryName(reply.Path));
            using (var wb = new XLWorkbook(reply.Path))
            {
                // The order of worksheets is part of the expected output.
                Assert.Equal(new[] { "Audit", "Audit_Checks", "Audit_Elements", "Audit_Locations", "Audit_Meta" }, wb.Worksheets.Select(w => w.Name));
                var checks = wb.Worksheet("Audit_Checks");
                // Skip(1) passes the header row. Column 12 holds the check key and column 5 the
                // result.
                var row = checks.RowsUsed().Skip(1).Single(r => r.Cell(12).GetString() == "projectInfo");
                Assert.Equal("Fail", row.Cell(5).GetString());
                // The check id is derived from the key alone, so every export gives a check the
                // same id.
                string id = DeterministicGuid.ComputeNameBasedGuid("projectInfo");
                Assert.Equal(id, row.Cell(2).GetString());
                // The three project info findings each give one element row under the check id.
                Assert.Equal(3, wb.Worksheet("Audit_Elements").RowsUsed().Count(r => r.Cell(1).GetString() == id));
                // One row per built-in check, plus the header.
                Assert.Equal(AuditChecks3.BuiltInChecks().Count + 1, checks.RowsUsed().Count());
                Assert.Equal("Office", wb.Worksheet("Audit").Cell(2, 4).GetString());
                // fail_count (column 11) counts the checks whose result is Fail.
                Assert.Equal(checks.RowsUsed().Count(r => r.Cell(5).GetString() == "Fail").ToString(), wb.Worksheet("Audit").Cell(2, 11).GetString());
            }
            // A folder that does not exist makes the export fail with an error in the reply.
            Assert.NotNull(Send(uidoc, new AuditRequest { Action = AuditAction.RunPowerBiExport, PbiFolder = Path.Combine(folder, "gone") }).Error);
        }

        [Fact]
        public void FixesAreAppliedInOneTransactionAndRowsAreShownAndIsolated()
        {
            var (doc, uidoc, rules) = Project();
            var checks = new List<IAuditCheck> { new ProjectInfoAuditCheck() };
            AuditReport report = new AuditRunner().Run(doc, uidoc, rules, checks, null, null);
            // Only the client mismatch has a fix: the expected value is known. The empty number
            // and the missing Status have nothing to write.
            var rows = report.AllRows.Where(r => r.HasFix).ToList();
            Assert.Single(rows);

            // The request sends the rows together with the checks indexed by key and the rules.
            AuditReply reply = Send(uidoc, new AuditRequest { Action = AuditAction.ApplyFixes, Rows = rows, Checks = AuditChecks3.IndexByKey(checks), Rules = rules });
            Assert.Equal(1, reply.Fixed_);
            // Fixed_ counts the applied fixes, and the client now holds the expected value.
            Assert.Equal("Contoso", doc.ProjectInformation.LookupParameter("Client").AsString());

            var wall = doc.AddElement(new Wall { Name = "W" });
            var other = doc.AddElement(new Wall { Name = "Other" });
            var view = doc.AddElement(new ViewPlan { Name = "Level 1" });
            // Isolation acts on the active view, so one is set before the view commands are sent.
            doc.ActiveView = view;
            Assert.Null(Send(uidoc, new AuditRequest { Action = AuditAction.Show, IdValues = new List<long> { wall.Id.Value } }).Error);
            // Show leaves the shown ids selected.
            Assert.Equal(new[] { wall.Id }, uidoc.Selection.GetElementIds());
            Send(uidoc, new AuditRequest { Action = AuditAction.Isolate, IdValues = new List<long> { wall.Id.Value } });
            Assert.True(other.IsHidden(view));
            Assert.False(wall.IsHidden(view));
            Send(uidoc, new AuditRequest { Action = AuditAction.ResetIsolation });
            // Resetting isolation makes the other wall visible again.
            Assert.False(other.IsHidden(view));
            // An id with no element behind it makes isolation fail with an error.
            Assert.NotNull(Send(uidoc, new AuditRequest { Action = AuditAction.Isolate, IdValues = new List<long> { 999999 } }).Error);
        }

        [Fact]
        public void CodeAndWarningChecksPassCleanModelsAndFlagBadOnes()
        {
            var doc = new Document();
            var walls = Category.GetCategory(doc, BuiltInCategory.OST_Walls);
            var set = new CategorySet();
            set.Insert(walls);
            // BOQ is bound to walls as an instance parameter, so each wall can carry its own code.
            doc.ParameterBindings.Insert(new InternalDefinition { Name = "BOQ" }, new InstanceBinding(set));
            Wall Wall(string code) { var w = doc.AddElement(new Wall { Name = code, Category = walls }); w.AddParameter("BOQ", StorageType.String).Set(code); return w; }
            var good = Wall("XY-12");
            var rules = AuditRuleset.Defaults();
            // Uses the rule keyed costCode if present, else the first code rule.
            CodeRule rule = rules.Code("costCode") ?? rules.Codes[0];
            rule.Enabled = true;
            rule.Parameter = new ParameterRef { Name = "BOQ" };
            // The format is inferred from the sample AB-01. XY-12 fits it, and the later 12345
            // does not.
            rule.Format = CodeFormatInference.Infer("AB-01", null);
            rule.Categories.Add(new CategoryScope { BuiltInCategory = "OST_Walls", Display = "Walls" });
            var checks = new List<IAuditCheck> { new CostCodeCheck(), new AuditChecks2.WarningCheck() };
            var runner = new AuditRunner();

            AuditReport clean = runner.Run(doc, new UIDocument(doc), rules, checks, null, null);
            Assert.All(clean.Sections, s => Assert.True(s.Ran && s.Findings.Count == 0, s.Key));
            // With no findings, the score is 100.
            Assert.Equal(100, clean.Score.Value);

            var bad = Wall("12345");
            // The first warning names both walls and the second names only the bad one. The later
            // check on row counts expects 2 and 1.
            doc.AddWarning(new FailureMessage(new FailureDefinitionId(System.Guid.NewGuid()), FailureSeverity.Warning, "Walls overlap").SetFailingElements(new[] { good.Id, bad.Id }));
            doc.AddWarning(new FailureMessage(new FailureDefinitionId(System.Guid.NewGuid()), FailureSeverity.Warning, "Room not enclosed").SetFailingElement(bad.Id));
            AuditReport flagged = runner.Run(doc, new UIDocument(doc), rules, checks, null, null);
            // Sections follow the order of the checks list, so section 0 is the cost code check.
            // Only the bad wall fails the format.
            Assert.Equal(new[] { bad.Id.Value }, flagged.Sections[0].Findings.SelectMany(f => f.Rows).Select(r => r.ElemIdValue));
            Assert.Equal(FindingState.Malformed, flagged.Sections[0].Findings.Single().Rows.Single().State);
            Assert.Equal(new[] { 2, 1 }, flagged.Sections[1].Findings.Select(f => f.Rows.Count));
            // These findings take the score all the way down to 0.
            Assert.Equal(0, flagged.Score.Value);
        }

        [Fact]
        public void CodeFormatSplitsABlankGapByLengthAndHoldsEveryPatternOptionToTheWholeSection()
        {
            // There is no default separator, so nothing marks where the digits end and the pattern
            // begins. The exact length of 2 decides that split.
            var format = new CodeFormat { Separator = "" };
            format.Sections.Add(new CodeSection { Index = 1, Kind = SectionKind.Letters, SeparatorAfter = "-" });
            format.Sections.Add(new CodeSection { Index = 2, Kind = SectionKind.Digits, LengthMode = LengthMode.Exact, MinLength = 2 });
            format.Sections.Add(new CodeSection { Index = 3, Kind = SectionKind.Pattern, PatternText = "C|ZONE1", MatchCase = true });
            CompiledCodeFormat compiled = format.Compile(out _);
            // AB-01C is read as AB, then "-", then 01 (exactly two digits), and the remaining C
            // matches the pattern option C.
            Assert.Equal(CodeMatchOutcome.Match, compiled.Match("AB-01C").Outcome);
            // The remainder CX starts with C but is not wholly C or ZONE1. A pattern option must
            // match the whole section, not a prefix of it.
            Assert.NotEqual(CodeMatchOutcome.Match, compiled.Match("AB-01CX").Outcome);
        }

        [Fact]
        public void ReportIsExportedToAWorkbookWithSummaryFindingsAndBaseline()
        {
            var (doc, uidoc, rules) = Project();
            var checks = AuditChecks3.BuiltInChecks();
            AuditReport report = new AuditRunner().Run(doc, uidoc, rules, checks, null, null);
            string path = Path.Combine(TestEnvironment.NewFolder(), "audit.xlsx");
            ReportExporter.Export(report, rules, path);

            using (var wb = new XLWorkbook(path))
            {
                Assert.Equal(new[] { StringTable.CachedString1003(), StringTable.CachedString1765(), StringTable.CachedString1773() }, wb.Worksheets.Select(w => w.Name));
                var summary = wb.Worksheet(1);
                // Cell B3 of the summary sheet holds the document title, and B6 holds the score
                // headline.
                Assert.Equal("Audited", summary.Cell(3, 2).GetString());
                Assert.Equal(report.Score.Headline, summary.Cell(6, 2).GetString());
                // Column 4 of the summary sheet has one numeric cell per check.
                Assert.Equal(checks.Count, summary.Column(4).CellsUsed().Count(c => c.DataType == XLDataType.Number));
                var findings = wb.Worksheet(2);
                // The findings sheet has one row per report row, plus the header.
                Assert.Equal(report.AllRows.Count() + 1, findings.RowsUsed().Count());
                var critical = findings.RowsUsed().Single(r => r.Cell(3).GetString() == "Critical");
                // Columns 4, 11 and 12 of the critical row hold the state, the value found and the
                // value expected.
                Assert.Equal(new[] { "Malformed", "ACME", "Contoso" }, new[] { critical.Cell(4), critical.Cell(11), critical.Cell(12) }.Select(c => c.GetString()));
                var baseline = wb.Worksheet(3);
                // Cell B5 of the baseline sheet holds the score.
                Assert.Equal(report.Score.Value, baseline.Cell(5, 2).GetValue<int>());
                Assert.Contains(baseline.RowsUsed().Skip(1), r => r.Cell(1).GetString() == "projectInfo" && r.Cell(3).GetString() == "Critical");
            }
            Assert.Throws<System.ArgumentNullException>(() => ReportExporter.Export(null, rules, path + "2"));
            // A null report throws before any file is written.
            Assert.False(File.Exists(path + "2"));
        }

        [Fact]
        public void ModelCheckerRulesAreLoadedFromTheirXmlFile()
        {
            // The file's element and attribute names are hidden strings: the test writes them through
            // the same stand-in members the loader reads.
            XElement Check(string name, bool exact, params XElement[] criteria) => new XElement(StringTable.Bn(),
                new XAttribute(StringTable.GetCachedString4619(), name), new XAttribute(StringTable.GetCachedString4615(), StringTable.GetCachedString4616()),
                new XAttribute(StringTable.StringAt4353(), exact ? StringTable.StringAt4354() : "no"), criteria);
            // A criterion carries three attributes: its kind, its type and its value.
            XElement Criterion(string kind, string type, string value) => new XElement(StringTable.StringAt4352(),
                new XAttribute(StringTable.CachedString800(), kind), new XAttribute(StringTable.StringAt4337(), type), new XAttribute(StringTable.StringAt4333(), value));
            XElement Container(string flag, params XElement[] checks) => new XElement(StringTable.StringAt4328(), new XAttribute(StringTable.GetCachedString4613(), flag), checks);
            // The first container holds five checks. Their values cover an exact number, a
            // negative number, a text that is not a number, a name padded with spaces and a
            // parameter name. The second container carries a different flag value.
            var xml = new XElement("Root",
                Container("on",
                    Check(StringTable.GetTableString4062(), true, Criterion("k", StringTable.StringAt4329(), "12.5")),
                    Check(StringTable.StringAt4066(), false, Criterion("k", StringTable.StringAt4330(), "-3")),
                    Check(StringTable.StringAt4069(), false, Criterion("k", StringTable.StringAt4331(), "n/a")),
                    Check(StringTable.StringAt4149(), false, Criterion(StringTable.GetStringAt1542(), StringTable.StringAt439(), " Shared Levels ")),
                    Check(StringTable.StringAt4219(), false, Criterion(StringTable.GetStringAt1618(), "BOQ Code", ""))),
                Container("x" + StringTable.GetCachedString4614(), Check(StringTable.StringAt4072(), true, Criterion("k", StringTable.StringAt4332(), "90"))));
            string path = Path.Combine(TestEnvironment.NewFolder(), "checker.xml");
            xml.Save(path);

            ModelCheckerRules rules = ModelCheckerRulesLoader.LoadRules(path, out List<string> notes);
            Assert.Equal("checker.xml", rules.SourceFile);
            // 12.5 marked exact gives MustEqual true. -3 is not exact, so MustEqual is false.
            Assert.Equal((12.5, true), (rules.PbpNorthSouth.Value, rules.PbpNorthSouth.MustEqual));
            Assert.Equal((-3.0, false), (rules.PbpEastWest.Value, rules.PbpEastWest.MustEqual));
            // Neither the unparsable value nor the check in the second container sets a value, so
            // both stay null.
            Assert.Null(rules.PbpElevation);
            Assert.Null(rules.PbpAngle);
            // The padding around the name is trimmed.
            Assert.Equal("Shared Levels", rules.DatumWorksetName);
            Assert.Equal("BOQ Code", rules.BoqCodeParameter);
            // The loader reports what it skips or cannot read as notes instead of throwing.
            Assert.Equal(4, notes.Count);
            Assert.Contains("Shared Levels", ModelCheckerRulesLoader.DescribeRules(rules));

            File.WriteAllText(path, "<Root><unclosed></Root>");
            // XML that is not well formed throws, unlike content the loader merely cannot use.
            Assert.ThrowsAny<System.Xml.XmlException>(() => ModelCheckerRulesLoader.LoadRules(path, out notes));
            File.WriteAllText(path, "<Root/>");
            ModelCheckerRulesLoader.LoadRules(path, out notes);
            // An empty root loads, giving exactly one note.
            Assert.Equal(new[] { StringTable.StringAt4336() }, notes);
        }
    }
}
