/*
 * Converts an AuditRuleset to JSON text and back. Every property name and several fallback strings
 * come from StringTable rather than being written inline. Serialize walks the ruleset section by
 * section in a fixed order, writing empty strings for null text and fresh default objects for null
 * sub-rule objects, and hands code rules and model-checker expected values to WriteCode and
 * WriteExpectedValue. Deserialize parses with JsonValue, checks the header string, then fills a
 * new AuditRuleset through the mirror helpers ParseCode and ParseExpectedValue, with per-field
 * fallbacks and the Enum helper absorbing unreadable enum text. Both directions use the same
 * StringTable keys, so a key changed on one side must change on the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Resources;
using PELBEZA.Models;
using WallSplitting;

namespace CadWallImport
{
    /// <summary>
    /// Serialises an <see cref="AuditRuleset"/> to JSON and back.
    ///
    /// Hand-rolled over <see cref="JsonWriter"/>/<see cref="JsonValue"/>.
    ///
    /// The reader is deliberately lenient: missing keys fall back to the defaults, and an enum
    /// that no longer parses resolves to its default rather than failing the whole file.
    /// </summary>
    public static class RulesetSerializer
    {
        /// <summary>
        /// Sections are written in a fixed order: header fields, checks, codes, project info,
        /// coordinates, workset map, geometry check, envelope, naming and scope. Every nested
        /// object or array is opened and closed on the writer in matching pairs, so a new property
        /// must go between the right Begin and End calls.
        /// </summary>
        public static string Serialize(AuditRuleset rs)
        {
            // A null ruleset is not an error: it is serialised as AuditRuleset.Defaults(), so
            // callers always get a complete document.
            if (rs == null) rs = AuditRuleset.Defaults();
            var json = new JsonWriter(true);
            json.BeginObject();
            // The first property is a fixed header pair from the string table; Deserialize reads
            // the same key back and refuses a file whose non-empty value differs.
            json.WriteNullableStringProperty(StringTable.StringAt457(), StringTable.StringAt458());
            json.WriteLongProperty(StringTable.StringAt459(), rs.Version);
            json.WriteNullableStringProperty(StringTable.StringAt460(), rs.Title ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt461(), rs.Organisation ?? string.Empty);
            // An unset SavedUtc (the DateTime default) is stamped with the current UTC time;
            // either way the value is formatted with the table's format string under the invariant
            // culture, so the text does not depend on the machine's locale, and Deserialize reads
            // it back with RoundtripKind.
            json.WriteNullableStringProperty(StringTable.StringAt462(), (rs.SavedUtc == default(DateTime) ? DateTime.UtcNow : rs.SavedUtc)
                .ToString(StringTable.StringAt463(), CultureInfo.InvariantCulture));

            // --- Checks
            json.WriteName(StringTable.StringAt464()); json.BeginArray();
            // Enum fields such as Severity are written by member name through ToString, which the
            // Enum helper parses back ignoring case.
            foreach (var c in rs.Checks)
            {
                json.BeginObject();
                json.WriteNullableStringProperty(StringTable.StringAt465(), c.Key ?? string.Empty);
                json.WriteBoolProperty(StringTable.StringAt466(), c.Enabled);
                json.WriteNullableStringProperty(StringTable.StringAt467(), c.Severity.ToString());
                json.EndObject();
            }
            json.EndArray();

            // --- CDE codes
            json.WriteName(StringTable.StringAt468()); json.BeginArray();
            // Each code rule is a large nested object, so it has its own writer method.
            foreach (var c in rs.Codes) WriteCode(json, c);
            json.EndArray();

            // --- Project info
            json.WriteName(StringTable.StringAt469()); json.BeginArray();
            foreach (var e in rs.ProjectInfo)
            {
                json.BeginObject();
                json.WriteNullableStringProperty(StringTable.StringAt470(), e.ParameterName ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt471(), e.Expected ?? string.Empty);
                json.WriteBoolProperty(StringTable.StringAt472(), e.MustNotBeEmpty);
                json.WriteBoolProperty(StringTable.StringAt473(), e.ExactMatch);
                json.WriteBoolProperty(StringTable.StringAt474(), e.MatchCase);
                json.WriteNullableStringProperty(StringTable.StringAt467(), e.Severity.ToString());
                json.EndObject();
            }
            json.EndArray();

            // --- Coordinates
            var coords = rs.Coordinates ?? new CoordinateRules();
            // Coordinates is one object holding link tolerances and flags, followed by a nested
            // expected-position object whose key, StringAt471, is the same one project-info
            // entries use for their expected text.
            json.WriteName(StringTable.StringAt475()); json.BeginObject();
            json.WriteDoubleProperty(StringTable.StringAt476(), coords.LinkPositionToleranceMm);
            json.WriteDoubleProperty(StringTable.StringAt477(), coords.LinkRotationToleranceDeg);
            json.WriteDoubleProperty(StringTable.StringAt478(), coords.LinkElevationToleranceMm);
            json.WriteBoolProperty(StringTable.StringAt479(), coords.RequireSharedCoordinates);
            json.WriteBoolProperty(StringTable.StringAt480(), coords.FlagUnloadedLinks);
            json.WriteBoolProperty(StringTable.StringAt481(), coords.FlagNestedLinks);
            json.WriteBoolProperty(StringTable.StringAt482(), coords.FlagUnpinnedLinks);
            json.WriteName(StringTable.StringAt471()); json.BeginObject();
            json.WriteBoolProperty(StringTable.StringAt466(), coords.Expected.Enabled);
            json.WriteDoubleProperty(StringTable.StringAt483(), coords.Expected.EastWestMm);
            json.WriteDoubleProperty(StringTable.StringAt484(), coords.Expected.NorthSouthMm);
            json.WriteDoubleProperty(StringTable.StringAt485(), coords.Expected.ElevationMm);
            json.WriteDoubleProperty(StringTable.StringAt486(), coords.Expected.AngleToTrueNorthDeg);
            json.WriteDoubleProperty(StringTable.StringAt487(), coords.Expected.PositionToleranceMm);
            json.WriteDoubleProperty(StringTable.StringAt488(), coords.Expected.AngleToleranceDeg);
            json.EndObject();
            json.EndObject();

            // --- Workset map
            json.WriteName(StringTable.StringAt489()); json.BeginArray();
            // A null WorksetMap still writes an empty array, so the key is always present.
            foreach (var w in rs.WorksetMap ?? new List<WorksetMapEntry>())
            {
                // Null entries and entries whose Key is null, empty or whitespace are dropped and
                // so vanish on the next load; Kind and Target may still be empty.
                if (w == null || string.IsNullOrWhiteSpace(w.Key)) continue;
                json.BeginObject();
                json.WriteNullableStringProperty(StringTable.StringAt490(), w.Kind ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt465(), w.Key);
                json.WriteNullableStringProperty(StringTable.StringAt491(), w.Target ?? string.Empty);
                json.EndObject();
            }
            json.EndArray();

            // --- Geometry check
            var mc = rs.ModelChecker ?? new ModelCheckerRules();
            // Unlike the other sections, the seven expected values at the end may be missing from
            // the file, because each is written only when non-null.
            json.WriteName(StringTable.StringAt492()); json.BeginObject();
            json.WriteNullableStringProperty(StringTable.StringAt493(), mc.SourceFile ?? string.Empty);
            json.WriteDoubleProperty(StringTable.StringAt494(), mc.Tolerance);
            json.WriteNullableStringProperty(StringTable.StringAt495(), mc.NavisworksViewText ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt496(), mc.DatumWorksetName ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt497(), mc.BoqCodeParameter ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt498(), mc.ActivityIdParameter ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt499(), mc.ElementIdParameter ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt500(), mc.MaterialBoqParameter ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt501(), mc.ExtraOverParameter ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt502(), mc.DescriptionParameter ?? string.Empty);
            // WriteExpectedValue writes nothing, not even the name, for a null value, and
            // ParseExpectedValue returns null for a missing member, so null survives a round trip.
            WriteExpectedValue(json, StringTable.StringAt503(), mc.PbpNorthSouth);
            WriteExpectedValue(json, StringTable.StringAt504(), mc.PbpEastWest);
            WriteExpectedValue(json, StringTable.StringAt505(), mc.PbpElevation);
            WriteExpectedValue(json, StringTable.StringAt506(), mc.PbpAngle);
            WriteExpectedValue(json, StringTable.StringAt507(), mc.SpNorthSouth);
            WriteExpectedValue(json, StringTable.StringAt508(), mc.SpEastWest);
            WriteExpectedValue(json, StringTable.StringAt509(), mc.SpElevation);
            json.EndObject();

            // --- Envelope
            var env = rs.Envelope ?? new EnvelopeRules();
            // Deserialize's fallbacks for this object are 10000 mm tolerance, trim fraction 0.02
            // and 1000 mm level-band tolerance.
            json.WriteName(StringTable.StringAt510()); json.BeginObject();
            json.WriteDoubleProperty(StringTable.StringAt511(), env.ToleranceMm);
            json.WriteBoolProperty(StringTable.StringAt512(), env.UseGrids);
            json.WriteBoolProperty(StringTable.StringAt513(), env.UseLevels);
            json.WriteBoolProperty(StringTable.StringAt514(), env.UseBasePoint);
            json.WriteDoubleProperty(StringTable.StringAt515(), env.TrimFraction);
            json.WriteBoolProperty(StringTable.StringAt516(), env.CheckLevelBands);
            json.WriteDoubleProperty(StringTable.StringAt517(), env.LevelBandToleranceMm);
            json.EndObject();

            // --- Naming
            var naming = rs.Naming ?? new NamingRules();
            json.WriteName(StringTable.StringAt518()); json.BeginObject();
            json.WriteBoolProperty(StringTable.StringAt519(), naming.CheckFamilies);
            json.WriteBoolProperty(StringTable.StringAt520(), naming.CheckTypes);
            json.WriteBoolProperty(StringTable.StringAt521(), naming.CheckViews);
            json.WriteBoolProperty(StringTable.StringAt522(), naming.CheckSheets);
            json.WriteBoolProperty(StringTable.StringAt523(), naming.CheckWorksets);
            json.WriteBoolProperty(StringTable.StringAt524(), naming.CheckLevels);
            json.WriteBoolProperty(StringTable.StringAt525(), naming.CheckMaterials);
            json.WriteBoolProperty(StringTable.StringAt526(), naming.CheckViewTemplates);
            json.WriteBoolProperty(StringTable.StringAt527(), naming.CheckDocumentName);
            json.EndObject();

            // --- Scope
            var scope = rs.Scope ?? new AuditScope();
            json.WriteName(StringTable.StringAt528()); json.BeginObject();
            // Phase and Options are written by enum name; Deserialize maps names it cannot parse
            // to AllPhases and MainModelAndPrimary.
            json.WriteNullableStringProperty(StringTable.StringAt529(), scope.Phase.ToString());
            json.WriteBoolProperty(StringTable.StringAt530(), scope.ExcludeDemolished);
            json.WriteNullableStringProperty(StringTable.StringAt531(), scope.Options.ToString());
            json.WriteBoolProperty(StringTable.StringAt532(), scope.ExcludeLinks);
            // The key StringAt533 is also used for each code rule's category list, written by
            // WriteCode with the same two string fields.
            json.WriteName(StringTable.StringAt533()); json.BeginArray();
            foreach (var cat in scope.Categories)
            {
                json.BeginObject();
                json.WriteNullableStringProperty(StringTable.StringAt534(), cat.BuiltInCategory ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt535(), cat.Display ?? string.Empty);
                json.EndObject();
            }
            json.EndArray();
            json.WriteName(StringTable.StringAt536()); json.BeginArray();
            // Excluded worksets are a bare array of strings, not objects; a null entry is written
            // as an empty string.
            foreach (var ws in scope.ExcludeWorksets) json.WriteString(ws ?? string.Empty);
            json.EndArray();
            json.EndObject();

            json.EndObject();
            // The EndObject just above closes the root object opened at the start, so the text is
            // complete when it is returned.
            return json.ToString();
        }

        /// <summary>
        /// Writes one CodeRule as an object: its key, title, enabled flag and severity, then a
        /// nested parameter object, a nested format object with its sections in order, and last its
        /// category list. The caller must already have opened the array that receives it.
        /// </summary>
        private static void WriteCode(JsonWriter json, CodeRule c)
        {
            json.BeginObject();
            json.WriteNullableStringProperty(StringTable.StringAt465(), c.Key ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt460(), c.Title ?? string.Empty);
            json.WriteBoolProperty(StringTable.StringAt466(), c.Enabled);
            json.WriteNullableStringProperty(StringTable.StringAt467(), c.Severity.ToString());

            // Null Parameter and Format are replaced by new default objects so both nested objects
            // are always written; ParseCode fills Parameter and Format only when those objects
            // exist.
            var p = c.Parameter ?? new ParameterRef();
            json.WriteName(StringTable.StringAt470()); json.BeginObject();
            json.WriteNullableStringProperty(StringTable.StringAt537(), p.Name ?? string.Empty);
            json.WriteNullableStringProperty(StringTable.StringAt538(), p.GuidText ?? string.Empty);
            json.WriteBoolProperty(StringTable.StringAt539(), p.IsShared);
            // Owner is an enum written by name; the reader's fallback is ParamOwner.Instance.
            json.WriteNullableStringProperty(StringTable.StringAt540(), p.Owner.ToString());
            json.WriteNullableStringProperty(StringTable.StringAt541(), p.SpecName ?? string.Empty);
            json.EndObject();

            var fmt = c.Format ?? new CodeFormat();
            json.WriteName(StringTable.StringAt542()); json.BeginObject();
            // A null separator is written as StringAt544, the same string ParseCode uses when the
            // key is absent, so both cases read back alike.
            json.WriteNullableStringProperty(StringTable.StringAt543(), fmt.Separator ?? StringTable.StringAt544());
            json.WriteNullableStringProperty(StringTable.StringAt545(), fmt.Example ?? string.Empty);
            json.WriteName(StringTable.StringAt546()); json.BeginArray();
            // Sections are written sorted by Index, not in list order, and the list itself is left
            // unchanged; Index values 3, 1, 2 are written as 1, 2, 3. OrderBy is stable, so
            // sections sharing an Index keep their relative order.
            foreach (var s in fmt.Sections.OrderBy(x => x.Index))
            {
                json.BeginObject();
                // Index is written explicitly; ParseCode numbers a section by position only when
                // this key is missing.
                json.WriteLongProperty(StringTable.StringAt547(), s.Index);
                json.WriteNullableStringProperty(StringTable.StringAt537(), s.Name ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt490(), s.Kind.ToString());
                json.WriteNullableStringProperty(StringTable.StringAt548(), s.LiteralValue ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt549(), s.PatternText ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt550(), s.LengthMode.ToString());
                json.WriteLongProperty(StringTable.StringAt551(), s.MinLength);
                json.WriteLongProperty(StringTable.StringAt552(), s.MaxLength);
                json.WriteBoolProperty(StringTable.StringAt553(), s.HasValueRange);
                json.WriteLongProperty(StringTable.StringAt554(), s.MinValue);
                json.WriteLongProperty(StringTable.StringAt555(), s.MaxValue);
                json.WriteBoolProperty(StringTable.StringAt556(), s.Required);
                json.WriteBoolProperty(StringTable.StringAt474(), s.MatchCase);
                // A null SeparatorAfter is written as an empty string, and ParseCode turns an
                // empty value back into null, so null and empty both read back as null.
                json.WriteNullableStringProperty(StringTable.StringAt557(), s.SeparatorAfter ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt545(), s.Example ?? string.Empty);
                // Each section carries its own, possibly empty, list of code and meaning pairs.
                json.WriteName(StringTable.StringAt558()); json.BeginArray();
                foreach (var v in s.Values)
                {
                    json.BeginObject();
                    json.WriteNullableStringProperty(StringTable.StringAt559(), v.Code ?? string.Empty);
                    json.WriteNullableStringProperty(StringTable.StringAt560(), v.Meaning ?? string.Empty);
                    json.EndObject();
                }
                json.EndArray();
                json.EndObject();
            }
            json.EndArray();
            json.EndObject();

            // The category array comes after the format object closes but still inside the rule
            // object, which the final EndObject closes.
            json.WriteName(StringTable.StringAt533()); json.BeginArray();
            foreach (var cat in c.Categories)
            {
                json.BeginObject();
                json.WriteNullableStringProperty(StringTable.StringAt534(), cat.BuiltInCategory ?? string.Empty);
                json.WriteNullableStringProperty(StringTable.StringAt535(), cat.Display ?? string.Empty);
                json.EndObject();
            }
            json.EndArray();
            json.EndObject();
        }

        /// <summary>
        /// Writes a named object holding a number and a flag. The name is passed in because seven
        /// geometry-check properties share this shape.
        /// </summary>
        private static void WriteExpectedValue(JsonWriter json, string name, McExpectedValue ev)
        {
            // Null means not configured: nothing is written, and ParseExpectedValue turns the
            // missing member back into null.
            if (ev == null) return;
            json.WriteName(name); json.BeginObject();
            json.WriteDoubleProperty(StringTable.StringAt571(), ev.Value);
            json.WriteBoolProperty(StringTable.StringAt572(), ev.MustEqual);
            json.EndObject();
        }

        /// <summary>
        /// Returns null with errorMessage set for blank text, unparseable text or a foreign header;
        /// otherwise returns a new ruleset and errorMessage stays null. List sections are appended
        /// to the collections AuditRuleset's constructor creates, and object sections overwrite
        /// fields only when present, so an absent section keeps the constructor's values rather
        /// than the literal fallbacks written here.
        /// </summary>
        public static AuditRuleset Deserialize(string text, out string errorMessage)
        {
            errorMessage = null;
            // Blank or whitespace-only input fails with its own message, separate from the
            // parse-failure message below.
            if (string.IsNullOrWhiteSpace(text))
            {
                errorMessage = StringTable.StringAt561();
                return null;
            }

            // Both a null result and a value without HasValue count as unparseable.
            var root = JsonValue.ParseOrNull(text);
            if (root == null || !root.HasValue)
            {
                errorMessage = StringTable.StringAt562();
                return null;
            }

            // Refuse to load a file that is not one of ours.
            string format = root.GetString(StringTable.StringAt457(), string.Empty);
            // A missing or empty header is accepted so files without one still load; only a
            // non-empty value that differs from the one Serialize writes is rejected.
            if (!string.IsNullOrEmpty(format) && format != StringTable.StringAt458())
            {
                // The message places the header value actually found between two table strings.
                errorMessage = StringTable.StringAt563() + format + StringTable.StringAt564();
                return null;
            }

            var rs = new AuditRuleset();
            // Fallbacks below apply per key, so a file that sets only some keys still loads with
            // the rest defaulted; Version falls back to 1.
            rs.Version      = root.GetInt(StringTable.StringAt459(), 1);
            rs.Title        = root.GetString(StringTable.StringAt460(), StringTable.StringAt565());
            rs.Organisation = root.GetString(StringTable.StringAt461(), string.Empty);
            DateTime saved;
            // SavedUtc is set only when the text parses; otherwise the constructor's value stays.
            // Invariant culture matches how Serialize formatted it, and RoundtripKind keeps the
            // DateTimeKind the text carries.
            if (DateTime.TryParse(root.GetString(StringTable.StringAt462(), string.Empty), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out saved))
                rs.SavedUtc = saved;

            // --- Checks
            foreach (var j in root.GetMember(StringTable.StringAt464()).Elements())
            {
                // A check with no enabled key defaults to enabled, while ParseCode defaults a code
                // rule to disabled; severity text that is not a known AuditSeverity name becomes
                // Warning.
                rs.Checks.Add(new CheckToggle
                {
                    Key      = j.GetString(StringTable.StringAt465(), string.Empty),
                    Enabled  = j.GetBool(StringTable.StringAt466(), true),
                    Severity = Enum(j.GetString(StringTable.StringAt467(), StringTable.StringAt566()),
                        AuditSeverity.Warning)
                });
            }

            // --- CDE codes
            foreach (var j in root.GetMember(StringTable.StringAt468()).Elements())
                rs.Codes.Add(ParseCode(j));

            // --- Project info
            foreach (var j in root.GetMember(StringTable.StringAt469()).Elements())
            {
                // Project-info defaults are must-not-be-empty on, exact match on and case matching
                // off.
                rs.ProjectInfo.Add(new ExpectedValue
                {
                    ParameterName  = j.GetString(StringTable.StringAt470(), string.Empty),
                    Expected       = j.GetString(StringTable.StringAt471(), string.Empty),
                    MustNotBeEmpty = j.GetBool(StringTable.StringAt472(), true),
                    ExactMatch     = j.GetBool(StringTable.StringAt473(), true),
                    MatchCase      = j.GetBool(StringTable.StringAt474(), false),
                    Severity       = Enum(j.GetString(StringTable.StringAt467(), StringTable.StringAt566()),
                        AuditSeverity.Warning)
                });
            }

            // --- Coordinates
            var coords = root.GetMember(StringTable.StringAt475());
            // In a present coordinates section, missing tolerances become 25 mm position, 0.5
            // degree rotation and 10 mm elevation; with no section at all, rs.Coordinates keeps
            // its constructor values.
            if (coords.HasValue)
            {
                rs.Coordinates.LinkPositionToleranceMm = coords.GetMember(StringTable.StringAt476()).AsDouble(25.0);
                rs.Coordinates.LinkRotationToleranceDeg= coords.GetMember(StringTable.StringAt477()).AsDouble(0.5);
                rs.Coordinates.LinkElevationToleranceMm= coords.GetMember(StringTable.StringAt478()).AsDouble(10.0);
                rs.Coordinates.RequireSharedCoordinates= coords.GetBool(StringTable.StringAt479(), true);
                rs.Coordinates.FlagUnloadedLinks       = coords.GetBool(StringTable.StringAt480(), true);
                rs.Coordinates.FlagNestedLinks         = coords.GetBool(StringTable.StringAt481(), false);
                rs.Coordinates.FlagUnpinnedLinks       = coords.GetBool(StringTable.StringAt482(), true);

                // The expected-position object is read only when present; inside it Enabled
                // defaults to false, offsets and angle to 0, and the tolerances to 10 mm and 0.1
                // degree.
                var ep = coords.GetMember(StringTable.StringAt471());
                if (ep.HasValue)
                {
                    rs.Coordinates.Expected.Enabled            = ep.GetBool(StringTable.StringAt466(), false);
                    rs.Coordinates.Expected.EastWestMm         = ep.GetMember(StringTable.StringAt483()).AsDouble(0.0);
                    rs.Coordinates.Expected.NorthSouthMm       = ep.GetMember(StringTable.StringAt484()).AsDouble(0.0);
                    rs.Coordinates.Expected.ElevationMm        = ep.GetMember(StringTable.StringAt485()).AsDouble(0.0);
                    rs.Coordinates.Expected.AngleToTrueNorthDeg= ep.GetMember(StringTable.StringAt486()).AsDouble(0.0);
                    rs.Coordinates.Expected.PositionToleranceMm= ep.GetMember(StringTable.StringAt487()).AsDouble(10.0);
                    rs.Coordinates.Expected.AngleToleranceDeg  = ep.GetMember(StringTable.StringAt488()).AsDouble(0.1);
                }
            }

            // --- Workset map
            foreach (var j in root.GetMember(StringTable.StringAt489()).Elements())
            {
                string key = j.GetString(StringTable.StringAt465(), string.Empty);
                // Entries with an empty key are skipped, in line with Serialize dropping blank
                // keys.
                if (key.Length != 0)
                {
                    rs.WorksetMap.Add(new WorksetMapEntry
                    {
                        Kind   = j.GetString(StringTable.StringAt490(), string.Empty),
                        Key    = key,
                        Target = j.GetString(StringTable.StringAt491(), string.Empty)
                    });
                }
            }

            // --- Geometry check
            var mc = root.GetMember(StringTable.StringAt492());
            // The geometry-check object overwrites rs.ModelChecker field by field only when
            // present; missing text keys become empty strings, except the view text, which falls
            // back to StringTable.DefaultViewName().
            if (mc.HasValue)
            {
                rs.ModelChecker.SourceFile        = mc.GetString(StringTable.StringAt493(), string.Empty);
                // Tolerance falls back to 0.001.
                rs.ModelChecker.Tolerance         = mc.GetMember(StringTable.StringAt494()).AsDouble(0.001);
                rs.ModelChecker.NavisworksViewText= mc.GetString(StringTable.StringAt495(), StringTable.DefaultViewName());
                rs.ModelChecker.DatumWorksetName  = mc.GetString(StringTable.StringAt496(), string.Empty);
                rs.ModelChecker.BoqCodeParameter  = mc.GetString(StringTable.StringAt497(), string.Empty);
                rs.ModelChecker.ActivityIdParameter = mc.GetString(StringTable.StringAt498(), string.Empty);
                rs.ModelChecker.ElementIdParameter  = mc.GetString(StringTable.StringAt499(), string.Empty);
                rs.ModelChecker.MaterialBoqParameter= mc.GetString(StringTable.StringAt500(), string.Empty);
                rs.ModelChecker.ExtraOverParameter  = mc.GetString(StringTable.StringAt501(), string.Empty);
                rs.ModelChecker.DescriptionParameter= mc.GetString(StringTable.StringAt502(), string.Empty);
                // Each expected value is replaced outright and becomes null when its member, or
                // the member's value key, is absent, even if the constructor had set one.
                rs.ModelChecker.PbpNorthSouth = ParseExpectedValue(mc.GetMember(StringTable.StringAt503()));
                rs.ModelChecker.PbpEastWest   = ParseExpectedValue(mc.GetMember(StringTable.StringAt504()));
                rs.ModelChecker.PbpElevation  = ParseExpectedValue(mc.GetMember(StringTable.StringAt505()));
                rs.ModelChecker.PbpAngle      = ParseExpectedValue(mc.GetMember(StringTable.StringAt506()));
                rs.ModelChecker.SpNorthSouth  = ParseExpectedValue(mc.GetMember(StringTable.StringAt507()));
                rs.ModelChecker.SpEastWest    = ParseExpectedValue(mc.GetMember(StringTable.StringAt508()));
                rs.ModelChecker.SpElevation   = ParseExpectedValue(mc.GetMember(StringTable.StringAt509()));
            }

            // --- Envelope
            var env = root.GetMember(StringTable.StringAt510());
            if (env.HasValue)
            {
                // Fallbacks here: 10000 mm tolerance, trim fraction 0.02, 1000 mm level-band
                // tolerance, level-band checking off and the three Use flags on.
                rs.Envelope.ToleranceMm        = env.GetMember(StringTable.StringAt511()).AsDouble(10000.0);
                rs.Envelope.UseGrids           = env.GetBool(StringTable.StringAt512(), true);
                rs.Envelope.UseLevels          = env.GetBool(StringTable.StringAt513(), true);
                rs.Envelope.UseBasePoint       = env.GetBool(StringTable.StringAt514(), true);
                rs.Envelope.TrimFraction       = env.GetMember(StringTable.StringAt515()).AsDouble(0.02);
                rs.Envelope.CheckLevelBands    = env.GetBool(StringTable.StringAt516(), false);
                rs.Envelope.LevelBandToleranceMm= env.GetMember(StringTable.StringAt517()).AsDouble(1000.0);
            }

            // --- Naming
            var naming = root.GetMember(StringTable.StringAt518());
            // Naming defaults: every check on except materials and view templates.
            if (naming.HasValue)
            {
                rs.Naming.CheckFamilies      = naming.GetBool(StringTable.StringAt519(), true);
                rs.Naming.CheckTypes         = naming.GetBool(StringTable.StringAt520(), true);
                rs.Naming.CheckViews         = naming.GetBool(StringTable.StringAt521(), true);
                rs.Naming.CheckSheets        = naming.GetBool(StringTable.StringAt522(), true);
                rs.Naming.CheckWorksets      = naming.GetBool(StringTable.StringAt523(), true);
                rs.Naming.CheckLevels        = naming.GetBool(StringTable.StringAt524(), true);
                rs.Naming.CheckMaterials     = naming.GetBool(StringTable.StringAt525(), false);
                rs.Naming.CheckViewTemplates = naming.GetBool(StringTable.StringAt526(), false);
                rs.Naming.CheckDocumentName  = naming.GetBool(StringTable.StringAt527(), true);
            }

            // --- Scope
            var scope = root.GetMember(StringTable.StringAt528());
            // Phase and Options go through the Enum helper with AllPhases and MainModelAndPrimary
            // as fallbacks; categories and excluded worksets are appended to the existing
            // collections.
            if (scope.HasValue)
            {
                rs.Scope.Phase           = Enum(scope.GetString(StringTable.StringAt529(), StringTable.StringAt567()),
                                               PhaseMode.AllPhases);
                rs.Scope.ExcludeDemolished = scope.GetBool(StringTable.StringAt530(), true);
                rs.Scope.Options         = Enum(scope.GetString(StringTable.StringAt531(), StringTable.StringAt568()),
                                               DesignOptionMode.MainModelAndPrimary);
                rs.Scope.ExcludeLinks    = scope.GetBool(StringTable.StringAt532(), true);
                foreach (var j in scope.GetMember(StringTable.StringAt533()).Elements())
                {
                    rs.Scope.Categories.Add(new CategoryScope
                    {
                        BuiltInCategory = j.GetString(StringTable.StringAt534(), string.Empty),
                        Display         = j.GetString(StringTable.StringAt535(), string.Empty)
                    });
                }
                // Each element is read with AsString, falling back to an empty string.
                foreach (var j in scope.GetMember(StringTable.StringAt536()).Elements())
                    rs.Scope.ExcludeWorksets.Add(j.AsString(string.Empty));
            }

            return rs;
        }

        /// <summary>
        /// Mirrors WriteCode: reads the rule's own fields, then the optional parameter and format
        /// objects, then categories. Parameter and Format are assigned only when their objects are
        /// present; otherwise whatever CodeRule's constructor set is kept.
        /// </summary>
        private static CodeRule ParseCode(JsonValue j)
        {
            var rule = new CodeRule
            {
                Key      = j.GetString(StringTable.StringAt465(), string.Empty),
                Title    = j.GetString(StringTable.StringAt460(), string.Empty),
                Enabled  = j.GetBool(StringTable.StringAt466(), false),
                Severity = Enum(j.GetString(StringTable.StringAt467(), StringTable.StringAt566()),
                                AuditSeverity.Warning)
            };

            var p = j.GetMember(StringTable.StringAt470());
            if (p.HasValue)
            {
                // Owner falls back to ParamOwner.Instance when its text is not a known name.
                rule.Parameter = new ParameterRef
                {
                    Name      = p.GetString(StringTable.StringAt537(), string.Empty),
                    GuidText  = p.GetString(StringTable.StringAt538(), string.Empty),
                    IsShared  = p.GetBool(StringTable.StringAt539(), false),
                    Owner     = Enum(p.GetString(StringTable.StringAt540(), StringTable.StringAt569()), ParamOwner.Instance),
                    SpecName  = p.GetString(StringTable.StringAt541(), string.Empty)
                };
            }

            var fmt = j.GetMember(StringTable.StringAt542());
            if (fmt.HasValue)
            {
                // The format takes Key and Title from the rule just built, so it always matches
                // its rule whatever the format object holds.
                rule.Format = new CodeFormat
                {
                    Key       = rule.Key,
                    Title     = rule.Title,
                    Separator = fmt.GetString(StringTable.StringAt543(), StringTable.StringAt544()),
                    Example   = fmt.GetString(StringTable.StringAt545(), string.Empty)
                };
                foreach (var s in fmt.GetMember(StringTable.StringAt546()).Elements())
                {
                    // A section with no index is numbered by position as Sections.Count + 1 at the
                    // time it is read, so the third section in a list gets 3. Unreadable Kind and
                    // LengthMode text become Any, bounds default to 0, and Required defaults to
                    // true.
                    var section = new CodeSection
                    {
                        Index          = s.GetInt(StringTable.StringAt547(), rule.Format.Sections.Count + 1),
                        Name           = s.GetString(StringTable.StringAt537(), string.Empty),
                        Kind           = Enum(s.GetString(StringTable.StringAt490(), StringTable.StringAt570()),
                                              SectionKind.Any),
                        LiteralValue   = s.GetString(StringTable.StringAt548(), string.Empty),
                        PatternText    = s.GetString(StringTable.StringAt549(), string.Empty),
                        LengthMode     = Enum(s.GetString(StringTable.StringAt550(), StringTable.StringAt570()),
                                              LengthMode.Any),
                        MinLength      = s.GetInt(StringTable.StringAt551(), 0),
                        MaxLength      = s.GetInt(StringTable.StringAt552(), 0),
                        HasValueRange  = s.GetBool(StringTable.StringAt553(), false),
                        MinValue       = s.GetInt(StringTable.StringAt554(), 0),
                        MaxValue       = s.GetInt(StringTable.StringAt555(), 0),
                        Required       = s.GetBool(StringTable.StringAt556(), true),
                        MatchCase      = s.GetBool(StringTable.StringAt474(), false),
                        Example        = s.GetString(StringTable.StringAt545(), string.Empty)
                    };
                    string sep = s.GetString(StringTable.StringAt557(), string.Empty);
                    // An empty or missing separator is stored as null, so "no separator after this
                    // section" has one form in memory.
                    section.SeparatorAfter = string.IsNullOrEmpty(sep) ? null : sep;
                    foreach (var v in s.GetMember(StringTable.StringAt558()).Elements())
                    {
                        section.Values.Add(new SegmentValue
                        {
                            Code    = v.GetString(StringTable.StringAt559(), string.Empty),
                            Meaning = v.GetString(StringTable.StringAt560(), string.Empty)
                        });
                    }
                    // The section is added only after its values are filled, so the next section's
                    // positional index counts it.
                    rule.Format.Sections.Add(section);
                }
            }

            // Categories are read for every rule, whether or not the parameter or format objects
            // were present.
            foreach (var cat in j.GetMember(StringTable.StringAt533()).Elements())
            {
                rule.Categories.Add(new CategoryScope
                {
                    BuiltInCategory = cat.GetString(StringTable.StringAt534(), string.Empty),
                    Display         = cat.GetString(StringTable.StringAt535(), string.Empty)
                });
            }
            return rule;
        }

        /// <summary>
        /// Returns null unless the object exists and carries the value key, so a flag alone never
        /// creates an expected value; MustEqual defaults to true.
        /// </summary>
        private static McExpectedValue ParseExpectedValue(JsonValue j)
        {
            if (!j.HasValue || !j.GetMember(StringTable.StringAt571()).HasValue) return null;
            return new McExpectedValue
            {
                Value     = j.GetMember(StringTable.StringAt571()).AsDouble(0.0),
                MustEqual = j.GetBool(StringTable.StringAt572(), true)
            };
        }

        // Enum.Parse throws on a value it does not know, and a hand-edited rule file should not
        // be able to take the whole audit down. On failure the default wins.
        private static TEnum Enum<TEnum>(string text, TEnum fallback) where TEnum : struct
        {
            // Blank text returns the fallback before any parse is tried; the ignoreCase argument
            // makes name matching case-insensitive, so "warning" reads the same as "Warning".
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return fallback;
                return (TEnum)System.Enum.Parse(typeof(TEnum), text, true);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
