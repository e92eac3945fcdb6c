/*
 * Audits the model's coordinate setup. It reads the project base point's east-west, north-south
 * and elevation parameters and the project's angle to true north, and compares each with the
 * ruleset's expected values when that rule is enabled. It also records the project base point and
 * survey point positions as informational rows. Run drives these steps in order, reports progress
 * in four steps and checks cancellation and the time budget between them. WritePosition and
 * WriteTrueNorth each return a short summary fragment, and Run joins the non-empty fragments into
 * the text cached in _described, which Describe then returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks2
{
    public sealed class CoordinateAlignmentCheck : AuditCheckBase
    {
        /// <summary>
        /// Summary built at the end of a completed Run; it stays null until then, so Describe falls
        /// back to the rule-based text.
        /// </summary>
        private string _described;

        public override string Key { get { return StringTable.GetCachedString4648(); } }
        public override string Title { get { return StringTable.GetCachedString4647(); } }
        public override string Family { get { return StringTable.GetTableString4063(); } }
        /// <summary>
        /// Until a run completes, describes the configured check: with the expected-coordinate rule
        /// enabled, the text embeds the position tolerance in millimetres and the angle tolerance
        /// in degrees; a null ruleset, null coordinate rules or a disabled rule give the fixed
        /// fallback text.
        /// </summary>
        public override string Describe(AuditRuleset rules)
        {
            if (!string.IsNullOrEmpty(_described)) return _described;
            ExpectedCoordinateRule e = rules == null || rules.Coordinates == null ? null : rules.Coordinates.Expected;
            if (e != null && e.Enabled)
            {
                return StringTable.GetCachedString4649() + e.PositionToleranceMm.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4540() + e.AngleToleranceDeg.ToString(StringTable.StringAt679()) + StringTable.GetCachedString4650();
            }
            return StringTable.GetCachedString4651();
        }
        public override void Run(AuditContext context, AuditSectionWriter writer)
        {
            // Cleared first so that any early return below leaves Describe reporting the
            // configuration rather than the previous run's results.
            _described = null;
            if (context == null || context.Doc == null) { writer.MarkSkipped(StringTable.StringAt578()); return; }
            if (context.ShouldCancel != null && context.ShouldCancel()) { writer.MarkCancelled(); return; }
            Document doc = context.Doc;
            // Missing ruleset pieces are replaced with fresh default instances, so the steps below
            // never see null rules.
            AuditRuleset rules = context.Rules ?? new AuditRuleset();
            CoordinateRules rule = rules.Coordinates ?? new CoordinateRules();
            ExpectedCoordinateRule expect = rule.Expected ?? new ExpectedCoordinateRule();
            // The ruleset can override the severity used for out-of-tolerance rows; unmeasurable
            // rows always use Warning and informational rows Info, whatever this value is.
            AuditSeverity sev = rules.SeverityFor(Key, AuditSeverity.Warning);
            context.Progress(Title, 0, 0, 0, 4);
            // These reads happen once up front; basePoint may be null, in which case baseId is 0
            // and every row is written without an element id.
            Element basePoint = OpenProjectBasePoint(doc);
            XYZ survey = BoundsCalculator.SurveyPointPosition(doc);
            XYZ project = BoundsCalculator.ProjectBasePointPosition(doc);
            long baseId = basePoint == null ? 0 : ElementSelection.ToIdValue(basePoint.Id);
            List<string> parts = new List<string>();

            // East-west, north-south and elevation are checked in this order, each under its own
            // finding key and against its own expected millimetre value.
            parts.Add(WritePosition(writer, basePoint, baseId, expect, sev, StringTable.GetCachedString4652(), BuiltInParameter.BASEPOINT_EASTWEST_PARAM, StringTable.GetCachedString4653(), expect.EastWestMm));
            parts.Add(WritePosition(writer, basePoint, baseId, expect, sev, StringTable.GetCachedString4654(), BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, StringTable.GetCachedString4655(), expect.NorthSouthMm));
            parts.Add(WritePosition(writer, basePoint, baseId, expect, sev, StringTable.GetCachedString4656(), BuiltInParameter.BASEPOINT_ELEVATION_PARAM, StringTable.GetCachedString4410(), expect.ElevationMm));
            if (context.ShouldCancel != null && context.ShouldCancel()) { writer.MarkCancelled(); return; }
            // When over budget after the positions, the true-north and location rows are not
            // written and _described stays null, but the position rows already added remain in the
            // section.
            if (context.OverBudget)
            {
                writer.MarkSkipped(StringTable.GetCachedString4657());
                writer.AddNote(StringTable.GetCachedString4658());
                return;
            }

            context.Progress(Title, 0, 0, 3, 4);
            parts.Add(WriteTrueNorth(writer, doc, baseId, expect, sev));
            WriteLocation(writer, StringTable.GetCachedString4659(), StringTable.GetCachedString4660(), baseId, project, StringTable.GetCachedString4661());
            // A null survey position skips the id lookup and gives id 0; WriteLocation then writes
            // an unmeasurable row for it.
            WriteLocation(writer, StringTable.GetCachedString4662(), StringTable.GetCachedString4663(), survey == null ? 0 : SurveyPointId(doc), survey, StringTable.GetCachedString4664());
            context.Progress(Title, 0, 0, 4, 4);
            if (basePoint == null) { writer.AddNote(StringTable.GetCachedString4665()); }

            // The summary starts with either the enabled-rule text carrying both tolerances or the
            // disabled text, then appends the non-empty fragments from the position and true-north
            // steps joined by a table separator.
            _described = (expect.Enabled
                ? StringTable.GetCachedString4667() + expect.PositionToleranceMm.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4540() + expect.AngleToleranceDeg.ToString(StringTable.StringAt679()) + StringTable.GetCachedString4668()
                : StringTable.GetCachedString4666()) + StringTable.StringAt696() +
                string.Join(StringTable.GetString2631(), parts.Where(p => !string.IsNullOrEmpty(p)).ToArray()) + StringTable.CachedString867();
        }
        /// <summary>
        /// Writes at most one row for one base-point parameter and returns a summary fragment. A
        /// missing parameter or a non-finite reading gives an unmeasurable Warning row; with the
        /// rule disabled the value is recorded as an Info row; with it enabled, a reading within
        /// tolerance writes no row at all and only a deviation writes an out-of-tolerance row at
        /// the configured severity.
        /// </summary>
        private string WritePosition(AuditSectionWriter writer, Element basePoint, long baseId, ExpectedCoordinateRule expect, AuditSeverity sev, string findingKey, BuiltInParameter p, string label, double expected)
        {
            Parameter param = null;
            if (basePoint != null)
            {
                // A failed parameter lookup is treated exactly like an absent parameter.
                try { param = basePoint.get_Parameter(p); } catch { param = null; }
            }
            if (param == null)
            {
                AuditFinding f = writer.GetOrAddFinding(findingKey, StringTable.GetCachedString4669() + label + StringTable.GetCachedString4670(), SubjectKind.Datum, AuditSeverity.Warning);
                // The reason text differs depending on whether the base point itself was not found
                // or only this parameter was missing on it.
                writer.AddRow(f, Row(baseId, StringTable.GetCachedString4660(), label, AuditSeverity.Warning, FindingState.Unmeasurable, basePoint == null
                    ? StringTable.GetCachedString4673() + label + StringTable.GetCachedString4674() + label.ToLowerInvariant() + StringTable.GetCachedString4675()
                    : StringTable.GetCachedString4671() + label + StringTable.GetCachedString4672()));
                return label + StringTable.GetCachedString4676();
            }
            double reading; try { reading = param.AsDouble(); } catch { reading = Double.NaN; }
            string format; try { format = param.AsValueString(); } catch { format = null; }
            if (Double.IsNaN(reading) || Double.IsInfinity(reading))
            {
                AuditFinding f = writer.GetOrAddFinding(findingKey, StringTable.GetCachedString4669() + label + StringTable.GetCachedString4670(), SubjectKind.Datum, AuditSeverity.Warning);
                writer.AddRow(f, Row(baseId, StringTable.GetCachedString4660(), label, AuditSeverity.Warning, FindingState.Unmeasurable, StringTable.GetCachedString4677() + label + StringTable.GetCachedString4678()));
                return label + StringTable.GetCachedString4676();
            }
            // The parameter is read in Revit's internal feet and converted to millimetres; for
            // example a reading of 10 ft gives 10 × 304.8 = 3048 mm.
            double mm = reading * 304.8;
            // The parameter's own display string is preferred; only when it is empty or whitespace
            // is a formatted millimetre value used instead.
            if (String.IsNullOrWhiteSpace(format)) format = GeometryMath.ToHumanText(mm);

            if (!expect.Enabled)
            {
                AuditFinding f = writer.GetOrAddFinding(findingKey, StringTable.GetCachedString4669() + label, SubjectKind.Datum, AuditSeverity.Info);
                AuditRow row = Row(baseId, StringTable.GetCachedString4660(), label, AuditSeverity.Info, FindingState.Ok, StringTable.GetCachedString4679() + label.ToLowerInvariant() + StringTable.GetCachedString4680() + format + StringTable.GetCachedString4681());
                // For this informational row MeasuredValue is the reading itself in millimetres,
                // whereas the out-of-tolerance row below stores the deviation.
                row.FoundValue = format; row.MeasuredValue = mm; row.MeasuredUnit = StringTable.GetString3342(); row.MeasuredText = GeometryMath.ToHumanText(mm);
                writer.AddRow(f, row);
                return label + StringTable.StringAt698() + format;
            }
            // Example: a reading of 3048 mm against an expected 3050 mm gives delta 2; with a 5 mm
            // tolerance that passes, since the comparison includes the tolerance value itself.
            double delta = Math.Abs(mm - expected);
            if (delta <= expect.PositionToleranceMm) return label + StringTable.StringAt698() + format + StringTable.GetCachedString4682();

            AuditFinding v = writer.GetOrAddFinding(findingKey, StringTable.GetCachedString4669() + label + StringTable.GetCachedString4683(), SubjectKind.Datum, sev);
            AuditRow r = Row(baseId, StringTable.GetCachedString4660(), label, sev, FindingState.OutOfTolerance,
                StringTable.GetCachedString4679() + label.ToLowerInvariant() + StringTable.GetCachedString4684() + GeometryMath.ToHumanText(mm) + StringTable.GetCachedString4685() + GeometryMath.ToHumanText(expected) + StringTable.GetStringAt1606() + GeometryMath.ToHumanText(delta) + StringTable.GetCachedString4686() + expect.PositionToleranceMm.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4687());
            r.FoundValue = format; r.ExpectedValue = GeometryMath.ToHumanText(expected); r.MeasuredValue = delta; r.MeasuredUnit = StringTable.GetString3342(); r.MeasuredText = GeometryMath.ToHumanText(delta);
            writer.AddRow(v, r);
            return label + StringTable.StringAt698() + format + StringTable.GetCachedString4688() + GeometryMath.ToHumanText(delta) + StringTable.StringAt697();
        }
        /// <summary>
        /// Reads the project's rotation from the active project location at the internal origin and
        /// follows the same three-way pattern as WritePosition: unmeasurable Warning row when no
        /// position can be read, Info row when the rule is disabled, and an out-of-tolerance row
        /// only when the angular deviation exceeds the tolerance.
        /// </summary>
        private string WriteTrueNorth(AuditSectionWriter writer, Document doc, long baseId, ExpectedCoordinateRule expect, AuditSeverity sev)
        {
            ProjectPosition position = null;
            string readError = null;
            try
            {
                ProjectLocation location = doc.ActiveProjectLocation;
                // A missing location and a null position each get their own table message; an
                // exception's message is used instead, and all three lead to the unmeasurable row
                // below.
                if (location == null) readError = StringTable.GetString3216();
                else position = location.GetProjectPosition(XYZ.Zero);
                if (position == null && readError == null) readError = StringTable.GetCachedString4689();
            }
            catch (Exception ex) { readError = ex.Message; }

            if (position == null)
            {
                AuditFinding f = writer.GetOrAddFinding(StringTable.GetCachedString4690(), StringTable.GetCachedString4691(), SubjectKind.Datum, AuditSeverity.Warning);
                writer.AddRow(f, Row(baseId, StringTable.GetCachedString4692(), StringTable.GetCachedString4411(), AuditSeverity.Warning, FindingState.Unmeasurable, StringTable.GetCachedString4693() + (readError ?? StringTable.GetCachedString4694()) + StringTable.GetCachedString4695()));
                return StringTable.GetCachedString4696();
            }
            // ProjectPosition.Angle is in radians; for example an angle of π/6 becomes 30 degrees.
            double angle = position.Angle * 180.0 / Math.PI;
            string format = angle.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4697();

            if (!expect.Enabled)
            {
                AuditFinding f = writer.GetOrAddFinding(StringTable.GetCachedString4690(), StringTable.GetCachedString4698(), SubjectKind.Datum, AuditSeverity.Info);
                // A magnitude of at most 1e-9 degrees counts as zero and selects a different
                // phrase in the reason.
                AuditRow row = Row(baseId, StringTable.GetCachedString4692(), StringTable.GetCachedString4411(), AuditSeverity.Info, FindingState.Ok, StringTable.GetCachedString4699() + format + StringTable.GetCachedString4700() + (Math.Abs(angle) <= 1e-9 ? StringTable.GetCachedString4701() : StringTable.StringAt434()) + StringTable.GetCachedString4702());
                row.FoundValue = format; row.MeasuredValue = angle; row.MeasuredUnit = StringTable.GetCachedString4703(); row.MeasuredText = format;
                writer.AddRow(f, row);
                return StringTable.GetCachedString4704() + format;
            }
            // The deviation is the absolute value of GeometryMath.GetAngleDifference between the
            // measured and expected angles, compared inclusively with the angle tolerance.
            double delta = Math.Abs(GeometryMath.GetAngleDifference(angle, expect.AngleToTrueNorthDeg));
            if (delta <= expect.AngleToleranceDeg) return StringTable.GetCachedString4704() + format + StringTable.GetCachedString4682();

            AuditFinding v = writer.GetOrAddFinding(StringTable.GetCachedString4690(), StringTable.GetCachedString4705(), SubjectKind.Datum, sev);
            AuditRow r = Row(baseId, StringTable.GetCachedString4692(), StringTable.GetCachedString4411(), sev, FindingState.OutOfTolerance,
                StringTable.GetCachedString4706() + format + StringTable.GetCachedString4707() + expect.AngleToTrueNorthDeg.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4708() + delta.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4709() + expect.AngleToleranceDeg.ToString(StringTable.StringAt679()) + StringTable.GetCachedString4710());
            r.FoundValue = format; r.ExpectedValue = expect.AngleToTrueNorthDeg.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4697(); r.MeasuredValue = delta; r.MeasuredUnit = StringTable.GetCachedString4703(); r.MeasuredText = delta.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4697();
            writer.AddRow(v, r);
            return StringTable.GetCachedString4704() + format + StringTable.GetCachedString4688() + delta.ToString(StringTable.CachedString996()) + StringTable.GetCachedString4711();
        }
        /// <summary>
        /// Records a point's position as an informational row and never compares it against
        /// expected values; a null point gives an unmeasurable Warning row instead.
        /// </summary>
        private void WriteLocation(AuditSectionWriter writer, string findingKey, string subject, long id, XYZ point, string source)
        {
            if (point == null)
            {
                AuditFinding f = writer.GetOrAddFinding(findingKey, subject + StringTable.GetCachedString4712(), SubjectKind.Datum, AuditSeverity.Warning);
                writer.AddRow(f, Row(id, subject, StringTable.GetCachedString4713(), AuditSeverity.Warning, FindingState.Unmeasurable, StringTable.GetCachedString4714() + subject.ToLowerInvariant() + StringTable.GetCachedString4715()));
                return;
            }
            // Coordinates arrive in internal feet and are shown in metres as feet × 304.8 / 1000,
            // so X = 100 ft becomes 30.48 m.
            string read = StringTable.GetCachedString4716() +
                          (point.X * 304.8 / 1000.0).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4717() +
                          (point.Y * 304.8 / 1000.0).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4718() +
                          (point.Z * 304.8 / 1000.0).ToString(StringTable.GetCachedString4524()) + StringTable.StringAt680();
            AuditFinding f2 = writer.GetOrAddFinding(findingKey, subject + StringTable.GetCachedString4719(), SubjectKind.Datum, AuditSeverity.Info);
            AuditRow r = Row(id, subject, StringTable.GetCachedString4713(), AuditSeverity.Info, FindingState.Ok, source + StringTable.JoinerString() + read + StringTable.GetCachedString4720());
            r.FoundValue = read;
            writer.AddRow(f2, r);
        }
        /// <summary>
        /// Builds the common datum row used by every step here; an id of 0 stands for no element
        /// and gets blank id text, and ApplyDefaultInclusion is called only after all other fields
        /// are filled in.
        /// </summary>
        private static AuditRow Row(long id, string what, string group, AuditSeverity sev, FindingState state, string reason)
        {
            AuditRow r = new AuditRow { Subject = SubjectKind.Datum, ElemIdValue = id };
            r.ElemIdText = id == 0 ? StringTable.BlankString() : id.ToString();
            r.SubjectText = what; r.Subject2 = group; r.CategoryName = StringTable.GetTableString4063(); r.Severity = sev; r.State = state; r.Confidence = MatchConfidence.Category; r.Reason = reason; r.Where = StringTable.StringAt4321(); r.IsEditable = true; r.ApplyDefaultInclusion();
            return r;
        }
        /// <summary>
        /// Tries the Revit API accessor first and falls back to the first non-type element in the
        /// project base point category; failures in either attempt are swallowed, and null is
        /// returned if both fail.
        /// </summary>
        private static Element OpenProjectBasePoint(Document doc)
        {
            try { BasePoint b = BasePoint.GetProjectBasePoint(doc); if (b != null) return b; } catch { }
            try { return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ProjectBasePoint).WhereElementIsNotElementType().FirstElement(); } catch { return null; }
        }
        /// <summary>
        /// Same two-step lookup for the survey point via the shared base point category, returning
        /// 0 when nothing is found so Row writes a blank id.
        /// </summary>
        private static long SurveyPointId(Document doc)
        {
            try { BasePoint p = BasePoint.GetSurveyPoint(doc); if (p != null) return ElementSelection.ToIdValue(p.Id); } catch { }
            try { Element e = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_SharedBasePoint).WhereElementIsNotElementType().FirstElement(); if (e != null) return ElementSelection.ToIdValue(e.Id); } catch { }
            return 0;
        }
    }
}
