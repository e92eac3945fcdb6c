using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    // One piece of a split wall, T0..T1 along the wall's location curve.
    //
    // UnconnectedHeight is a per-piece override of the Unconnected Height parameter; zero or less
    // leaves the parameter alone.
    public sealed class WallPieceSpec
    {
        public double T0, T1;
        public double UnconnectedHeight;

        // A height for this piece's own top, to work from instead of the wall's existing top.
        // NaN when not set.
        public double TopZ = double.NaN;


        /// <summary>
        /// Three decimals, with the height only when positive. T0 = 0, T1 = 0.5, UnconnectedHeight
        /// = 0.25 gives "0 to 0.5 h 0.25"; a height of 0 gives "0 to 0.5". TopZ is not shown.
        /// </summary>
        public override string ToString() =>
            T0.ToString("0.###") + " to " + T1.ToString("0.###") +
            (UnconnectedHeight > 0 ? " h " + UnconnectedHeight.ToString("0.###") : "");
    }

    public sealed class StructureSplitRow : System.ComponentModel.INotifyPropertyChanged
    {
        bool _include;
        string _note;
        /// <summary>
        /// Set this before Include. The Include setter reads it only at the moment of setting, and
        /// changing Blocked later leaves an Include that is already true in place.
        /// </summary>
        public bool Blocked;
        public ElementId WallId;
        public List<WallPieceSpec> Pieces;
        public int Hits;
        public int Dropped;
        public double LengthFeet;

        // INotifyPropertyChanged is not decoration on an editable field: without it the grid never
        // learns the value changed, and never calls the setter.
        public bool Include
        {
            get { return _include; }
            set
            {
                // A blocked wall is nothing to split; it stays visible, for the count.
                bool v = value && !Blocked;
                // Comparing against the clamped value means a blocked row asked to become true
                // stays false and raises nothing.
                if (_include == v) return;
                _include = v;
                Raise("Include");
            }
        }
        public string WallText { get; set; }
        public string LevelName { get; set; }
        public string HitsText { get; set; }
        public string PiecesText { get; set; }   // "0 to 0.5 h 0.25, 0.5 to 1" — grid and CSV, nothing reads it back
        public string Note
        {
            get { return _note; }
            set
            {
                if (_note == value) return;
                _note = value;
                Raise("Note");
            }
        }

        /// <summary>
        /// _include is left false, so a new row starts unticked until something sets Include.
        /// </summary>
        public StructureSplitRow()
        {
            _note = string.Empty; WallText = string.Empty; LevelName = string.Empty;
            HitsText = string.Empty; PiecesText = string.Empty;
            WallId = ElementId.InvalidElementId; Pieces = new List<WallPieceSpec>();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public override string ToString() => WallText + " " + HitsText;
    }

    // What the split reports.
    //
    // TopsConstrained is not an item in the per-wall tally: it counts what the top constraint
    // stuck to, not a per-wall fate.
    public sealed class WallSplitReport
    {
        public int WallsAttempted;
        public int WallsSplit;
        public int WallsRaisedInPlace;
        public int PiecesCreated;
        public int InsertsRehosted;
        public int InsertsLeftAlone;
        public int VoidCutsRestored;    // penetrations carried onto the new pieces
        public int VoidCutsLost;        // Revit refused to carry them — the pipe runs through solid wall
        public int TopsConstrained;     // tops constrained to a level with an offset
        public int CutsMovedOffDoors;   // a cut moved clear of a door
        public int CutsDroppedForDoors; // no room left for any cut; the piece took the lower top
        public int DoorsAcrossSplit;    // doors or windows now standing across two pieces

        public int StraddleFellBack;    // walls where Revit would not hold a door across two pieces
                                        // and the cut moved past the door instead

        public int RefusedNoCurve, RefusedInGroup, RefusedPinned, RefusedStacked,
                   RefusedOtherInsert, RefusedInsertInCut, RefusedInsertFailed, RefusedNoPiece,
                   RefusedCreate, RefusedDelete,
                   TopRefused,          // new top height refused by Revit
                   NoTargetAbove,       // no target found above this wall's top
                   LocationLineNotSet;  // pieces that kept Revit's default location line

        public bool RolledBack;
        public string FirstError = "";
        public readonly List<string> Notes = new List<string>();      // one line per refused wall
        public readonly List<string> Warnings = new List<string>();   // Revit warnings captured overall
        public readonly List<ElementId> CreatedIds = new List<ElementId>(); // new pieces, in attempt order
        public readonly List<ElementId> RefusedIds = new List<ElementId>(); // what the note column looks up

        /// <summary>
        /// Null, empty and duplicate notes are ignored. The first occurrence keeps its place in the
        /// list.
        /// </summary>
        public void Note(string text)
        {
            if (string.IsNullOrEmpty(text) || Notes.Contains(text)) return;
            Notes.Add(text);
        }

        /// <summary>
        /// After a rollback, the success lines give way to a single sentence, but the refusal
        /// counts below are still listed.
        /// </summary>
        public string Summary(string headline)
        {
            var sb = new System.Text.StringBuilder();
            if (RolledBack)
                sb.AppendLine("Revit rolled the whole run back. Nothing was changed.");
            else
            {
                if (!string.IsNullOrEmpty(headline)) sb.AppendLine(headline);
                sb.AppendLine("Walls split into pieces: " + WallsSplit + " (" + PiecesCreated + " piece(s))" +
                              (WallsRaisedInPlace > 0 ? ", raised in place without a split: " + WallsRaisedInPlace : "") + ".");
                if (InsertsRehosted > 0)
                    sb.AppendLine("Doors and windows carried onto the new pieces: " + InsertsRehosted + ".");
                if (InsertsLeftAlone > 0)
                    sb.AppendLine("Left where they were because this wall does not host them: " + InsertsLeftAlone +
                                  ". Deleting the wall cannot remove them, so they were not rebuilt.");
                if (VoidCutsRestored > 0)
                    sb.AppendLine("Penetrations carried onto the new pieces: " + VoidCutsRestored +
                                  ". A basin or a pipe that cut the old wall still cuts the new one.");
                if (CutsMovedOffDoors > 0)
                    sb.AppendLine("Cuts moved clear of a door: " + CutsMovedOffDoors +
                                  ". The piece holding the door takes the lower of the two heights, so it still clears what is above it.");
                if (CutsDroppedForDoors > 0)
                    sb.AppendLine("Cuts abandoned because a door left no room for them: " + CutsDroppedForDoors +
                                  ". Those pieces merged and took the lower height.");
                if (DoorsAcrossSplit > 0)
                    sb.AppendLine("Doors or windows now standing across two pieces: " + DoorsAcrossSplit +
                                  ". The wall is cut exactly where the height above changes; the door is hosted on one piece and cuts the other.");
                if (TopsConstrained > 0)
                    sb.AppendLine("Tops constrained to a level in this model with an offset: " + TopsConstrained +
                                  ". They follow that level from now on, rather than standing at a fixed height.");
            }
            Line(sb, "Penetrations Revit would not carry across (the pipe now runs through solid wall)", VoidCutsLost);
            Line(sb, "No target found above", NoTargetAbove);
            Line(sb, "New top height refused", TopRefused);
            Line(sb, "No location curve", RefusedNoCurve);
            Line(sb, "In a model group (edit the group to split these)", RefusedInGroup);
            Line(sb, "Pinned", RefusedPinned);
            Line(sb, "Part of a stacked wall", RefusedStacked);
            Line(sb, "Carry an opening or embedded wall that cannot be rebuilt", RefusedOtherInsert);
            Line(sb, "A door or window sits exactly where the wall is cut", RefusedInsertInCut);
            Line(sb, "A door or window could not be carried onto the new piece", RefusedInsertFailed);
            Line(sb, "No piece long enough to build", RefusedNoPiece);
            Line(sb, "Piece creation refused by Revit", RefusedCreate);
            Line(sb, "The original could not be deleted", RefusedDelete);
            Line(sb, "Pieces that kept Revit's default location line", LocationLineNotSet);
            Line(sb, "Walls where Revit would not let a door cross two pieces (cut moved past the door instead)", StraddleFellBack);

            // FirstError must stay non-null: it starts as "" and its Length is read here without a
            // check.
            if (FirstError.Length > 0) sb.AppendLine("    first reason: " + FirstError);

            if (Notes.Count > 0)
            {
                sb.AppendLine();
                // At most 8 notes are listed; 11 notes shows 8 lines and then "...and 3 more."
                // Warnings below use the same cap.
                for (int i = 0; i < Notes.Count && i < 8; i++) sb.AppendLine("  - " + Notes[i]);
                if (Notes.Count > 8) sb.AppendLine("  ...and " + (Notes.Count - 8) + " more.");
            }
            if (Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Revit warnings recorded (" + Warnings.Count + "):");
                for (int i = 0; i < Warnings.Count && i < 8; i++) sb.AppendLine("  - " + Warnings[i]);
                if (Warnings.Count > 8) sb.AppendLine("  ...and " + (Warnings.Count - 8) + " more.");
            }
            // TrimEnd drops the newline the last AppendLine leaves behind.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Zero and negative counts produce no line.
        /// </summary>
        static void Line(System.Text.StringBuilder sb, string label, int n)
        {
            if (n > 0) sb.AppendLine(label + ": " + n);
        }

        /// <summary>
        /// Adds every counter, including WallsAttempted. RolledBack is sticky: if any merged run
        /// rolled back, the total reads as rolled back.
        /// </summary>
        public void Merge(WallSplitReport o)
        {
            if (o == null) return;
            WallsAttempted += o.WallsAttempted; WallsSplit += o.WallsSplit;
            WallsRaisedInPlace += o.WallsRaisedInPlace; PiecesCreated += o.PiecesCreated;
            InsertsRehosted += o.InsertsRehosted; InsertsLeftAlone += o.InsertsLeftAlone;
            VoidCutsRestored += o.VoidCutsRestored;
            VoidCutsLost += o.VoidCutsLost;
            TopsConstrained += o.TopsConstrained;
            CutsMovedOffDoors += o.CutsMovedOffDoors;
            CutsDroppedForDoors += o.CutsDroppedForDoors;
            DoorsAcrossSplit += o.DoorsAcrossSplit;
            StraddleFellBack += o.StraddleFellBack;
            RefusedNoCurve += o.RefusedNoCurve; RefusedInGroup += o.RefusedInGroup;
            RefusedPinned += o.RefusedPinned; RefusedStacked += o.RefusedStacked;
            RefusedOtherInsert += o.RefusedOtherInsert; RefusedInsertInCut += o.RefusedInsertInCut;
            RefusedInsertFailed += o.RefusedInsertFailed; RefusedNoPiece += o.RefusedNoPiece;
            RefusedCreate += o.RefusedCreate; RefusedDelete += o.RefusedDelete;
            TopRefused += o.TopRefused;
            NoTargetAbove += o.NoTargetAbove;
            LocationLineNotSet += o.LocationLineNotSet;
            RolledBack |= o.RolledBack;
            // The first non-empty FirstError wins, in merge order; a later report never overwrites
            // it.
            if (FirstError.Length == 0 && !string.IsNullOrEmpty(o.FirstError)) FirstError = o.FirstError;
            foreach (string n in o.Notes) Note(n);
            // Notes and warnings are de-duplicated across reports.
            foreach (string w in o.Warnings) if (!Warnings.Contains(w)) Warnings.Add(w);
            // Created and refused ids are appended without de-duplication, so attempt order across
            // merged reports is kept.
            CreatedIds.AddRange(o.CreatedIds);
            RefusedIds.AddRange(o.RefusedIds);
        }

        /// <summary>
        /// No headline, so the output starts straight at the counts.
        /// </summary>
        public override string ToString() => Summary(null);
    }

    public sealed class WallSplitOptions
    {
        public StraddleMode Straddle;
    }
}
