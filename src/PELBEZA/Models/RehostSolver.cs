/*
 * Picks the face that a fixture should be re-hosted to from a list of ray-hit candidates, and
 * classifies a fixture's orientation into walls or ceilings mode. Choose first drops candidates
 * with unusable distances. In walls mode it then asks OuterSurface whether the hit signs along ray
 * 1 put the fixture inside a solid, and if so it compares the outer surfaces found on rays 1 and
 * 0. Otherwise it filters by range, facing and ray, and takes the nearest candidate, breaking ties
 * with Beats. GroupKey builds invariant-culture string keys from link, target and optional fixture
 * type ids.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace PELBEZA.Models
{
    public static class RehostSolver
    {
        /// <summary>
        /// Tolerances are in feet. Multiplying by 304.8 gives 1 mm here, 10 mm for AmbiguityFt, 50
        /// mm for AssemblyGapFt, 5 mm for WallRayLiftFt and 100 mm for BuriedDeepFt. TieTolFt
        /// merges near-equal distances into one tie.
        /// </summary>
        public const double TieTolFt = 0.0032808398950131233;
        public const double AmbiguityFt = 0.03280839895013123;
        /// <summary>
        /// This is the smallest size of the face-normal dot that counts. Choose rejects a
        /// known-normal hit whose dot is above -0.25, and OuterSurface ignores a hit whose absolute
        /// dot is below 0.25.
        /// </summary>
        public const double MinOpposedCos = 0.25;
        public const double AssemblyGapFt = 0.16404199475065617;
        public const double WallRayLiftFt = 0.016404199475065617;
        public const double BuriedDeepFt = 0.32808398950131235;
        /// <summary>
        /// This is a threshold on the Z component of a normal. An absolute Z below 0.35 counts as a
        /// vertical plane (walls mode), and a Z at or below -0.35 counts as downward-facing
        /// (ceilings mode).
        /// </summary>
        public const double HorizontalZ = 0.35;

        private const string NoTarget = "no target face within range";
        private const string Invalid = "invalid candidate geometry";

        /// <summary>
        /// Only walls mode runs the buried check in Choose and gives ray 0 precedence over other
        /// rays.
        /// </summary>
        public static bool PrimaryRayWins(RehostMode mode) => mode == RehostMode.Walls;

        /// <summary>
        /// Empty or unusable input does not throw; it returns Ok false with a Problem text, and
        /// counters record why candidates fell out. WinnerIndex is found with IndexOf on the
        /// caller's original list, so it indexes the unfiltered input.
        /// </summary>
        public static RehostChoice Choose(IList<RehostCandidate> candidates, RehostMode mode, double maxDistanceFt)
        {
            var choice = new RehostChoice();
            if (candidates == null || candidates.Count == 0)
            {
                choice.Problem = NoTarget;
                return choice;
            }
            choice.Considered = candidates.Count;

            var live = new List<RehostCandidate>(candidates.Count);
            foreach (var c in candidates)
            {
                // A null entry or a NaN, infinite or negative distance counts as a bad number. If
                // nothing survives, the Problem is the invalid-geometry text rather than the
                // no-target one.
                if (c == null || double.IsNaN(c.ProximityFt) || double.IsInfinity(c.ProximityFt) || c.ProximityFt < 0d)
                    choice.RejectedBadNumber++;
                else
                    live.Add(c);
            }
            if (live.Count == 0)
            {
                choice.Problem = Invalid;
                return choice;
            }

            if (PrimaryRayWins(mode))
            {
                // Ray 0 is consulted only when ray 1 reports buried. A fixture that is not buried
                // goes straight to the ordinary filtering below.
                var rayOne = OuterSurface(live, 1, maxDistanceFt, out bool buried);
                if (buried)
                {
                    var rayZero = OuterSurface(live, 0, maxDistanceFt, out _);
                    // Each distance is shifted by the lift, which is added for ray 1 and
                    // subtracted for ray 0, and ray 0 wins only when it is shallower by more than
                    // 1 mm. A missing ray gets MaxValue and never wins. Example: ray 1 at 0.10 ft
                    // gives 0.1164, and ray 0 at 0.05 ft gives 0.0336. Since 0.0336 + 0.0033 <
                    // 0.1164, the pick flips to ray 0.
                    double rayOneDepth = rayOne != null ? rayOne.ProximityFt + WallRayLiftFt : double.MaxValue;
                    double rayZeroDepth = rayZero != null ? rayZero.ProximityFt - WallRayLiftFt : double.MaxValue;
                    bool flipped = rayZero != null && rayZeroDepth + TieTolFt < rayOneDepth;
                    var pick = flipped ? rayZero : rayOne;
                    double depth = flipped ? rayZeroDepth : rayOneDepth;

                    // A depth beyond 100 mm refuses the choice with Ok false and reports the depth
                    // in whole millimetres. Example: depth 0.4 ft gives "122 mm".
                    if (pick != null && depth > BuriedDeepFt)
                    {
                        choice.BuriedDeep = true;
                        choice.ProximityFt = pick.ProximityFt;
                        choice.Problem = "buried " + (depth * 304.8).ToString("F0", CultureInfo.InvariantCulture)
                            + " mm deep in the wall, either way — deeper than any finish, so the nearest room face is through the core. Check which room it serves and place it by hand.";
                        return choice;
                    }
                    // When neither ray found an outer surface, pick is null and control falls
                    // through to the ordinary nearest-face path.
                    if (pick != null)
                    {
                        choice.Ok = true;
                        choice.Embedded = true;
                        choice.Flipped = flipped;
                        choice.TargetElementId = pick.TargetElementId;
                        choice.LinkInstanceId = pick.LinkInstanceId;
                        choice.ProximityFt = pick.ProximityFt;
                        choice.AlreadyHosted = pick.IsCurrentHost;
                        choice.WinnerIndex = candidates.IndexOf(pick);
                        return choice;
                    }
                }
            }

            // The filters run in order: range, facing, then ray. A candidate is counted only
            // against the first test it fails.
            var inRange = new List<RehostCandidate>(live.Count);
            foreach (var c in live)
            {
                if (c.ProximityFt > maxDistanceFt) choice.RejectedTooFar++;
                else inRange.Add(c);
            }

            var facing = new List<RehostCandidate>(inRange.Count);
            foreach (var c in inRange)
            {
                // A hit with an unknown normal is kept. A known normal must be opposed, with a dot
                // of -0.25 or less. Example: a dot of -0.5 stays, while -0.1 or +0.8 is rejected
                // as a back face.
                if (c.NormalKnown && c.FaceNormalDot > -MinOpposedCos) choice.RejectedBackFace++;
                else facing.Add(c);
            }

            var pool = facing;
            // In walls mode, if any facing hit came from ray 0, hits from all other rays are
            // dropped as wrong side. Without a ray 0 hit, the whole facing set stays.
            if (PrimaryRayWins(mode) && facing.Any(c => c.RayIndex == 0))
            {
                var primaryOnly = new List<RehostCandidate>(facing.Count);
                foreach (var c in facing)
                {
                    if (c.RayIndex == 0) primaryOnly.Add(c);
                    else choice.RejectedWrongSide++;
                }
                pool = primaryOnly;
            }

            if (pool.Count == 0)
            {
                choice.Problem = NoTarget;
                return choice;
            }

            double nearest = double.MaxValue;
            foreach (var c in pool)
                if (c.ProximityFt < nearest) nearest = c.ProximityFt;

            // Every candidate within 1 mm of the nearest distance is tied, and Beats settles the
            // tie so that the winner does not depend on list order. Example: with distances 0.500,
            // 0.502 and 0.510 ft and nearest 0.500, the first two are tied.
            RehostCandidate best = null;
            foreach (var c in pool)
            {
                if (c.ProximityFt - nearest > TieTolFt) continue;
                if (best == null || Beats(c, best)) best = c;
            }

            // The runner-up is the nearest candidate on a different target and link pair, so other
            // faces of the same element are ignored. If the runner-up lies within 10 mm of the
            // winner, the choice is flagged Ambiguous but stays Ok.
            RehostCandidate runnerUp = null;
            foreach (var c in pool)
            {
                if (c.TargetElementId == best.TargetElementId && c.LinkInstanceId == best.LinkInstanceId) continue;
                if (runnerUp == null || c.ProximityFt < runnerUp.ProximityFt) runnerUp = c;
            }

            choice.Ok = true;
            choice.TargetElementId = best.TargetElementId;
            choice.LinkInstanceId = best.LinkInstanceId;
            choice.ProximityFt = best.ProximityFt;
            choice.AlreadyHosted = best.IsCurrentHost;
            choice.WinnerIndex = candidates.IndexOf(best);
            choice.Ambiguous = runnerUp != null && Math.Abs(runnerUp.ProximityFt - best.ProximityFt) <= AmbiguityFt;
            return choice;
        }

        /// <summary>
        /// This uses only the hits on one ray that have a known normal with an absolute dot of at
        /// least 0.25. It returns null when there are no such hits, when a hit beyond maxDistanceFt
        /// is reached first, or when no hit qualifies.
        /// </summary>
        private static RehostCandidate OuterSurface(List<RehostCandidate> live, int rayIndex, double maxDistanceFt, out bool buried)
        {
            buried = false;

            var hits = new List<RehostCandidate>();
            foreach (var c in live)
                if (c.RayIndex == rayIndex && c.NormalKnown && Math.Abs(c.FaceNormalDot) >= MinOpposedCos)
                    hits.Add(c);
            if (hits.Count == 0) return null;

            // Sorting indexes and breaking distance ties by original position keeps the order
            // repeatable, because List.Sort is not stable.
            var order = new List<int>(hits.Count);
            for (int i = 0; i < hits.Count; i++) order.Add(i);
            var unsorted = hits;
            order.Sort((x, y) =>
            {
                int cmp = unsorted[x].ProximityFt.CompareTo(unsorted[y].ProximityFt);
                return cmp == 0 ? x.CompareTo(y) : cmp;
            });
            var sorted = new List<RehostCandidate>(hits.Count);
            foreach (int i in order) sorted.Add(hits[i]);

            // depth starts as the count of positive-dot hits minus negative-dot hits over the
            // whole ray.
            int depth = 0;
            foreach (var c in sorted)
                depth += c.FaceNormalDot > 0d ? 1 : -1;

            // The ray counts as buried when that net count is positive, or when the first hit is a
            // negative-dot face within 50 mm.
            buried = depth > 0 || (sorted[0].FaceNormalDot < 0d && sorted[0].ProximityFt <= AssemblyGapFt);

            // During the walk, depth equals positives minus negatives among the hits still ahead.
            // Example: dots -, +, + at 0.02, 0.10 and 0.30 ft start at 1, then go to 2, 1 and 0.
            // The last hit is positive, has reached 0 and has no successor, so it is returned.
            for (int i = 0; i < sorted.Count; i++)
            {
                var hit = sorted[i];
                if (hit.ProximityFt > maxDistanceFt) return null;

                depth += hit.FaceNormalDot > 0d ? -1 : 1;
                if (hit.FaceNormalDot > 0d && depth <= 0)
                {
                    var next = i + 1 < sorted.Count ? sorted[i + 1] : null;
                    // A positive-dot hit is returned only if no other hit follows within 50 mm.
                    // Otherwise the walk continues past it.
                    if (next == null || next.ProximityFt - hit.ProximityFt > AssemblyGapFt)
                        return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Tie-break order is: larger face area (differences up to 1e-9 count as equal), then a
        /// known normal, then the lower ray index, then the smaller TargetElementId, so that even a
        /// full tie gives a fixed winner.
        /// </summary>
        private static bool Beats(RehostCandidate c, RehostCandidate best)
        {
            if (Math.Abs(c.FaceAreaSqFt - best.FaceAreaSqFt) > 1e-9)
                return c.FaceAreaSqFt > best.FaceAreaSqFt;
            if (c.NormalKnown != best.NormalKnown)
                return c.NormalKnown;
            if (c.RayIndex != best.RayIndex)
                return c.RayIndex < best.RayIndex;
            return c.TargetElementId < best.TargetElementId;
        }

        /// <summary>
        /// The checks run in order: plane normal, facing direction, family and type name, then
        /// fallback. An upward plane normal (Z of 0.35 or more) skips the plane test. Example:
        /// plane Z 0.9 with a name lacking "wall" and "ceil" gives Auto when facing is unknown, but
        /// gives Ceilings when facing Z is -1.
        /// </summary>
        public static RehostMode ClassifyOrientation(bool planeNormalKnown, double planeNormalZ, bool facingKnown, double facingZ, string familyAndTypeName)
        {
            if (planeNormalKnown)
            {
                if (Math.Abs(planeNormalZ) < HorizontalZ) return RehostMode.Walls;
                if (planeNormalZ <= -HorizontalZ) return RehostMode.Ceilings;
            }
            if (facingKnown && Math.Abs(facingZ) < HorizontalZ) return RehostMode.Walls;

            // The name test is a case-insensitive substring match, and "wall" is checked before
            // "ceil".
            string name = familyAndTypeName ?? "";
            if (name.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0) return RehostMode.Walls;
            if (name.IndexOf("ceil", StringComparison.OrdinalIgnoreCase) >= 0) return RehostMode.Ceilings;
            if (facingKnown) return RehostMode.Ceilings;
            return RehostMode.Auto;
        }

        /// <summary>
        /// Example: GroupKey(0, 1234) gives "0:1234". The three-argument form appends "#" and the
        /// type id, giving "0:1234#56".
        /// </summary>
        public static string GroupKey(long linkInstanceId, long targetElementId) =>
            linkInstanceId.ToString(CultureInfo.InvariantCulture) + ":" + targetElementId.ToString(CultureInfo.InvariantCulture);

        public static string GroupKey(long linkInstanceId, long targetElementId, long fixtureTypeId) =>
            GroupKey(linkInstanceId, targetElementId) + "#" + fixtureTypeId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This row starts selected. Only IsSelected raises change notification, so changing Name or
    /// Count does not refresh a bound DisplayText.
    /// </summary>
    public class RehostCategoryItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public long CategoryId { get; set; }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// There are two spaces before the count, e.g. "Lighting Fixtures  (12)". ToString returns
        /// the same text for controls that show items through ToString.
        /// </summary>
        public string DisplayText => Name + "  (" + Count + ")";

        public override string ToString() => DisplayText;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// This row holds preformatted display strings and has no change notification, so edits to a
    /// bound row are not pushed to the view.
    /// </summary>
    public class RehostGroupRow
    {
        public int Step { get; set; }
        public string Target { get; set; }
        public int Fixtures { get; set; }
        public string Source { get; set; }
        public string Distance { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
        public override string ToString() => Target + " (" + Fixtures + ")";
    }
}
