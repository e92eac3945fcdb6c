/*
 * Describes an ordered plan of panel steps and the outcome of applying it. PlannedMove is one
 * step: a circuit moving between slots, a placeholder removed or added, or a slot unlocked or
 * relocked. MovePlan collects the steps and any problems and counts real and parking moves.
 * ApplyResult tallies moves, failures and warnings and condenses them into one sentence.
 */
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    public sealed class PlannedMove
    {
        public enum MoveKind
        {
            SlotMove = 0,
            RemovePlaceholder = 1,
            AddPlaceholder = 2,
            UnlockSlot = 3,
            RelockSlot = 4
        }

        public string   ItemKey       = "";
        public string   ItemDescription = "";

        /// <summary>What this step does.</summary>
        public MoveKind Kind;

        /// <summary>
        /// Removal, unlock and relock steps print only FromSlot, and adding a placeholder prints
        /// only ToSlot.
        /// </summary>
        public int      FromSlot;
        public int      ToSlot;

        /// <summary>Placeholder step: a spare, or an ordinary space.</summary>
        public bool     WasSpare;

        public bool     IsParking;

        public override string ToString()
        {
            switch (Kind)
            {
                case MoveKind.RemovePlaceholder:
                    return "Remove " + (WasSpare ? "spare" : "space") + " at slot " + FromSlot;

                case MoveKind.AddPlaceholder:
                    return "Add " + (WasSpare ? "spare" : "space") + " at slot " + ToSlot;

                case MoveKind.UnlockSlot:
                    return "Temporarily unlock slot " + FromSlot;

                case MoveKind.RelockSlot:
                    return "Re-lock slot " + FromSlot;

                default:
                    // Any kind not handled above, which here leaves only SlotMove, prints as a
                    // move. For example, "Lights: 3 -> 7 (parking)".
                    return ItemDescription + ": " + FromSlot + " -> " + ToSlot +
                           (IsParking ? " (parking)" : "");
            }
        }
    }

    public sealed class MovePlan
    {
        public readonly List<PlannedMove> Moves    = new List<PlannedMove>();
        public readonly List<string>      Problems = new List<string>();

        public bool                       ScratchExhausted;

        public bool                       UsedSacrificialPlaceholder;
        public string                     SacrificeNote = "";

        /// <summary>
        /// A plan is Ok only when no problem was recorded; ScratchExhausted and the sacrifice
        /// fields do not affect it.
        /// </summary>
        public bool     Ok { get { return Problems.Count == 0; } }
        public int RealMoveCount
        {
            // Only slot moves are counted here; placeholder and lock steps are left out of both
            // tallies.
            get { return Moves.Count(m => m.Kind == PlannedMove.MoveKind.SlotMove && !m.IsParking); }
        }
        public int ParkingMoveCount
        {
            get { return Moves.Count(m => m.Kind == PlannedMove.MoveKind.SlotMove && m.IsParking); }
        }
    }

    public sealed class ApplyResult
    {
        public readonly List<string> Failures = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> Notes    = new List<string>();

        public int  Moved;
        public int  Failed;
        public bool RolledBack;

        public string Summary()
        {
            if (RolledBack)
            {
                // When rolled back, at most the first two failures are appended, joined by spaces.
                return "Nothing was changed — the run was rolled back. " +
                       string.Join(" ", Failures.Take(2).ToArray());
            }

            // For example, Moved 1, Failed 2 and one warning give "1 circuit moved, 2 failed, 1
            // Revit warning.".
            string s = Moved + " circuit" + (Moved == 1 ? "" : "s") + " moved";
            if (Failed > 0)   s += ", " + Failed + " failed";
            if (Warnings.Count > 0)
                s += ", " + Warnings.Count + " Revit warning" + (Warnings.Count == 1 ? "" : "s");
            return s + ".";
        }
    }
}
