using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using PELBEZA.Models;

namespace CadWallImport;

/// <summary>
/// Builds abbreviation lookups for browser organization (from an Excel sheet or a parsed BrowserPlan)
/// and resolves the abbreviation and level segment of each view.
/// </summary>
public class ViewNameResolver
{
    /// <summary>
    /// Case-insensitive keys. Some entries map a value to itself so the abbreviation also resolves
    /// as a key. Both loaders apply these last, so they take precedence over sheet and plan data.
    /// </summary>
    private static readonly Dictionary<string, string> AbbreviationOverrides =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        { StringTable.StringAt614(), StringTable.StringAt615() },
        { StringTable.StringAt616(), StringTable.StringAt615() },
        { StringTable.StringAt615(), StringTable.StringAt615() },
        { StringTable.StringAt617(), StringTable.StringAt618() },
        { StringTable.StringAt618(), StringTable.StringAt618() },
        { StringTable.StringAt619(), StringTable.StringAt620() },
        { StringTable.StringAt620(), StringTable.StringAt620() },
        { StringTable.StringAt621(), StringTable.StringAt622() },
        { StringTable.StringAt623(), StringTable.StringAt624() },
        { StringTable.StringAt625(), StringTable.StringAt626() },
        { StringTable.StringAt627(), StringTable.StringAt628() },
        { StringTable.StringAt629(), StringTable.StringAt628() },
      };

    private static readonly System.Text.RegularExpressions.Regex SegmentCodePattern =
      new System.Text.RegularExpressions.Regex(StringTable.StringAt630(),
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Convert an option kind to its description.
    /// </summary>
    public string DescribeCategory(global::ElementPlacement.OptionKind kind) => kind switch
    {
      global::ElementPlacement.OptionKind.StandardAlt => StringTable.StringAt589(),
      global::ElementPlacement.OptionKind.Extended => StringTable.StringAt590(),
      global::ElementPlacement.OptionKind.ExtendedAlt => StringTable.StringAt591(),
      _ => StringTable.StringAt592()
    };

    /// <summary>
    /// Take the second dash-separated segment of a view name as its code, if it has the code format.
    /// </summary>
    private static string ExtractCodeSegment(string viewName)
    {
      if (string.IsNullOrWhiteSpace(viewName)) return StringTable.cv();

      // Example: "A - b12 - C" gives "b12" after trimming, then "B12" if it matches the pattern.
      // Any other input gives an empty string.
      var parts = viewName.Split('-');
      if (parts.Length < 2) return StringTable.cv();

      var code = parts[1].Trim();
      if (!SegmentCodePattern.IsMatch(code)) return StringTable.cv();

      return code.ToUpperInvariant();
    }

    /// <summary>
    /// Read segment abbreviations from a worksheet of an Excel workbook
    /// </summary>
    public Dictionary<string, string> LoadSheetMappings(string workbookPath, string sheetName, out List<string> warnings)
    {
      warnings = new List<string>();
      var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      // A missing or unreadable file throws out of this method. Only a missing sheet becomes a
      // warning.
      using (var workbook = new XLWorkbook(workbookPath))
      {
        if (!workbook.Worksheets.Contains(sheetName))
        {
          warnings.Add(StringTable.StringAt593() + sheetName + StringTable.StringAt594());
          return map;
        }

        var worksheet = workbook.Worksheet(sheetName);
        var cells = new Dictionary<(int Row, int Col), string>();
        // ClosedXML keeps a merged range's text only in its top-left cell. Copying it to every
        // covered position lets a merged group name apply to every row it spans.
        foreach (var range in worksheet.MergedRanges)
        {
          var text = worksheet.Cell(range.RangeAddress.FirstAddress.RowNumber, range.RangeAddress.FirstAddress.ColumnNumber).GetString();
          for (var row = range.RangeAddress.FirstAddress.RowNumber; row <= range.RangeAddress.LastAddress.RowNumber; row++)
            for (var column = range.RangeAddress.FirstAddress.ColumnNumber; column <= range.RangeAddress.LastAddress.ColumnNumber; column++)
              cells[(row, column)] = text;
        }

        // Merged cells yield the text of their top-left cell
        string CellText(int row, int column)
        {
          if (cells.TryGetValue((row, column), out var text))
            return text ?? StringTable.cv();

          return worksheet.Cell(row, column).GetString() ?? StringTable.cv();
        }

        // The block in row 4, column 5 is parsed before the row scan. Every insert below skips
        // existing keys, so its entries win over codes derived from rows.
        ParseAbbreviationBlock(CellText(4, 5), map);

        // An unused sheet gives 0, so the loop does not run.
        var lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 0;

        // Column C holds the group name, column D the view name the code is taken from
        for (var row = 4; row <= lastRow; row++)
        {
          var groupName = CellText(row, 3).Trim();
          var viewName = CellText(row, 4).Trim();

          // Rows with no view name are skipped. So are rows whose group name repeats the view
          // name.
          if (!string.IsNullOrEmpty(viewName)
              && (string.IsNullOrEmpty(groupName) || !groupName.Equals(viewName, StringComparison.OrdinalIgnoreCase)))
          {
            var code = ExtractCodeSegment(viewName);
            if (!string.IsNullOrEmpty(code))
            {
              if (!map.ContainsKey(code)) map[code] = code;
              // Strip the group number prefix so "32 Level 02" also matches as "Level 02".
              var strippedGroup = ViewItem.StripNumericPrefix(groupName);
              // Groups that strip to empty or to this name are not keyed. This is the same test
              // that sends ResolveSubMinorAbbreviation to its fallback.
              if (!string.IsNullOrEmpty(strippedGroup) && !strippedGroup.Equals(StringTable.StringAt595(), StringComparison.OrdinalIgnoreCase))
              {
                if (!map.ContainsKey(groupName)) map[groupName] = code;
                if (!map.ContainsKey(strippedGroup)) map[strippedGroup] = code;
              }
            }
          }
        }

        // Merge universal overrides (win over anything from the sheet)
        foreach (var entry in AbbreviationOverrides)
          map[entry.Key] = entry.Value;

        if (map.Count == 0) warnings.Add(StringTable.StringAt596());
      }

      return map;
    }

    /// <summary>
    /// Build abbreviation lookup from an already-parsed BrowserPlan.
    /// Keys include the code, its meaning and the code joined with its meaning.
    /// </summary>
    public Dictionary<string, string> BuildPlanMappings(BrowserPlan plan, out List<string> warnings)
    {
      warnings = new List<string>();
      var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      if (plan == null)
      {
        warnings.Add(StringTable.StringAt597());
        return map;
      }

      // 1. Abbreviation table of the plan.
      foreach (var segment in plan.Abbreviations)
      {
        if (string.IsNullOrWhiteSpace(segment.Code)) continue;
        var code = segment.Code.Trim();
        var meaning = (segment.Meaning ?? StringTable.cv()).Trim();

        // First writer wins here and below. Abbreviation-table entries therefore take precedence
        // over codes derived from data rows.
        if (!map.ContainsKey(code)) map[code] = code;
        if (meaning.Length > 0 && !map.ContainsKey(meaning)) map[meaning] = code;

        // The joined key is added even when the meaning is empty, and then it ends in the
        // separator.
        var combo = code + StringTable.D() + meaning;
        if (!map.ContainsKey(combo)) map[combo] = code;
      }

      // 2. Each data row: code taken from the view name, keyed by its group name
      foreach (var r in plan.Rows)
      {
        var programName = (r.SubMinorGroup ?? StringTable.cv()).Trim();
        var fileName = (r.ViewName ?? StringTable.cv()).Trim();
        if (fileName.Length == 0) continue;
        if (programName.Length > 0 &&
            programName.Equals(fileName, StringComparison.OrdinalIgnoreCase))
          continue;

        var abbr = ExtractCodeSegment(fileName);
        if (string.IsNullOrEmpty(abbr)) continue;

        if (!map.ContainsKey(abbr)) map[abbr] = abbr;

        // Strip the group number prefix so the group name also matches without it.
        var vaProper = programName.Length > 0 ? programName
                     : (r.MinorGroup ?? StringTable.cv()).Trim();
        var vaProperClean = ViewItem.StripNumericPrefix(vaProper);
        if (!string.IsNullOrEmpty(vaProperClean) && !vaProperClean.Equals(StringTable.StringAt595(), StringComparison.OrdinalIgnoreCase))
        {
          if (!map.ContainsKey(vaProper)) map[vaProper] = abbr;
          if (!map.ContainsKey(vaProperClean)) map[vaProperClean] = abbr;
        }
      }
      // 3. Overrides win last.
      foreach (var entry in AbbreviationOverrides)
        map[entry.Key] = entry.Value;

      if (map.Count == 0)
        warnings.Add(StringTable.StringAt598() + plan.SourceSheet + StringTable.StringAt599());

      return map;
    }

    /// <summary>
    /// Parse "code: meaning" lines into the lookup.
    /// </summary>
    private void ParseAbbreviationBlock(string text, Dictionary<string, string> map)
    {
      if (string.IsNullOrWhiteSpace(text))
        return;

      // Splitting on both characters with empty entries removed handles both LF and CRLF line
      // breaks.
      var lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

      foreach (var line in lines)
      {
        var trimmed = line.Trim();
        var colon = trimmed.IndexOf(':');
        // Lines with no colon, or starting with one, are skipped. Only the first colon splits, so
        // "A: b: c" gives code "A" and meaning "b: c".
        if (colon > 0)
        {
          var code = trimmed.Substring(0, colon).Trim();
          var meaning = trimmed.Substring(colon + 1).Trim();
          if (!string.IsNullOrEmpty(code))
          {
            // The meaning maps to its code, and the code maps to itself. Existing keys are kept.
            if (!string.IsNullOrEmpty(meaning) && !map.ContainsKey(meaning))
            {
              map[meaning] = code;
            }

            if (!map.ContainsKey(code))
            {
              map[code] = code;
            }
          }
        }
      }
    }

    /// <summary>
    /// Update the view items with the codes from the browser organization
    /// </summary>
    public void ApplyViewMetadata(List<ViewItem> views, Dictionary<string, string> abbreviations,
        Dictionary<string, string> levelAbbreviations, Dictionary<ElementId, string> assignedLevelSegments,
        string fallbackGroup = "")
    {
      foreach (var view in views)
      {
        view.SubMinorAbbr = ResolveSubMinorAbbreviation(view.SubMinorGroupRaw, view.MinorGroupRaw, fallbackGroup, abbreviations);

        // Only floor and ceiling plans are checked here. Area plans still get a level segment
        // below.
        if (view.RevitView.ViewType == ViewType.FloorPlan
         || view.RevitView.ViewType == ViewType.CeilingPlan)
        {
          DetectDependentScopeBox(view);
        }

        view.LevelSegment = ResolveLevelSegment(view.RevitView, levelAbbreviations, assignedLevelSegments);
      }
    }

    /// <summary>
    /// Detect whether a plan view is a dependent view that has a scope box assigned.
    /// </summary>
    private void DetectDependentScopeBox(ViewItem item)
    {
      // Reset first so a reused item never keeps a previous result, including when an exception is
      // swallowed below.
      item.IsDependentWithScopeBox = false;
      item.ScopeBoxName = null;

      try
      {
        if (!(item.RevitView is ViewPlan plan)) return;

        var isDependent = false;
        try
        {
          var primaryId = plan.GetPrimaryViewId();
          // Revit returns InvalidElementId for views that are not dependent.
          isDependent = primaryId != null && primaryId != Autodesk.Revit.DB.ElementId.InvalidElementId;
        }
        catch { return; }
        if (!isDependent) return;

        var scopeBoxName = GetScopeBoxName(item.RevitView);
        if (!string.IsNullOrWhiteSpace(scopeBoxName))
        {
          item.IsDependentWithScopeBox = true;
          item.ScopeBoxName = scopeBoxName;
        }
      }
      catch { /* leave defaults */ }
    }

    /// <summary>
    /// Look up the abbreviation for a group name.
    /// Uses exact match first (case-insensitive), then the longest contained or containing key.
    /// </summary>
    private string ResolveSubMinorAbbreviation(string subMinorGroup, string minorGroup, string fallbackGroup, Dictionary<string, string> abbreviations)
    {
      if (string.IsNullOrWhiteSpace(subMinorGroup)) return StringTable.cv();

      // 1. Exact match (case-insensitive Dictionary already handles this)
      if (abbreviations.TryGetValue(subMinorGroup, out var exact))
        return exact;

      // 2. Strip numeric group prefix and retry exact match
      //    (e.g. "32 Level 02" → "Level 02")
      var target = ViewItem.StripNumericPrefix(subMinorGroup);
      if (abbreviations.TryGetValue(target, out var stripped))
        return stripped;

      // 3. No meaningful name left — use the fallback group or the minor group
      if (string.IsNullOrEmpty(target) || target.Equals(StringTable.StringAt595(), StringComparison.OrdinalIgnoreCase))
      {
        if (!string.IsNullOrWhiteSpace(fallbackGroup)) return fallbackGroup;
        // The fallback is returned as text itself and is never looked up in the abbreviation map.
        return ViewItem.StripNumericPrefix(minorGroup ?? StringTable.cv());
      }

      // 4. Substring match — prefer exact, then the longest matching key
      var candidates = abbreviations.Keys
        .Where(key => !string.IsNullOrEmpty(key))
        .OrderByDescending(key => key.Equals(target, StringComparison.OrdinalIgnoreCase) ? 1000
                             : target.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 ? key.Length
                             : key.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0 ? target.Length
                             : 0)
        .ToList();

      // Zero-scored keys stay in the list, so the containment test is repeated before a key is
      // returned.
      foreach (var key in candidates)
      {
        if (target.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0)
        {
          return abbreviations[key];
        }
      }

      return StringTable.cv();
    }

    /// <summary>
    /// Get the Level Segment for a View.
    /// A pre-assigned segment wins; plans use their associated level, 3D views their scope box.
    /// </summary>
    private string ResolveLevelSegment(Autodesk.Revit.DB.View view, Dictionary<string, string> levelAbbreviations,
        Dictionary<ElementId, string> assignedLevelSegments)
    {
      // 1. Check if Level Segment was pre-assigned
      if (assignedLevelSegments != null && assignedLevelSegments.TryGetValue(view.Id, out var assigned))
        return assigned;

      switch (view.ViewType)
      {
        case ViewType.FloorPlan:
        case ViewType.CeilingPlan:
        case ViewType.AreaPlan:
          var levelName = GetAssociatedLevelName(view);
          if (string.IsNullOrEmpty(levelName))
            return StringTable.cv();

          if (levelAbbreviations != null && levelAbbreviations.TryGetValue(levelName, out var levelCode))
            return levelCode;

          // A level without a table entry falls back to a generated abbreviation.
          return GenerateAbbreviation(levelName);

        case ViewType.Elevation:
        case ViewType.Section:
        case ViewType.Detail:
          return StringTable.StringAt600();

        case ViewType.DraftingView:
          return StringTable.StringAt601();

        case ViewType.ThreeD:
          var scopeBoxName = GetScopeBoxName(view);
          if (!string.IsNullOrEmpty(scopeBoxName))
          {
            // The numeric prefix is stripped, matching how group names are compared.
            return ViewItem.StripNumericPrefix(scopeBoxName);
          }
          return StringTable.StringAt602();

        default:
          return StringTable.cv();
      }
    }

    /// <summary>
    /// Get the name of the level associated with a View.
    /// </summary>
    private string GetAssociatedLevelName(Autodesk.Revit.DB.View view)
    {
      try
      {
        var parameter = view.get_Parameter(BuiltInParameter.PLAN_VIEW_LEVEL);
        if (parameter != null && parameter.HasValue)
        {
          return parameter.AsString()?.Trim() ?? StringTable.cv();
        }
      }
      catch { /* unsupported */ }
      return StringTable.cv();
    }

    /// <summary>
    /// Get the name of the Scope Box assigned to a View.
    /// </summary>
    private string GetScopeBoxName(Autodesk.Revit.DB.View view)
    {
      try
      {
        // This parameter holds the scope box id. A deleted or unresolved element gives an empty
        // name.
        var parameter = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
        if (parameter != null && parameter.HasValue)
        {
          var scopeBoxId = parameter.AsElementId();
          if (scopeBoxId != null && scopeBoxId != Autodesk.Revit.DB.ElementId.InvalidElementId)
          {
            return view.Document.GetElement(scopeBoxId)?.Name?.Trim() ?? StringTable.cv();
          }
        }
      }
      catch { /* unsupported here */ }
      return StringTable.cv();
    }

    /// <summary>
    /// Generate abbreviation from a view name
    /// </summary>
    public string NormalizeViewName(string name)
    {
      return GenerateAbbreviation(name);
    }

    /// <summary>
    /// Try to extract abbreviation from view name
    /// </summary>
    private string GenerateAbbreviation(string name)
    {
      if (string.IsNullOrWhiteSpace(name)) return StringTable.cv();

      var trimmed = name.Trim();

      // The rules are tried in order and the first match returns. A dash-suffix designator
      // therefore beats every name pattern.
      var designator = ExtractLevelDesignator(trimmed);
      if (!string.IsNullOrEmpty(designator)) return designator;

      var m = System.Text.RegularExpressions.Regex.Match(trimmed, StringTable.StringAt603(),
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (m.Success) return StringTable.StringAt604() + m.Groups[1].Value;

      m = System.Text.RegularExpressions.Regex.Match(trimmed, StringTable.StringAt605(),
          System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      if (m.Success) return StringTable.StringAt606() + m.Groups[1].Value;

      if (trimmed.Equals(StringTable.StringAt607(), StringComparison.OrdinalIgnoreCase)) return StringTable.StringAt608();
      if (trimmed.IndexOf(StringTable.StringAt609(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.StringAt610();
      if (trimmed.IndexOf(StringTable.StringAt611(), StringComparison.OrdinalIgnoreCase) >= 0) return StringTable.StringAt612();

      // Fallback: initials of the words, numeric words kept whole
      return string.Concat(trimmed.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
          .Select(word => char.IsDigit(word[0]) ? word : word[0].ToString().ToUpper()));
    }

    /// <summary>
    /// Dash-split view name and return the last segment if it is a level designator:
    /// a known level code, or (with at least three segments) one matching the level pattern.
    /// </summary>
    private static string ExtractLevelDesignator(string name)
    {
      // Empty segments are dropped, so "A--B" counts as two parts.
      var parts = name.Split('-')
          .Select(p => p.Trim())
          .Where(p => p.Length > 0)
          .ToList();

      if (parts.Count < 2) return StringTable.cv();

      var last = parts[parts.Count - 1];
      try
      {
        // A known level code needs only two segments. An exception counts as not known.
        if (global::Alignment.LevelNamer.IsKnownLevelCode(last))
          return last.ToUpperInvariant();
      }
      catch { /* not a known level code */ }

      // The pattern test needs at least three segments, which keeps a plain "Name-X" from being
      // taken as a level.
      if (parts.Count < 3) return StringTable.cv();

      if (!System.Text.RegularExpressions.Regex.IsMatch(last, StringTable.StringAt613()))
        return StringTable.cv();

      return last.ToUpperInvariant();
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public ViewNameResolver()
    {
    }
}

/// <summary>
/// Holds a unit transform, a whole and fractional unit count, and a size in feet, exposed in
/// millimetres.
/// </summary>
public sealed class LengthValue
{
  public global::Alignment.Geometry2D.SimilarityTransform Units = global::Alignment.Geometry2D.SimilarityTransform.Identity;
  public bool IsSet;
  public string Label;
  public int WholeUnits;
  public int FractionUnits;
  public double WidthFeet;
  public double HeightFeet;
  public bool IsPrimary;
  public bool IsSecondary;

  /// <summary>
  /// 304.8 mm per foot. Example: 2 ft gives 609.6 mm.
  /// </summary>
  public double WidthMillimeters => this.WidthFeet * 304.8;

  public double HeightMillimeters => this.HeightFeet * 304.8;

  public string UnitLabel
  {
    get
    {
      var num = this.Units.Scale;
      // Zero or negative scales get no label.
      if (num <= 0.0) return StringTable.cv();
      if (ApproximatelyEqual(num, 3.280839895)) return StringTable.StringAt631();
      if (ApproximatelyEqual(num, 1.0)) return StringTable.StringAt632();
      if (ApproximatelyEqual(num, 0.08333333333333333)) return StringTable.StringAt633();
      if (ApproximatelyEqual(num, 0.032808399)) return StringTable.StringAt634();
      // A scale matching none of the listed values falls through to its formatted number.
      return ApproximatelyEqual(num, 0.00328084)
          ? StringTable.StringAt635()
          : $"{StringTable.StringAt636()}{num.ToString(StringTable.StringAt637())}{StringTable.StringAt638()}";
    }
  }

  private static bool ApproximatelyEqual(double value, double reference)
  {
    if (reference == 0.0)
      return false;
    // Relative tolerance of 0.2%. For a reference of 1.0, a scale from about 0.998 to 1.002
    // matches. The zero-reference guard avoids dividing by zero.
    return Math.Abs(value / reference - 1.0) < 0.002;
  }

  public override string ToString()
  {
    // An unset value shows only its label.
    return !this.IsSet
        ? StringTable.StringAt639() + this.Label
        : $"{this.Units}{StringTable.StringAt640()}{this.WholeUnits}{StringTable.StringAt641()}{this.FractionUnits}{StringTable.StringAt642()}{this.WidthMillimeters.ToString(StringTable.StringAt643())}{StringTable.StringAt644()}";
  }
}
