/*
 * Audits a Revit model with three checks: the model file name against a naming schema, element
 * positions against the model envelope, and element heights against the bands of their levels.
 * Each check answers IsConfigured from settings, writes findings and rows into an
 * AuditSectionWriter in Run, and builds Describe text from fields that Run fills. So Describe
 * reads differently before and after a Run. The two position checks share one loop: collect the
 * in-scope elements, note the scope statistics, then test each element's representative point.
 * Lengths are measured in feet and reported in millimetres (1 ft = 304.8 mm).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using App.Resources;
using Audit.Checks;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks2
{
    /// <summary>
    /// Checks that the model file's name follows the naming schema for model files
    /// and that each segment uses an allowed value.
    /// </summary>
    public sealed class NamingCheck : AuditCheckBase
    {
        /// <summary>
        /// Status text from the latest Run. Once set, Describe returns it instead of the schema
        /// summary. Run only assigns it on some paths, so a Run that leaves early can leave the
        /// text of an earlier Run in place.
        /// </summary>
        private string lastStatus;

        public override string Title { get { return StringTable.LoadString4902(); } }
        public override string Key { get { return StringTable.LoadString4903(); } }
        public override string Family { get { return StringTable.NamingCategoryText(); } }

        /// <summary>
        /// Before any status exists, builds a summary from the model-file schema's segment count
        /// and pattern. If no schema is loaded, it returns a table string instead.
        /// </summary>
        public override string Describe(AuditRuleset ruleset)
        {
            if (!string.IsNullOrEmpty(lastStatus))
            {
                return lastStatus;
            }

            NamingSchema schema = NamingSchemaStore.GetSchema(SchemaTarget.ModelFiles);
            if (schema == null)
            {
                return StringTable.LoadString4904();
            }
            return StringTable.LoadString4905() + schema.SegmentCount.ToString()
                + StringTable.LoadString4906() + schema.Pattern + StringTable.CachedString867();
        }

        /// <summary>
        /// Two gates in order: the schema store must be loaded, and it must hold a schema for model
        /// files. Each failure sets its own reason.
        /// </summary>
        public override bool IsConfigured(AuditRuleset ruleset, out string reason)
        {
            reason = null;

            if (!NamingSchemaStore.IsLoaded)
            {
                reason = StringTable.LoadString4859();
                return false;
            }
            if (NamingSchemaStore.GetSchema(SchemaTarget.ModelFiles) == null)
            {
                reason = StringTable.LoadString4907();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Order of exits: no document, then cancellation, then the naming rule switched off, then
        /// no model-file schema. Only after these does the check read the file path, parse the name
        /// and test each segment's vocabulary.
        /// </summary>
        public override void Run(AuditContext ctx, AuditSectionWriter report)
        {
            // A null context is treated like a missing document, so the check is marked skipped
            // rather than failing.
            Autodesk.Revit.DB.Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null)
            {
                report.MarkSkipped(StringTable.LoadString4861());
                return;
            }
            if (ctx.Cancelled)
            {
                report.MarkCancelled();
                return;
            }

            // Missing rules or naming settings fall back to fresh defaults, so CheckDocumentName
            // is read from the default NamingRules when none are set.
            AuditRuleset rules = ctx.Rules ?? new AuditRuleset();
            if (!(rules.Naming ?? new NamingRules()).CheckDocumentName)
            {
                report.MarkSkipped(StringTable.LoadString4908());
                lastStatus = StringTable.LoadString4909();
                return;
            }

            NamingSchema schema = NamingSchemaStore.GetSchema(SchemaTarget.ModelFiles);
            if (schema == null)
            {
                report.MarkNotConfigured(StringTable.LoadString4907());
                return;
            }

            // Warning is the severity used when the ruleset gives none for this check's key. It
            // applies to the malformed and vocabulary findings; the unsaved case always uses Info.
            AuditSeverity sev = rules.SeverityFor(this.Key, AuditSeverity.Warning);

            // Reading PathName is guarded; if it throws, the path stays as the table's empty text
            // and the check takes the unsaved branch below.
            string path = StringTable.EmptyText();
            try
            {
                path = doc.PathName ?? StringTable.EmptyText();
            }
            catch
            {
            }

            // An empty path means the model has no file to name. The check reports one Info row
            // marked Unmeasurable, titled with the document title, and does not try to parse
            // anything.
            if (string.IsNullOrWhiteSpace(path))
            {
                AuditFinding unsaved = report.GetOrAddFinding(StringTable.LoadString4910(), StringTable.LoadString4911(), SubjectKind.Document, AuditSeverity.Info);
                AuditRow unsavedRow = CreateRow(doc, DocumentTitle(doc), AuditSeverity.Info, FindingState.Unmeasurable, schema);
                unsavedRow.Reason = StringTable.LoadString4912();
                report.AddRow(unsaved, unsavedRow);
                lastStatus = StringTable.LoadString4913() + schema.SegmentCount.ToString() + StringTable.LoadString4914();
                return;
            }

            string fileName;
            try
            {
                // If GetFileNameWithoutExtension throws, for example on characters not allowed in
                // a path, the whole path is used as the name.
                fileName = Path.GetFileNameWithoutExtension(path);
            }
            catch
            {
                fileName = path;
            }
            // A blank result, such as for a path that ends in a directory separator, also falls
            // back to the full path, so later steps always have non-blank text.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = path;
            }

            // Counting and parsing both need a separator, so a schema without one skips the check
            // rather than reporting every name as malformed.
            if (string.IsNullOrEmpty(schema.Separator))
            {
                report.MarkSkipped(StringTable.LoadString4915());
                lastStatus = StringTable.LoadString4916() + fileName + StringTable.LoadString4917();
                return;
            }

            List<string> parts;
            // When TryParse rejects the name, the row reports how many parts the separator
            // actually produced. For example, "A-B" with separator "-" gives 2.
            if (!schema.TryParse(fileName, out parts))
            {
                // Stays 1 if the split throws. The count of 1 also chooses the empty suffix in the
                // reason text below, while any other count adds a second table string.
                int count = 1;
                try
                {
                    count = fileName.Split(new string[] { schema.Separator }, StringSplitOptions.None).Length;
                }
                catch
                {
                }

                AuditFinding malformed = report.GetOrAddFinding(StringTable.LoadString4918(), StringTable.LoadString4919(), SubjectKind.Document, sev);
                AuditRow malformedRow = CreateRow(doc, fileName, sev, FindingState.Malformed, schema);
                malformedRow.FoundValue = fileName;
                malformedRow.ExpectedValue = schema.Pattern;
                // The reason joins the file name, the actual part count, the separator and the
                // expected segment count. The found value is the name and the expected value is
                // the pattern.
                malformedRow.Reason = StringTable.StringAt598() + fileName + StringTable.GetString2633()
                    + count.ToString() + StringTable.LoadString4871()
                    + (count == 1 ? StringTable.EmptyText() : StringTable.GetString2895())
                    + StringTable.LoadString4872() + schema.Separator + StringTable.LoadString4920()
                    + schema.SegmentCount.ToString() + StringTable.StringAt434();
                report.AddRow(malformed, malformedRow);

                // Malformed names end the Run here, so the per-segment vocabulary test below only
                // runs on names that TryParse accepted.
                lastStatus = StringTable.LoadString4921() + fileName + StringTable.LoadString4922()
                    + schema.SegmentCount.ToString() + StringTable.LoadString4906() + schema.Pattern
                    + StringTable.LoadString4923() + count.ToString() + StringTable.LoadString4924();
                return;
            }

            // Counts only rows that AddRow accepted, which is why it goes up inside the if rather
            // than on every rejected segment.
            int rejected = 0;
            // Walks the shorter of the two lists, so an extra part or an extra segment is never
            // indexed.
            for (int i = 0; i < schema.Segments.Count && i < parts.Count; i++)
            {
                NamingSegment segment = schema.Segments[i];
                // A segment with no vocabulary accepts any value. Only segments that have a
                // vocabulary and reject the part go on to produce a row.
                if (!segment.HasVocabulary || segment.Accepts(parts[i]))
                {
                    continue;
                }

                // The segment's own Index is shown when positive; otherwise its 1-based position
                // is used. For example, Index 0 at position i = 2 is shown as 3.
                int number = segment.Index > 0 ? segment.Index : i + 1;
                string segmentName = string.IsNullOrWhiteSpace(segment.Name)
                    ? StringTable.LoadString4875() + number.ToString()
                    : segment.Name;

                // The finding title includes the segment number, so each segment gets its own
                // finding and all rows for the same segment land under it.
                AuditFinding finding = report.GetOrAddFinding(
                    StringTable.LoadString4925() + number.ToString(),
                    StringTable.LoadString4926() + segmentName + StringTable.LoadString4876(),
                    SubjectKind.Document, sev);

                AuditRow row = CreateRow(doc, fileName, sev, FindingState.NotInVocabulary, schema);
                row.Subject2 = segmentName;
                row.FoundValue = parts[i];
                row.ExpectedValue = DescribeVocabulary(segment);
                row.Evidence = fileName;
                // A blank part gets a reason without the found text; a non-blank one quotes it.
                // Both forms give the size of the vocabulary and the segment name.
                row.Reason = string.IsNullOrWhiteSpace(parts[i])
                    ? StringTable.LoadString4877() + number.ToString() + StringTable.LoadString4929()
                        + segment.Values.Count.ToString() + StringTable.LoadString4885() + segmentName + StringTable.StringAt434()
                    : StringTable.LoadString4877() + number.ToString() + StringTable.LoadString4927()
                        + parts[i] + StringTable.LoadString4880() + segment.Values.Count.ToString()
                        + StringTable.LoadString4928() + segmentName + StringTable.StringAt434();

                if (report.AddRow(finding, row))
                {
                    rejected++;
                }
            }

            // The final status states the name, segment count and pattern. It ends with one table
            // string when nothing was rejected, or with the number of accepted rows otherwise.
            lastStatus = StringTable.LoadString4921() + fileName + StringTable.LoadString4922()
                + schema.SegmentCount.ToString() + StringTable.LoadString4906() + schema.Pattern
                + StringTable.LoadString4930()
                + (rejected == 0 ? StringTable.LoadString4932() : rejected.ToString() + StringTable.LoadString4931());
        }

        /// <summary>
        /// Shared row factory for the naming rows. The expected value defaults to the schema
        /// pattern, and callers overwrite fields such as FoundValue, ExpectedValue, Subject2 and
        /// Reason after it returns. ApplyDefaultInclusion runs here, before those fields are
        /// changed.
        /// </summary>
        private static AuditRow CreateRow(Autodesk.Revit.DB.Document doc, string subjectText, AuditSeverity severity, FindingState state, NamingSchema schema)
        {
            AuditRow row = new AuditRow
            {
                Subject = SubjectKind.Document,
                SubjectText = subjectText,
                Severity = severity,
                State = state,
                Confidence = MatchConfidence.Category,
                IsEditable = true,
                Where = StringTable.LoadString4933(),
                Subject2 = StringTable.LoadString4934()
            };
            row.ExpectedValue = schema == null ? StringTable.EmptyText() : schema.Pattern;
            row.ApplyDefaultInclusion();
            return row;
        }

        /// <summary>
        /// Falls back to a table string when the title is blank or reading it throws.
        /// </summary>
        private static string DocumentTitle(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                return string.IsNullOrWhiteSpace(doc.Title) ? StringTable.LoadString4935() : doc.Title;
            }
            catch
            {
                return StringTable.LoadString4935();
            }
        }

        /// <summary>The first few allowed codes of a segment, joined for display.</summary>
        private static string DescribeVocabulary(NamingSegment segment)
        {
            // Null values and null or empty codes are dropped before taking at most six. For
            // example, 10 coded values give the first 6 joined; 4 give all 4.
            List<string> codes = segment.Values
                .Select(v => v == null ? StringTable.EmptyText() : (v.Code ?? StringTable.EmptyText()))
                .Where(c => c.Length > 0)
                .Take(6)
                .ToList();

            if (codes.Count == 0)
            {
                return StringTable.EmptyText();
            }

            string joined = string.Join(StringTable.CachedString716(), codes);
            // The suffix is added only when the segment has more values than were shown. Dropped
            // empty codes also count toward Values.Count, so they can add the suffix too.
            if (segment.Values.Count <= codes.Count)
            {
                return joined;
            }
            return joined + StringTable.LoadString4900();
        }
    }

    /// <summary>
    /// Checks that every element in scope lies inside the model envelope.
    /// </summary>
    public sealed class EnvelopeCheck : AuditCheckBase
    {
        /// <summary>
        /// measuredCount, elementCount and envelopeSummary are set by Run and read by Describe.
        /// They are zero or null until the first Run.
        /// </summary>
        private int measuredCount;
        private int elementCount;
        private string envelopeSummary;

        public override string Key { get { return StringTable.LoadString4937(); } }
        public override string Title { get { return "Element is inside the model envelope"; } }
        public override string Family { get { return StringTable.LoadString4938(); } }

        /// <summary>
        /// Needs envelope rules, at least one of grids, levels or base point, and a tolerance above
        /// zero. The first failing condition sets the reason.
        /// </summary>
        public override bool IsConfigured(AuditRuleset ruleset, out string reason)
        {
            reason = null;

            EnvelopeRules rules = ruleset == null ? null : ruleset.Envelope;
            if (rules == null)
            {
                reason = StringTable.LoadString4939();
                return false;
            }
            if (!rules.UseGrids && !rules.UseLevels && !rules.UseBasePoint)
            {
                reason = "The model envelope is not set up. Tick at least one of Grids, Levels or Base point in Naming & export settings.";
                return false;
            }
            if (rules.ToleranceMm <= 0)
            {
                reason = "The envelope needs a positive tolerance.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// With no ruleset or envelope rules, the tolerance comes from a default EnvelopeRules
        /// object.
        /// </summary>
        public override string Describe(AuditRuleset ruleset)
        {
            EnvelopeRules rules = ruleset == null ? new EnvelopeRules() : (ruleset.Envelope ?? new EnvelopeRules());
            string tol = EnvelopeSolver.Human(rules.ToleranceMm);

            // After a Run that found any elements, the text gives measured versus total counts
            // and, when present, the envelope summary. Before that, only the tolerance is shown.
            if (measuredCount > 0 || elementCount > 0)
            {
                return StringTable.LoadString4942()
                    + measuredCount.ToString("N0") + StringTable.StringAt661()
                    + elementCount.ToString("N0") + StringTable.LoadString4943()
                    + (string.IsNullOrEmpty(envelopeSummary)
                        ? StringTable.EmptyText()
                        : StringTable.StringAt696() + envelopeSummary + StringTable.StringAt697())
                    + StringTable.LoadString4944() + tol + StringTable.StringAt434();
            }

            return StringTable.LoadString4945() + tol + StringTable.StringAt434();
        }

        /// <summary>
        /// Unlike NamingCheck, this Run reads ctx.Doc directly without a null check on ctx.
        /// </summary>
        public override void Run(AuditContext ctx, AuditSectionWriter report)
        {
            Autodesk.Revit.DB.Document doc = ctx.Doc;
            ModelEnvelope env = ctx.Envelope;

            // A missing envelope and an unusable one are told apart: the second reports the
            // envelope's own UnusableReason.
            if (env == null || !env.IsUsable)
            {
                report.MarkSkipped(env == null
                    ? "The model envelope could not be built - nothing to compare."
                    : env.UnusableReason);
                return;
            }

            // Stored before any element is tested, so Describe can show it even if the loop is
            // later cancelled or stopped.
            envelopeSummary = env.Describe();
            report.AddNote("Envelope built from " + envelopeSummary + StringTable.StringAt434());

            AuditScopeStats stats;
            // Resetting the counters here means Describe reflects only this Run, not the sum of
            // earlier ones.
            List<Autodesk.Revit.DB.Element> elements = ElementScope.CollectInScopeElements(doc, ctx.Scope, out stats);
            elementCount = elements.Count;
            measuredCount = 0;

            foreach (string line in stats.Lines())
            {
                report.AddNote(StringTable.LoadString4948() + line + StringTable.StringAt434());
            }

            AuditRuleset rulesSrc = ctx.Rules ?? new AuditRuleset();
            AuditSeverity sev = rulesSrc.SeverityFor(Key, AuditSeverity.Warning);
            ElementAuditor locator = new ElementAuditor(doc);

            // Counts elements that had no location at all; they are reported as Info rows and
            // summed in a closing note.
            int before = 0;
            int done = 0;

            foreach (Autodesk.Revit.DB.Element el in elements)
            {
                // Cancellation is tested before the time budget and before each element, so a
                // cancel stops at the next element without writing a skip.
                if (ctx.ShouldCancel != null && ctx.ShouldCancel()) { report.MarkCancelled(); return; }
                // Running out of time marks the section skipped with how far it got, and drops the
                // final progress call and notes.
                if (ctx.OverBudget)
                {
                    report.MarkSkipped("Stopped after "
                        + done.ToString("N0") + " of " + elementCount.ToString("N0")
                        + " elements - out of time. Narrow the audit scope or make a check category-specific.");
                    return;
                }

                done++;
                // Progress is reported every 500 elements and once more after the loop, so the
                // last partial batch is still shown.
                if (done % 500 == 0) { ctx.Progress(Title, 0, 0, done, elementCount); }

                // An element with no point, curve or bounding box cannot be tested. It gets an
                // Info row marked Unmeasurable and is not counted as measured.
                Autodesk.Revit.DB.XYZ pt = ElementLocation.GetRepresentativePoint(el);
                if (pt == null)
                {
                    before++;
                    AuditFinding f = report.GetOrAddFinding("No location to test", StringTable.LoadString4952(), SubjectKind.Element, AuditSeverity.Info);
                    AuditRow row = new AuditRow { Severity = AuditSeverity.Info, State = FindingState.Unmeasurable, Reason = "The element has no point, curve or bounding box to test." };
                    locator.FillAuditRow(el, row);
                    row.ApplyDefaultInclusion();
                    report.AddRow(f, row);
                    continue;
                }

                // Only elements with a point count as measured, so measuredCount can be below
                // elementCount.
                measuredCount++;

                // Feet. Below it is reported in millimetres.
                double overFt = env.OutsideFt(pt.X, pt.Y, pt.Z);
                // Zero or less means inside the envelope; those elements add no row.
                if (overFt <= 0) { continue; }

                // Names the axis that is most out for the reason text; when it is empty, the axis
                // part is left out.
                string whichAxis = env.WorstAxis(pt.X, pt.Y, pt.Z);
                AuditFinding finding = report.GetOrAddFinding("Outside the model envelope", StringTable.LoadString4955(), SubjectKind.Element, sev);

                // MeasuredValue turns feet into millimetres. For example, 0.5 ft outside gives
                // 152.4 mm, while the readable text is produced from the value in feet.
                AuditRow r = new AuditRow
                {
                    Severity = sev,
                    State = FindingState.OutOfTolerance,
                    MeasuredValue = overFt * 304.8,
                    MeasuredUnit = "mm",
                    MeasuredText = ElementAuditor.ToReadableLength(overFt),
                    Evidence = ElementAuditor.FormatPoint(pt),
                    Reason = ElementAuditor.ToReadableLength(overFt) + " beyond "
                        + (string.IsNullOrEmpty(whichAxis) ? StringTable.EmptyText() : StringTable.CachedString716() + whichAxis)
                        + StringTable.LoadString4957()
                };
                locator.FillAuditRow(el, r);
                r.ApplyDefaultInclusion();
                report.AddRow(finding, r);
            }

            ctx.Progress(Title, 0, 0, done, elementCount);

            // The note is added only when some elements had no location, and only if the loop
            // finished.
            if (before > 0)
            {
                report.AddNote(before.ToString("N0") + " were excluded before checking - they have no point, curve or bounding box.");
            }
        }
    }

    /// <summary>
    /// Checks that every element in scope lies within the elevation band of its level.
    /// </summary>
    public sealed class LevelBandCheck : AuditCheckBase
    {
        /// <summary>
        /// Filled by Run and read by Describe, just as in the envelope check.
        /// </summary>
        private int measuredCount;
        private int elementCount;

        public override string Key { get { return StringTable.LoadString4960(); } }
        public override string Title { get { return "Element is inside its level range"; } }
        public override string Family { get { return StringTable.LoadString4938(); } }

        /// <summary>
        /// Needs the level-band switch on, and Levels on in the envelope, since without levels no
        /// bands exist.
        /// </summary>
        public override bool IsConfigured(AuditRuleset ruleset, out string reason)
        {
            reason = null;

            EnvelopeRules rules = ruleset == null ? null : ruleset.Envelope;
            if (rules == null || !rules.CheckLevelBands)
            {
                reason = "Level-band check is not enabled. Turn it on in Naming & export settings.";
                return false;
            }
            if (!rules.UseLevels)
            {
                reason = "Level-band check is on but Levels are switched off in the envelope, so there are no bands to check against.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The band tolerance comes from default EnvelopeRules when the ruleset or its envelope
        /// rules are missing.
        /// </summary>
        public override string Describe(AuditRuleset ruleset)
        {
            string tol = EnvelopeSolver.Human(
                (ruleset == null ? new EnvelopeRules() : (ruleset.Envelope ?? new EnvelopeRules())).LevelBandToleranceMm);

            if (measuredCount > 0 || elementCount > 0)
            {
                return StringTable.LoadString4963()
                    + measuredCount.ToString("N0") + StringTable.StringAt661()
                    + elementCount.ToString("N0") + StringTable.LoadString4964()
                    + tol + StringTable.StringAt434();
            }
            return StringTable.LoadString4965() + tol + StringTable.StringAt434();
        }

        /// <summary>
        /// For each element with a point, finds its level's band and tests the point's Z against
        /// the band's base and top, widened by the tolerance.
        /// </summary>
        public override void Run(AuditContext ctx, AuditSectionWriter report)
        {
            Autodesk.Revit.DB.Document doc = ctx.Doc;
            ModelEnvelope env = ctx.Envelope;

            // Without bands there is nothing to compare against, so the check is skipped whether
            // the envelope is missing or simply has no bands.
            if (env == null || env.Bands == null || env.Bands.Count == 0)
            {
                report.MarkSkipped("Level-band check needs the Levels layer. Turn Levels on in Envelope settings.");
                return;
            }

            AuditRuleset rules = ctx.Rules ?? new AuditRuleset();
            EnvelopeRules envRules = rules.Envelope ?? new EnvelopeRules();
            // The tolerance is kept in millimetres and turned into feet to match Revit
            // coordinates. For example, 50 mm becomes about 0.164 ft.
            double tolFt = envRules.LevelBandToleranceMm / 304.8;
            AuditSeverity sev = rules.SeverityFor(Key, AuditSeverity.Warning);

            report.AddNote("Level bands: " + env.Bands.Count.ToString("N0") + " from the annotation layer; tolerance " + EnvelopeSolver.Human(envRules.LevelBandToleranceMm) + StringTable.LoadString4969());

            AuditScopeStats stats;
            List<Autodesk.Revit.DB.Element> elements = ElementScope.CollectInScopeElements(doc, ctx.Scope, out stats);
            elementCount = elements.Count;
            measuredCount = 0;

            foreach (string line in stats.Lines())
            {
                report.AddNote(StringTable.LoadString4948() + line + StringTable.StringAt434());
            }

            ElementAuditor locator = new ElementAuditor(doc);

            // Two separate counts: elements with no point, and elements whose level gives no band.
            // Each produces its own closing note.
            int unmeasured = 0;
            int noBandAnswer = 0;
            int done = 0;

            foreach (Autodesk.Revit.DB.Element el in elements)
            {
                if (ctx.ShouldCancel != null && ctx.ShouldCancel()) { report.MarkCancelled(); return; }
                if (ctx.OverBudget)
                {
                    report.MarkSkipped("Stopped after "
                        + done.ToString("N0") + " of " + elementCount.ToString("N0")
                        + " elements - out of time. Narrow the audit scope or make a check category-specific.");
                    return;
                }

                done++;
                if (done % 500 == 0) { ctx.Progress(Title, 0, 0, done, elementCount); }

                Autodesk.Revit.DB.XYZ pt = ElementLocation.GetRepresentativePoint(el);
                if (pt == null)
                {
                    unmeasured++;
                    Unmeasured(report, locator, el, "No location to test", StringTable.LoadString4952(), "No point, curve or bounding box.");
                    continue;
                }

                // An id of zero or less is taken to mean the element has no level; only positive
                // ids are looked up.
                long bandId = locator.FindReferencedElementId(el);
                LevelBand band = bandId > 0 ? env.BandById(bandId) : null;

                // The reason tells the two cases apart: a level id that matches no built band, or
                // no level id at all.
                if (band == null)
                {
                    noBandAnswer++;
                    Unmeasured(report, locator, el,
                        StringTable.LoadString4971(),
                        StringTable.LoadString4972(),
                        bandId > 0
                            ? "Its level is not among the known levels - part of no band that was built."
                            : "It has no level parameter and Revit gave it no level id.");
                    continue;
                }

                measuredCount++;

                // The base is lowered by the tolerance. For example, BaseFt 10 with 0.164 ft
                // tolerance gives 9.836, so Z = 9.5 is 0.336 ft (about 102.4 mm) below.
                double below = band.BaseFt - tolFt;
                double over = 0d;
                string side = null;

                // The above test only runs for bands with a top, so an element is never reported
                // above a band without one. Within the tolerance on both sides, over stays 0.
                if (pt.Z < below)                              { over = below - pt.Z;                              side = "below"; }
                else if (band.HasTop && pt.Z > band.TopFt + tolFt) { over = pt.Z - (band.TopFt + tolFt);              side = "above"; }

                // Also skips points that lie inside the widened band.
                if (over <= 0) { continue; }

                // The band name comes first, then the referenced element's name, then fixed text.
                string bandName = band.Name ?? locator.GetElementName(bandId) ?? "the named level";
                AuditFinding finding = report.GetOrAddFinding("Outside its named level", StringTable.LoadString4979(), SubjectKind.Element, sev);
                AuditRow r = new AuditRow
                {
                    Severity = sev,
                    State = FindingState.OutOfTolerance,
                    MeasuredValue = over * 304.8,
                    MeasuredUnit = "mm",
                    MeasuredText = ElementAuditor.ToReadableLength(over),
                    Evidence = ElementAuditor.FormatPoint(pt),
                    Reason = ElementAuditor.ToReadableLength(over) + " " + side + " the bounds of " + bandName
                        + StringTable.CachedString989()
                        + (band.HasTop ? StringTable.LoadString4982() : StringTable.LoadString4981())
                        + StringTable.LoadString4983(),
                };
                locator.FillAuditRow(el, r);
                r.ApplyDefaultInclusion();
                report.AddRow(finding, r);
            }

            // Final progress call so the last batch of fewer than 500 elements is reported.
            ctx.Progress(Title, 0, 0, done, elementCount);

            if (noBandAnswer > 0)
            {
                report.AddNote(noBandAnswer.ToString("N0") + StringTable.LoadString4984());
            }
            if (unmeasured > 0)
            {
                report.AddNote(unmeasured.ToString("N0") + " elements skipped - no location to test.");
            }
        }

        /// <summary>
        /// Writes one Info row marked Unmeasurable under the given finding title and subject,
        /// located by the auditor, with default inclusion applied.
        /// </summary>
        private static void Unmeasured(AuditSectionWriter report, ElementAuditor locator, Autodesk.Revit.DB.Element el, string title, string subject, string reason)
        {
            AuditFinding f = report.GetOrAddFinding(title, subject, SubjectKind.Element, AuditSeverity.Info);
            AuditRow r = new AuditRow { Severity = AuditSeverity.Info, State = FindingState.Unmeasurable, Reason = reason };
            locator.FillAuditRow(el, r);
            r.ApplyDefaultInclusion();
            report.AddRow(f, r);
        }
    }
}
