/*
 * Holds one finding row as the UI shows it, plus the identity used to compare rows. SubjectKey
 * names a subject by kind, element id and subject text; it compares the text without regard to
 * case and hashes it the same way, so equal keys give equal hashes. AuditRow carries a row's
 * descriptive, measured and editing fields. Only IsIncluded raises PropertyChanged, while
 * StatusText and FamilyType derive display text from the other fields.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    public struct SubjectKey : IEquatable<SubjectKey>
    {
        public readonly SubjectKind Kind;
        public readonly long IdValue;
        public readonly string SubjectText;

        public SubjectKey(SubjectKind kind, long idValue, string subjectText)
        {
            Kind = kind;
            IdValue = idValue;
            // Null text is stored as "", so keys built through this constructor treat a missing
            // subject and an empty one as the same.
            SubjectText = subjectText ?? "";
        }

        public bool Equals(SubjectKey other)
        {
            return Kind == other.Kind
                && IdValue == other.IdValue
                && string.Equals(SubjectText, other.SubjectText, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is SubjectKey && Equals((SubjectKey)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplication binds tighter than ^, so the kind is scaled by 397 twice before
                // the id hash is mixed in. The unchecked block lets the products wrap even in a
                // checked build.
                int hash = (int)Kind * 397 * 397 ^ IdValue.GetHashCode();
                // The null test covers default(SubjectKey), whose text never passed through the
                // constructor.
                hash = hash * 397 ^ (SubjectText == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(SubjectText));
                return hash;
            }
        }

        public override string ToString()
        {
            return Kind + ":" + IdValue + ":" + SubjectText;
        }
    }

    public class AuditRow : INotifyPropertyChanged
    {
        private bool _isIncluded = true;

        public string CheckKey { get; set; }
        public string FindingKey { get; set; }
        public SubjectKind Subject { get; set; }
        public long ElemIdValue { get; set; }
        public string ElemIdText { get; set; }
        public string SubjectText { get; set; }
        public string CategoryName { get; set; }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public string WorksetName { get; set; }
        public string SystemName { get; set; }
        public AuditSeverity Severity { get; set; }
        public FindingState State { get; set; }
        public MatchConfidence Confidence { get; set; }
        public string Reason { get; set; }
        public string Subject2 { get; set; }
        public string FoundValue { get; set; }
        public string ExpectedValue { get; set; }
        public double? MeasuredValue { get; set; }
        public string MeasuredUnit { get; set; }
        public string MeasuredText { get; set; }
        public string Where { get; set; }
        public string Evidence { get; set; }
        public string FixId { get; set; }
        public string ProposedValue { get; set; }
        public bool IsEditable { get; set; }
        public bool IsAmbiguous { get; set; }
        public string LockedBy { get; set; }

        public string FamilyType
        {
            get
            {
                // Family "Door" and type "900" give "Door : 900". A blank family gives the type
                // alone, or "" when the type is null.
                if (string.IsNullOrWhiteSpace(FamilyName)) return TypeName ?? "";
                if (string.IsNullOrWhiteSpace(TypeName)) return FamilyName;
                return FamilyName + " : " + TypeName;
            }
        }

        public bool HasFix
        {
            get { return !string.IsNullOrEmpty(FixId); }
        }

        public bool IsIncluded
        {
            get { return _isIncluded; }
            set
            {
                // Assigning the current value again raises no PropertyChanged.
                if (_isIncluded == value) return;
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
            }
        }

        public bool CanSelectInRevit
        {
            // An element id of 0 marks a row with no element to select.
            get { return ElemIdValue != 0; }
        }

        public string StatusText
        {
            get
            {
                // The first matching state wins, so a row that is not editable reads Locked, or
                // Owned by its holder, even when it is also ambiguous or has a FixId.
                if (!IsEditable) return string.IsNullOrEmpty(LockedBy) ? "Locked" : "Owned by " + LockedBy;
                if (IsAmbiguous) return "Ambiguous";
                if (HasFix) return "Fixable";
                // Any state other than the enum's default value is shown by its name.
                if (State != default(FindingState)) return State.ToString();
                return "OK";
            }
        }

        public SubjectKey Key()
        {
            return new SubjectKey(Subject, ElemIdValue, SubjectText);
        }

        public void ApplyDefaultInclusion()
        {
            // Keyword-only matches and rows that cannot be edited start excluded; all other rows
            // start included.
            IsIncluded = Confidence != MatchConfidence.Keyword && IsEditable;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public override string ToString()
        {
            return SubjectText + " - " + Reason;
        }
    }
}
