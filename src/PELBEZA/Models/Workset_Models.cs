using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models;

public class WorksetAssignmentRow : INotifyPropertyChanged
{
    public ElementId ElemId { get; set; }
    public string CategoryName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string TypeName { get; set; } = "";
    /// <summary>
    /// FamilyName "Pipe" with TypeName "Copper" gives "Pipe  ·  Copper". With no family name only
    /// the type is shown, and "" when both are null.
    /// </summary>
    public string FamilyType => !string.IsNullOrEmpty(FamilyName)
        ? (!string.IsNullOrEmpty(TypeName) ? $"{FamilyName}  ·  {TypeName}" : FamilyName)
        : TypeName ?? "";
    public string LevelName { get; set; } = "";
    public string SystemName { get; set; } = "";
    public string CurrentWorkset { get; set; } = "";
    public int CurrentWorksetIdValue { get; set; }

    public string TargetWorkset { get; set; } = "";
    /// <summary>
    /// -1 means no target chosen.
    /// </summary>
    public int TargetWorksetIdValue { get; set; } = -1;

    public MatchConfidence Confidence { get; set; }
    public string ConfidenceText => Confidence.ToString();

    public string Reason { get; set; } = "";
    public bool IsEditable { get; set; } = true;
    public bool IsAmbiguous { get; set; }

    /// <summary>
    /// The target must be 0 or more, so a row with no target (-1) never reads as already correct,
    /// even when its current id is also -1.
    /// </summary>
    public bool IsAlreadyCorrect => CurrentWorksetIdValue == TargetWorksetIdValue && TargetWorksetIdValue >= 0;

    /// <summary>
    /// Not editable wins over the other states, and already correct wins over ambiguous. Only
    /// IsIncluded raises PropertyChanged, so the grid does not redraw these after a change made in
    /// code.
    /// </summary>
    public string StatusText => IsEditable
        ? (IsAlreadyCorrect ? "already correct" : (IsAmbiguous ? "matched >1 rule" : ""))
        : "owned by another user";

    public string IdText => ElemId?.ToString() ?? "";

    private bool _isIncluded = true;
    public bool IsIncluded
    {
        get => _isIncluded;
        // Raises even when the value did not change.
        set { _isIncluded = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

public class AssignmentPlanSummary
{
    public int Matched { get; set; }
    public int AlreadyCorrect { get; set; }
    public int Locked { get; set; }
    public int Ambiguous { get; set; }
    public int UnclassifiedInScope { get; set; }
    public int EmptyWorksets { get; set; }
}

/// <summary>
/// One row in the old-workset cleanup list. Populated when the picker opens so the
/// user can see, before anything is deleted, which worksets are empty and which
/// still hold elements.
/// </summary>
public class OldWorksetRow : INotifyPropertyChanged
{
    /// <summary>Live element count. Zero means "empty, safe to delete."</summary>
    public int Elements { get; set; }

    /// <summary>
    /// "empty" for zero; otherwise N0 adds group separators, e.g. 1234 gives "1,234" in an English
    /// culture.
    /// </summary>
    public string ElementsText => Elements == 0 ? "empty" : Elements.ToString("N0");

    public string Name { get; set; } = "";
    public int IdValue { get; set; } = -1;

    /// <summary>False for anything that cannot be deleted; such a row can never be selected.</summary>
    public bool CanDelete { get; set; } = true;

    private bool _isSelected;
    /// <summary>
    /// Whether Delete should act on it now. Settable so the picker's Select-All
    /// buttons can drive it.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // ANDed with CanDelete, so a row that cannot be deleted always reads false. CanDelete has
        // to be set first; changing it afterwards does not clear a selection already made.
        set { _isSelected = value && CanDelete; Notify(nameof(IsSelected)); }
    }

    private string _status = "";
    /// <summary>Filled in after the API call so the user sees what actually happened.</summary>
    public string Status
    {
        get => _status;
        // Null is stored as "", so Status is never null.
        set { _status = value ?? ""; Notify(nameof(Status)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public override string ToString() => Name;
}




public class WorksetElementRow : INotifyPropertyChanged
{
    public ElementId ElemId { get; set; }
    public string CategoryName { get; set; }
    public string FamilyName { get; set; }
    public string TypeName { get; set; }
    public string LevelName { get; set; }

    private string _currentWorkset;
    public string CurrentWorkset
    {
        get => _currentWorkset;
        set { _currentWorkset = value; OnPropertyChanged(nameof(CurrentWorkset)); }
    }

    public int CurrentWorksetIdValue { get; set; }
    public bool IsEditable { get; set; } = true;

    public string IdText => ElemId?.ToString() ?? "";

    /// <summary>
    /// Starts false, unlike WorksetAssignmentRow, whose IsIncluded starts true.
    /// </summary>
    private bool _isIncluded;
    public bool IsIncluded
    {
        get => _isIncluded;
        set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

/// <summary>
/// One user-made <i>old workset → new workset</i> decision. It never stores element
/// ids: an element id is meaningless once the user throws the model away and rebuilds it.
/// </summary>
public class WorksetMapEntry
{
    public string Kind { get; set; } = "";
    public string Key { get; set; } = "";
    public string Target { get; set; } = "";

    /// <summary>The join key. Kind+Key is what a row carries; lower-cased on both ends.</summary>
    public static string Id(string kind, string key) =>
        (kind ?? "").Trim().ToLowerInvariant() + "|" + (key ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// The three strings are copied into a new entry, so editing the clone leaves the original
    /// untouched.
    /// </summary>
    public WorksetMapEntry Clone() => new WorksetMapEntry { Kind = Kind, Key = Key, Target = Target };
}

/// <summary>
/// One distinct key found among the elements being inspected, together with what it would be
/// moved to.
///
/// `Target` is not a plain auto property on purpose: WPF redraws a cell when a property raises
/// `PropertyChanged`, and an auto property cannot say which property changed. Without this the
/// Target *text* could be correct while the grid kept showing whatever it last rendered.
/// </summary>
public class WorksetMapRow : INotifyPropertyChanged
{
    public string Kind { get; set; }
    public string Key { get; set; }
    public string Category { get; set; }
    public List<long> ElementIds { get; } = new List<long>();
    /// <summary>
    /// Derived from the list's count and never notified; fill ElementIds before the row is bound.
    /// </summary>
    public int Elements => ElementIds.Count;

    /// <summary>The workset these elements are on right now.</summary>
    public string NowOn { get; set; }

    /// <summary>What the name heuristic would pick, or "" where it finds nothing it can justify.</summary>
    public string Suggested { get; set; }
    public List<int> CurrentWorksets { get; } = new List<int>();

    private string _target = "";
    public string Target
    {
        get => _target;
        // IsMapped is derived from _target, so it is notified here as well, or its column would
        // keep its old value.
        set { _target = value ?? ""; Notify(nameof(Target)); Notify(nameof(IsMapped)); }
    }

    /// <summary>
    /// A target of only whitespace counts as unmapped.
    /// </summary>
    public bool IsMapped => !string.IsNullOrWhiteSpace(_target);

    private string _status = "";
    public string Status
    {
        get => _status;
        set { _status = value ?? ""; Notify(nameof(Status)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public override string ToString() => Kind + ": " + Key;
}

/// <summary>
/// First-pass workset suggestions for the mapping step. Pure and firm-agnostic: nothing in here
/// knows any particular firm's naming convention. What it knows is that a workset name tends to
/// end in its meaning — "4.2 - H-MC - HVAC" — and that ANSI Y32.9 abbreviations are usually a
/// contraction of the word they stand for ("Domestic" -> "DOMW"). When the trick does not work,
/// <c>Suggest</c> says nothing and the user maps it.
/// </summary>
public static class WorksetNameMatcher
{
    /// <summary>
    /// The everyday word an abbreviation was cut down from. Kept deliberately small; every row the
    /// user sees still gets a chance to be corrected, so a wrong guess here costs a click, not a
    /// wrong element.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string[]> Expand =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["domestic"]      = new[] { "domw" },
            ["potable"]       = new[] { "domw" },
            ["hot"]           = new[] { "hots", "hot" },
            ["return"]        = new[] { "hotr" },
            ["recirculation"] = new[] { "hotr" },
            ["sanitary"]      = new[] { "dran", "wast" },
            ["waste"]         = new[] { "dran", "wast" },
            ["soil"]          = new[] { "dran", "soil" },
            ["vent"]          = new[] { "dran", "vent" },
            ["storm"]         = new[] { "dran", "strm" },
            ["rain"]          = new[] { "dran", "strm" },
            ["rainwater"]     = new[] { "dran", "strm" },
            ["drain"]         = new[] { "dran" },
            ["drainage"]      = new[] { "dran" },
            ["pressure"]      = new[] { "pres" },
            ["pumped"]        = new[] { "pres" },
            ["plumbing"]      = new[] { "plum" },
            ["fixture"]       = new[] { "fixr" },
            ["fixtures"]      = new[] { "fixr" },
            ["equipment"]     = new[] { "eqpm" },
            ["accessory"]     = new[] { "accs" },
            ["accessories"]   = new[] { "accs" },
            ["diesel"]        = new[] { "fuel" },
            ["irrigation"]    = new[] { "irrg" },
            ["medical"]       = new[] { "mdgs" },
            ["oxygen"]        = new[] { "mdgs", "ox" },
            ["nitrous"]       = new[] { "mdgs", "n2o" },
            ["vacuum"]        = new[] { "mdgs", "mv" },
            ["compressed"]    = new[] { "comp" },
            ["steam"]         = new[] { "stem" },
            ["condensate"]    = new[] { "cond" },
            ["brine"]         = new[] { "brin" },
            ["levels"]        = new[] { "datm", "levl" },
            ["level"]         = new[] { "datm", "levl" },
            ["grids"]         = new[] { "datm", "grid" },
            ["grid"]          = new[] { "datm", "grid" },
            ["scope"]         = new[] { "datm", "sbox" },
            ["matchline"]     = new[] { "datm", "mtch" },
            ["matchlines"]    = new[] { "datm", "mtch" },
            ["reference"]     = new[] { "datm", "refr" },
            ["planes"]        = new[] { "plne" },
            ["plane"]         = new[] { "plne" },
            ["cad"]           = new[] { "link", "cad" },
            ["dwg"]           = new[] { "link", "cad" },
            ["rvt"]           = new[] { "link", "rvit" },
            ["revit"]         = new[] { "link", "rvit" },
            ["model"]         = new[] { "modl" },
            ["lines"]         = new[] { "line" },
        };

    /// <summary>
    /// Lower-cases the text and splits on any run of characters outside a-z and 0-9. "4.2 - H-MC -
    /// HVAC" gives 4, 2, h, mc, hvac.
    /// </summary>
    public static IEnumerable<string> Words(string s) =>
        Regex.Split((s ?? "").ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0);

    /// <summary>
    /// The descriptive tail of a name: everything after the <i>last</i> hyphen. "Domestic Hot
    /// Water" has no hyphen so the whole name is tail; "HVAC - M2 - H-MC - HVAC" yields the last
    /// "HVAC" — which is why this picks the tail and not a keyword found anywhere inside, since
    /// "HVAC" also sits at the front of every duct-workset name. Generic on purpose: it will be
    /// just as wrong for a firm whose worksets read "DOMW-H" the other way round, and those rows
    /// simply stay unmapped for the user.
    /// </summary>
    public static List<string> Parts(string worksetName)
    {
        // "4.2 - H-MC - HVAC" gives ["hvac"]. A name ending in a hyphen gives an empty list, which
        // Suggest skips.
        string s = worksetName ?? "";
        int d = s.LastIndexOf('-');
        return Words(d >= 0 ? s.Substring(d + 1) : s).ToList();
    }

    /// <summary>Every spelling an element key could plausibly have been shortened to.</summary>
    public static HashSet<string> Vocabulary(string key)
    {
        var v = new HashSet<string>(System.StringComparer.Ordinal);
        var words = Words(key).ToList();
        foreach (string w in words)
        {
            v.Add(w);
            if (Expand.TryGetValue(w, out var alts)) foreach (string a in alts) v.Add(a);
            // Only words longer than 3 characters lose a trailing s: "lines" also yields "line",
            // while "gas" stays as it is.
            if (w.Length > 3 && w.EndsWith("s")) v.Add(w.Substring(0, w.Length - 1));  // "Elevators" -> ELEV
        }
        // A return is a recirculation. That is the whole of why "Domestic Hot Water Recirculation"
        // must NOT pick HVAC - HOTS: "HOTS" is Hot Water *Supply*, and reading RECIRCULATION as
        // HOTS is the one mistake that returns the wrong workset rather than no workset at all.
        if (words.Contains("return") || words.Contains("recirculation")) v.Remove("hots");
        // The removal of "hots" above runs after every word is expanded, so it also undoes the
        // "hots" that "hot" added. Two-letter codes only add their initial when "rvit" is present:
        // key "RVT ME" adds "m".
        if (v.Contains("rvit"))                                               // a Revit link key also matches its two-letter codes by initial
            foreach (string w in words)
                if (w.Length == 2 && char.IsLetter(w[0]) && char.IsLetter(w[1])) v.Add(w.Substring(0, 1));
        return v;
    }

    /// <summary>
    /// The workset (by name) whose tail abbreviates, word for word, the element key. Among those,
    /// the most specific tail wins. When two tails tie it is saying nothing rather than guessing.
    /// </summary>
    public static string Suggest(string key, System.Collections.Generic.IEnumerable<string> worksetNames)
    {
        // Key "Domestic Hot Water" gives {domestic, hot, water, domw, hots}. Worksets "P - DOMW"
        // and "P - HOTS" both match with one part and tie, so the result is "".
        var vocab = Vocabulary(key);
        string best = ""; int bestLen = 0; bool tie = false;
        foreach (string name in worksetNames ?? Enumerable.Empty<string>())
        {
            var parts = Parts(name);
            // Every tail word must be in the vocabulary; a tail that only partly matches is
            // skipped.
            if (parts.Count == 0 || !parts.All(vocab.Contains)) continue;
            // A longer match clears any earlier tie, so only a tie at the final best length yields
            // "". A name listed twice ties with itself.
            if (parts.Count > bestLen) { best = name; bestLen = parts.Count; tie = false; }
            else if (parts.Count == bestLen) tie = true;
        }
        // A null list, or no match at all, gives "".
        return tie ? "" : best;
    }
}

public class WorksetPackageItem : INotifyPropertyChanged
{
    public WorksetDefinition Definition { get; set; }
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(nameof(Name)); }
    }
    /// <summary>
    /// -1 means no workset id assigned yet.
    /// </summary>
    public int WorksetIdValue { get; set; } = -1;
    /// <summary>
    /// These three read through to Definition, give defaults when it is null, and raise no change
    /// notification.
    /// </summary>
    public string Note => Definition?.Note ?? "";
    public string ConfidenceText => Definition?.Confidence.ToString() ?? "";
    public bool IsManualOnly => Definition?.IsManualOnly ?? false;

    private string _name = "";

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }

    /// <summary>
    /// Packages start selected.
    /// </summary>
    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string n = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

public class WorksetDefinition
{
    public string Description { get; set; }
    public bool IsOptional { get; set; }
    public bool DefaultOn => !IsOptional;
    public MatchConfidence Confidence { get; set; }

    public List<BuiltInCategory> Categories { get; set; } = new List<BuiltInCategory>();
    public List<string> Classifications { get; set; } = new List<string>();
    public List<string> Keywords { get; set; } = new List<string>();
    public string LinkRule { get; set; } = "";
    /// <summary>
    /// Any non-empty LinkRule makes this a link rule, whatever the Categories or Keywords hold.
    /// </summary>
    public bool IsLinkRule => !string.IsNullOrEmpty(LinkRule);
    public string LinkDiscipline { get; set; } = "";

    public string Note { get; set; } = "";
    /// <summary>
    /// Manual confidence is what marks a definition as manual-only; there is no separate flag.
    /// </summary>
    public bool IsManualOnly => Confidence == MatchConfidence.Manual;
}

public class WorksetPackageDefinition
{
    /// <summary>Which organizing idea this packages.</summary>
    public MechanicalPackage Package { get; set; }

    /// <summary>The card heading, e.g. "Systems".</summary>
    public string Title { get; set; }

    /// <summary>The card's sentence fragment, e.g. "organized by work area (Systems)".</summary>
    public string Subtitle { get; set; } = "";

    public List<WorksetDefinition> Worksets { get; set; } = new List<WorksetDefinition>();
}
