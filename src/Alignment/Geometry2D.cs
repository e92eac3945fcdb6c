/*
 * Provides the planar geometry behind the alignment: a point/vector struct, a line-or-arc segment
 * class and a scale-rotate-offset similarity transform. Static helpers build arcs from bulge
 * values, trim and transform segments, project points, find nearest points, and intersect lines
 * and circles. Others measure how far two lines or two arcs overlap and fit a transform either
 * from two point pairs or by least squares over matched point lists. Segment sets are summarised
 * by length-weighted centroid, spread and bounding box.
 */
using System;
using System.Collections.Generic;

namespace Alignment
{
    /// <summary>
    /// 二维几何工具：点、直线/圆弧段、相似变换，以及距离、投影、交点、重合度与包围盒计算。
    /// 角度为弧度制。
    /// </summary>
    public static class Geometry2D
    {
        public const double MillimetersPerFoot = 304.8; // 1 ft = 304.8 mm
        public const double TwoDegrees = System.Math.PI / 90.0;   // 2°
        public const double HalfDegree = System.Math.PI / 360.0;   // 0.5°

        public static double MmToFeet(double millimeters) // 毫米 → 英尺
        {
            // Example: 304.8 mm gives 1 ft; 50 mm gives about 0.164 ft.
            return millimeters / MillimetersPerFoot;
        }

        public static double Dot(Point2D first, Point2D second)
        {
            return first.X * second.X + first.Y * second.Y;
        }

        public static double Cross(Point2D first, Point2D second)
        {
            return first.X * second.Y - first.Y * second.X;
        }

        public static double Distance(Point2D first, Point2D second)
        {
            return (first - second).Length;
        }

        public static double Angle(Point2D vector)
        {
            // Atan2 gives a result in (−π, π], and the zero vector gives 0.
            return Math.Atan2(vector.Y, vector.X);
        }

        /// <summary>将角度折算到 [0, π)。</summary>
        public static double NormalizeToPi(double angle)
        {
            // C# % keeps the dividend's sign, so a negative remainder needs the extra π; −π/4
            // becomes 3π/4, which is the same undirected line.
            angle %= Math.PI;
            if (angle < 0.0)
                angle += Math.PI;
            return angle;
        }

        /// <summary>两条无向直线之间的夹角，范围 [0, π/2]。</summary>
        public static double AngleBetween(double first, double second)
        {
            // Both inputs are treated as undirected directions. For example, 170° and 10° differ
            // by 160°, which folds to 20°.
            double difference = Math.Abs(NormalizeToPi(first) - NormalizeToPi(second));
            return difference > Math.PI / 2.0 ? Math.PI - difference : difference;
        }

        /// <summary>将角度折算到 (-π, π]。</summary>
        public static double WrapToSignedPi(double angle)
        {
            // Each pass adds or subtracts one full turn, so a value far outside the range takes
            // many passes; 3π/2 becomes −π/2.
            while (angle <= -Math.PI)
                angle += 2.0 * Math.PI;
            while (angle > Math.PI)
                angle -= 2.0 * Math.PI;
            return angle;
        }

        /// <summary>将角度折算到 [0, 2π)。</summary>
        public static double WrapToTwoPi(double angle)
        {
            // As in NormalizeToPi, a negative remainder is shifted up; −π/2 becomes 3π/2.
            angle %= 2.0 * Math.PI;
            if (angle < 0.0)
                angle += 2.0 * Math.PI;
            return angle;
        }

        /// <summary>按沿线距离截取线段的一部分；截取长度过短时返回 null。</summary>
        public static PathSegment TrimSegment(PathSegment segment, double from, double to)
        {
            // from and to are distances along the segment and are clamped to [0, Length] first.
            double length = segment.Length;
            if (from < 0.0)
                from = 0.0;
            if (to > length)
                to = length;
            // A range under 1e-12, including one where to lies before from, yields null instead of
            // a zero-length piece.
            if (to - from < 1e-12)
                return null;
            // A range covering the whole segment returns the same instance, not a copy, so
            // changing the result also changes the input.
            if (from <= 1e-12 && to >= length - 1e-12)
                return segment;

            Point2D start = segment.PointAtDistance(from);
            Point2D end = segment.PointAtDistance(to);
            // Arc pieces keep the original center, radius and direction; only the end points
            // change, and the sweep follows from them.
            if (!segment.IsArc)
                return CreateLine(segment.GroupId, segment.ItemId, start, end, segment.Label);

            return new PathSegment
            {
                GroupId = segment.GroupId,
                ItemId = segment.ItemId,
                IsArc = true,
                Start = start,
                End = end,
                Center = segment.Center,
                Radius = segment.Radius,
                Clockwise = segment.Clockwise,
                Label = segment.Label
            };
        }

        public static PathSegment CreateLine(int groupId, int itemId, Point2D start, Point2D end, string label)
        {
            // Center, Radius and Clockwise keep their default values on a line.
            return new PathSegment
            {
                GroupId = groupId,
                ItemId = itemId,
                IsArc = false,
                Start = start,
                End = end,
                Label = label
            };
        }

        /// <summary>由起终点与凸度（bulge）生成圆弧；凸度近零或弦长为零时退化为直线。</summary>
        public static PathSegment CreateArc(int groupId, int itemId, Point2D start, Point2D end, double bulge, string label)
        {
            if (Math.Abs(bulge) < 1e-10)
                return CreateLine(groupId, itemId, start, end, label);

            // The bulge is the tangent of a quarter of the included angle, so the angle is
            // 4·atan(|bulge|); a bulge of 1 gives π, a half circle.
            double includedAngle = 4.0 * Math.Atan(Math.Abs(bulge));
            Point2D chord = end - start;
            double chordLength = chord.Length;
            if (chordLength < 1e-12)
                return CreateLine(groupId, itemId, start, end, label);

            // For a bulge of 1 and a chord of 10, radius = 10 / (2·sin(π/2)) = 5 and centerOffset
            // = 5·cos(π/2) = 0, so the center is the chord midpoint. Above |bulge| 1 the angle
            // passes π, cos turns negative and the center moves across the chord.
            double radius = chordLength / (2.0 * Math.Sin(includedAngle / 2.0));
            double centerOffset = radius * Math.Cos(includedAngle / 2.0);
            Point2D middle = new Point2D((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
            // normal is the chord direction turned 90° left; a positive bulge offsets the center
            // along it, a negative bulge against it.
            Point2D normal = chord.Normalized.Perpendicular;
            bool positive = bulge > 0.0;
            Point2D center = positive ? middle + normal * centerOffset : middle - normal * centerOffset;

            // Clockwise comes from the bulge sign. When it is true, SweepAngle measures the
            // increase in angle from start to end.
            return new PathSegment
            {
                GroupId = groupId,
                ItemId = itemId,
                IsArc = true,
                Start = start,
                End = end,
                Center = center,
                Radius = Math.Abs(radius),
                Clockwise = positive,
                Label = label
            };
        }

        /// <summary>点到直线的有向距离（左侧为正）；直线退化时返回到起点的距离。</summary>
        public static double ProjectionParameter(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            // The cross product with the direction, divided by the line length, is the signed
            // perpendicular distance. The point (0,1) against (0,0)→(2,0) gives 2/2 = 1.
            Point2D direction = lineEnd - lineStart;
            double length = direction.Length;
            // For a degenerate line the result is the unsigned distance to the start.
            if (length < 1e-12)
                return (point - lineStart).Length;
            return Cross(direction, point - lineStart) / length;
        }

        public static double DistanceToLine(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            return Math.Abs(ProjectionParameter(point, lineStart, lineEnd));
        }

        /// <summary>点在直线方向上的投影长度（自起点量起）。</summary>
        public static double NormalizedProjection(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            Point2D direction = lineEnd - lineStart;
            double length = direction.Length;
            if (length < 1e-12)
                return 0.0;
            // The result is not clamped, so it can be negative or exceed the line length.
            return Dot(point - lineStart, direction) / length;
        }

        public static Point2D ClosestPointOnSegment(Point2D point, Point2D start, Point2D end, out double distance)
        {
            Point2D direction = end - start;
            double lengthSquared = direction.LengthSquared;
            // A segment shorter than 1e-12 (squared, 1e-24) is treated as the single point start.
            if (lengthSquared < 1e-24)
            {
                distance = (point - start).Length;
                return start;
            }

            // t is the fraction along start→end, and clamping to [0, 1] keeps the result on the
            // segment. The point (3,1) against (0,0)→(2,0) gives t = 1.5, clamped to 1, so closest
            // is (2,0) at distance 1.
            double t = Dot(point - start, direction) / lengthSquared;
            if (t < 0.0)
                t = 0.0;
            else if (t > 1.0)
                t = 1.0;

            Point2D closest = new Point2D(start.X + direction.X * t, start.Y + direction.Y * t);
            distance = (point - closest).Length;
            return closest;
        }

        /// <summary>线段或圆弧上距给定点最近的点，同时给出距离与沿线位置。</summary>
        public static Point2D ClosestPointOnPath(Point2D point, PathSegment segment, out double distance, out double along)
        {
            if (!segment.IsArc)
            {
                Point2D closest = ClosestPointOnSegment(point, segment.Start, segment.End, out distance);
                // For a line, along is measured from Start to the clamped point.
                along = (closest - segment.Start).Length;
                return closest;
            }

            Point2D offset = point - segment.Center;
            // A point at the center is equally near every arc point, so the arc midpoint is
            // returned at a distance of one radius.
            if (offset.Length < 1e-12)
            {
                Point2D middle = segment.MidPoint;
                distance = segment.Radius;
                along = segment.Length * 0.5;
                return middle;
            }

            double angle = Angle(offset);
            // swept is how far the point's direction lies from the start angle in the arc's own
            // sweep direction, in [0, 2π). Values up to SweepAngle fall within the arc, where the
            // nearest point lies on the same ray from the center.
            double swept = segment.Clockwise
                ? WrapToTwoPi(angle - segment.StartAngle)
                : WrapToTwoPi(segment.StartAngle - angle);
            double sweep = segment.SweepAngle;
            if (swept <= sweep)
            {
                Point2D onArc = new Point2D(
                    segment.Center.X + segment.Radius * Math.Cos(angle),
                    segment.Center.Y + segment.Radius * Math.Sin(angle));
                distance = Math.Abs(offset.Length - segment.Radius);
                along = swept * segment.Radius;
                return onArc;
            }

            // Outside the arc's angular range the nearer end point is used; a tie goes to Start.
            double toStart = (point - segment.Start).Length;
            double toEnd = (point - segment.End).Length;
            if (toStart <= toEnd)
            {
                distance = toStart;
                along = 0.0;
                return segment.Start;
            }

            distance = toEnd;
            along = segment.Length;
            return segment.End;
        }

        /// <summary>第二条线段投影到第一条线段方向上的重合长度；ratio 为相对较短者的比例。</summary>
        public static double LineOverlap(PathSegment first, PathSegment second, out double ratio)
        {
            // The second line's ends are projected onto the first line's unit direction as
            // distances from first.Start. That interval is then compared with [0, firstLength],
            // and any perpendicular gap between the lines is ignored.
            Point2D direction = first.Direction;
            double firstLength = (first.End - first.Start).Length;
            double secondStart = Dot(second.Start - first.Start, direction);
            double secondEnd = Dot(second.End - first.Start, direction);
            if (secondStart > secondEnd)
            {
                double swap = secondStart;
                secondStart = secondEnd;
                secondEnd = swap;
            }

            double lower = Math.Max(0.0, secondStart);
            double overlap = Math.Min(firstLength, secondEnd) - lower;
            if (overlap < 0.0)
                overlap = 0.0;

            // Example: first 10 long, second projecting to [6, 14]. overlap = min(10, 14) − 6 = 4,
            // shorter = min(10, 8) = 8, ratio = 0.5.
            double shorter = Math.Min(firstLength, secondEnd - secondStart);
            ratio = shorter < 1e-12 ? 0.0 : overlap / shorter;
            return overlap;
        }

        /// <summary>两段圆弧的角度区间重合，返回按较小半径折算的重合弧长；ratio 为相对较短者的比例。</summary>
        public static double ArcOverlap(PathSegment first, PathSegment second, out double ratio)
        {
            // Each arc becomes an angular interval [lower, lower + sweep]; a non-Clockwise arc
            // sweeps down from StartAngle, so its lower bound is StartAngle minus the sweep.
            double firstLower = first.Clockwise ? first.StartAngle : first.StartAngle - first.SweepAngle;
            double secondLower = second.Clockwise ? second.StartAngle : second.StartAngle - second.SweepAngle;
            double firstSweep = first.SweepAngle;
            double secondSweep = second.SweepAngle;

            // Moves the second lower bound to within [0, 2π) above the first so both intervals are
            // compared on the same turn. For example, −10° against 10° becomes 350°.
            secondLower = firstLower + WrapToTwoPi(secondLower - firstLower);

            double lower = Math.Max(firstLower, secondLower);
            double overlap = Math.Min(firstLower + firstSweep, secondLower + secondSweep) - lower;
            if (overlap < 0.0)
                overlap = 0.0;
            // The part of the second interval that runs past a full turn overlaps the first from its start.
            double wrapped = Math.Min(firstSweep, secondLower - firstLower - 2.0 * Math.PI + secondSweep);
            // Example: first interval [0°, 30°], second from 350° with a 20° sweep. The direct
            // overlap is 0, and wrapped = min(30°, 350° − 360° + 20°) = 10°.
            if (wrapped > 0.0)
                overlap += wrapped;

            double shorter = Math.Min(firstSweep, secondSweep);
            ratio = shorter < 1e-12 ? 0.0 : overlap / shorter;
            // The angular overlap becomes a length on the smaller radius; the two centers are not
            // compared here.
            return overlap * Math.Min(first.Radius, second.Radius);
        }

        /// <summary>两条无限直线的交点；平行时返回 false。</summary>
        public static bool IntersectLines(Point2D firstStart, Point2D firstEnd, Point2D secondStart, Point2D secondEnd, out Point2D intersection)
        {
            intersection = new Point2D(0.0, 0.0);
            Point2D firstDirection = firstEnd - firstStart;
            Point2D secondDirection = secondEnd - secondStart;
            double denominator = Cross(firstDirection, secondDirection);
            // A near-zero cross product means parallel directions or a zero-length input.
            if (Math.Abs(denominator) < 1e-12)
                return false;

            // t is measured in units of the first line, with its start at 0 and its end at 1; the
            // point is not limited to either segment.
            double t = Cross(secondStart - firstStart, secondDirection) / denominator;
            intersection = new Point2D(firstStart.X + firstDirection.X * t, firstStart.Y + firstDirection.Y * t);
            return true;
        }

        /// <summary>直线与圆的交点，按到参考点的距离由近到远输出；返回交点个数。</summary>
        public static int IntersectLineCircle(Point2D lineStart, Point2D lineEnd, Point2D center, double radius, Point2D reference, out Point2D nearer, out Point2D farther)
        {
            nearer = new Point2D(0.0, 0.0);
            farther = new Point2D(0.0, 0.0);

            Point2D direction = lineEnd - lineStart;
            double length = direction.Length;
            if (length < 1e-12 || radius < 1e-12)
                return 0;

            // With a unit direction the quadratic in t has leading coefficient 1, so the roots are
            // (−b ± √disc)/2 and t is a true distance from lineStart.
            direction *= 1.0 / length;
            Point2D fromCenter = lineStart - center;
            double b = 2.0 * Dot(fromCenter, direction);
            double c = fromCenter.LengthSquared - radius * radius;
            double discriminant = b * b - 4.0 * c;
            // Discriminants down to −1e-12 are treated as tangent to absorb rounding.
            if (discriminant < -1e-12)
                return 0;
            if (discriminant < 0.0)
                discriminant = 0.0;

            double root = Math.Sqrt(discriminant);
            double t1 = (-b - root) * 0.5;
            double t2 = (-b + root) * 0.5;
            Point2D first = new Point2D(lineStart.X + direction.X * t1, lineStart.Y + direction.Y * t1);
            Point2D second = new Point2D(lineStart.X + direction.X * t2, lineStart.Y + direction.Y * t2);

            // Roots closer than 1e-9 count as one tangent point, and farther stays at the origin.
            if (root < 1e-09)
            {
                nearer = first;
                return 1;
            }

            if ((first - reference).LengthSquared <= (second - reference).LengthSquared)
            {
                nearer = first;
                farther = second;
            }
            else
            {
                nearer = second;
                farther = first;
            }
            return 2;
        }

        /// <summary>两圆的交点，按到参考点的距离由近到远输出；返回交点个数。</summary>
        public static int IntersectCircles(Point2D firstCenter, double firstRadius, Point2D secondCenter, double secondRadius, Point2D reference, out Point2D nearer, out Point2D farther)
        {
            nearer = new Point2D(0.0, 0.0);
            farther = new Point2D(0.0, 0.0);

            Point2D between = secondCenter - firstCenter;
            double distance = between.Length;
            // Coincident centers return no points, even when the circles are identical.
            if (distance < 1e-12)
                return 0;
            // Circles too far apart, or one lying inside the other, fail these checks, with a 1e-9
            // allowance for touching.
            if (distance > firstRadius + secondRadius + 1e-09)
                return 0;
            if (distance < Math.Abs(firstRadius - secondRadius) - 1e-09)
                return 0;

            // along is the distance from the first center to the common chord. Centers (0,0) and
            // (2,0), both with radius 2: along = (4 − 4 + 4)/4 = 1, halfChord = √3, points (1, √3)
            // and (1, −√3).
            double along = (firstRadius * firstRadius - secondRadius * secondRadius + distance * distance) / (2.0 * distance);
            double halfChordSquared = firstRadius * firstRadius - along * along;
            // Clamping absorbs rounding when the circles barely touch.
            if (halfChordSquared < 0.0)
                halfChordSquared = 0.0;

            double halfChord = Math.Sqrt(halfChordSquared);
            Point2D unit = between * (1.0 / distance);
            Point2D foot = firstCenter + unit * along;
            Point2D offset = unit.Perpendicular * halfChord;
            Point2D first = foot + offset;
            Point2D second = foot - offset;

            // A chord under 1e-9 is a tangency, reported as the single foot point.
            if (halfChord < 1e-09)
            {
                nearer = foot;
                return 1;
            }

            if ((first - reference).LengthSquared <= (second - reference).LengthSquared)
            {
                nearer = first;
                farther = second;
            }
            else
            {
                nearer = second;
                farther = first;
            }
            return 2;
        }

        public static PathSegment TransformSegment(SimilarityTransform transform, PathSegment segment)
        {
            // Lines need only their ends mapped. Arcs also map the center and scale the radius,
            // and keep Clockwise because Apply contains no reflection.
            if (!segment.IsArc)
                return CreateLine(segment.GroupId, segment.ItemId, transform.Apply(segment.Start), transform.Apply(segment.End), segment.Label);

            return new PathSegment
            {
                GroupId = segment.GroupId,
                ItemId = segment.ItemId,
                IsArc = true,
                Start = transform.Apply(segment.Start),
                End = transform.Apply(segment.End),
                Center = transform.Apply(segment.Center),
                Radius = segment.Radius * transform.Scale,
                Clockwise = segment.Clockwise,
                Label = segment.Label
            };
        }

        /// <summary>由两组对应点求相似变换（缩放 + 旋转 + 平移），使 sourceFirst→targetFirst、sourceSecond→targetSecond。</summary>
        public static bool SimilarityFromPointPair(Point2D sourceFirst, Point2D targetFirst, Point2D sourceSecond, Point2D targetSecond, out SimilarityTransform transform)
        {
            transform = SimilarityTransform.Identity;

            // scale is the ratio of the vector lengths and rotation the difference of their
            // angles. The offset makes sourceFirst land exactly on targetFirst, and sourceSecond
            // then lands on targetSecond.
            Point2D sourceVector = sourceSecond - sourceFirst;
            Point2D targetVector = targetSecond - targetFirst;
            double sourceLength = sourceVector.Length;
            double targetLength = targetVector.Length;
            // Coincident points in either pair give no transform, and transform stays Identity.
            if (sourceLength < 1e-09 || targetLength < 1e-09)
                return false;

            double scale = targetLength / sourceLength;
            double rotation = Angle(targetVector) - Angle(sourceVector);
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);

            transform = new SimilarityTransform
            {
                Scale = scale,
                Cos = cos,
                Sin = sin,
                OffsetX = targetFirst.X - scale * (cos * sourceFirst.X - sin * sourceFirst.Y),
                OffsetY = targetFirst.Y - scale * (sin * sourceFirst.X + cos * sourceFirst.Y)
            };
            return true;
        }

        /// <summary>
        /// 最小二乘相似变换（按重心对齐后的 Procrustes）；mirrored 表示对应点集的协方差行列式为负（存在镜像）。
        /// </summary>
        public static bool BestFitTransform(IList<Point2D> source, IList<Point2D> target, out SimilarityTransform transform, out bool mirrored)
        {
            transform = SimilarityTransform.Identity;
            mirrored = false;

            // Only the first count pairs are used when the lists differ in length; fewer than two
            // pairs cannot fix rotation and scale.
            int count = Math.Min(source.Count, target.Count);
            if (count < 2)
                return false;

            Point2D sourceCenter = new Point2D(0.0, 0.0);
            Point2D targetCenter = new Point2D(0.0, 0.0);
            for (int i = 0; i < count; i++)
            {
                sourceCenter += source[i];
                targetCenter += target[i];
            }
            sourceCenter *= 1.0 / count;
            targetCenter *= 1.0 / count;

            double dotSum = 0.0;
            double crossSum = 0.0;
            double sourceSpread = 0.0;
            for (int i = 0; i < count; i++)
            {
                Point2D p = source[i] - sourceCenter;
                Point2D q = target[i] - targetCenter;
                // The rotation angle is atan2(crossSum, dotSum) and the scale is the magnitude
                // divided by sourceSpread. Source (0,0),(1,0) to target (0,0),(0,2): centered p =
                // (∓0.5,0), q = (0,∓1), dotSum 0, crossSum 1, spread 0.5, giving cos 0, sin 1
                // (90°) and scale 2.
                dotSum += p.X * q.X + p.Y * q.Y;
                crossSum += p.X * q.Y - p.Y * q.X;
                sourceSpread += p.LengthSquared;
            }

            // Source points that all coincide (zero spread) or pairs with no correlation (zero
            // magnitude) leave the rotation undefined, so the fit fails.
            if (sourceSpread < 1e-18)
                return false;

            double magnitude = Math.Sqrt(dotSum * dotSum + crossSum * crossSum);
            if (magnitude < 1e-18)
                return false;

            double cos = dotSum / magnitude;
            double sin = crossSum / magnitude;
            double scale = magnitude / sourceSpread;
            if (scale < 1e-12 || double.IsNaN(scale) || double.IsInfinity(scale))
                return false;

            // mirrored is only reported; the returned transform is still a rotation without
            // reflection.
            mirrored = cos * cos + sin * sin > 0.0 && CrossCovarianceDeterminant(source, target, sourceCenter, targetCenter) < 0.0;
            // The offset maps the source centroid exactly onto the target centroid.
            transform = new SimilarityTransform
            {
                Scale = scale,
                Cos = cos,
                Sin = sin,
                OffsetX = targetCenter.X - scale * (cos * sourceCenter.X - sin * sourceCenter.Y),
                OffsetY = targetCenter.Y - scale * (sin * sourceCenter.X + cos * sourceCenter.Y)
            };
            return true;
        }

        private static double CrossCovarianceDeterminant(IList<Point2D> source, IList<Point2D> target, Point2D sourceCenter, Point2D targetCenter)
        {
            double xx = 0.0;
            double xy = 0.0;
            double yx = 0.0;
            double yy = 0.0;
            int count = Math.Min(source.Count, target.Count);
            for (int i = 0; i < count; i++)
            {
                Point2D p = source[i] - sourceCenter;
                Point2D q = target[i] - targetCenter;
                xx += p.X * q.X;
                xy += p.X * q.Y;
                yx += p.Y * q.X;
                yy += p.Y * q.Y;
            }
            // This is the determinant of the 2×2 matrix of summed coordinate products; its sign
            // alone sets mirrored.
            return xx * yy - xy * yx;
        }

        /// <summary>按长度加权的离散度（到加权重心的均方根距离）。</summary>
        public static double WeightedSpread(IList<PathSegment> segments)
        {
            if (segments == null || segments.Count == 0)
                return 0.0;

            // Each segment contributes the mean squared distance of its start, end and midpoint
            // from the centroid, weighted by its length. A line from (−1,0) to (1,0) gives (1 + 1
            // + 0)/3, so the spread is √(2/3) ≈ 0.816.
            Point2D center = Centroid(segments);
            double weightedSum = 0.0;
            double totalLength = 0.0;
            for (int i = 0; i < segments.Count; i++)
            {
                PathSegment segment = segments[i];
                double length = segment.Length;
                // Zero-length segments carry no weight and are skipped.
                if (length < 1e-12)
                    continue;

                weightedSum += length * ((segment.Start - center).LengthSquared
                    + (segment.End - center).LengthSquared
                    + (segment.MidPoint - center).LengthSquared) / 3.0;
                totalLength += length;
            }

            return totalLength < 1e-12 ? 0.0 : Math.Sqrt(weightedSum / totalLength);
        }

        public static double BoundsDiagonal(IList<PathSegment> segments)
        {
            double minX, minY, maxX, maxY;
            if (!TryGetBounds(segments, out minX, out minY, out maxX, out maxY))
                return 0.0;
            return Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
        }

        public static bool TryGetBounds(IList<PathSegment> segments, out double minX, out double minY, out double maxX, out double maxY)
        {
            // These extremes make the first point replace them; with no segments the method
            // returns false and leaves them as they are.
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            bool any = false;
            for (int i = 0; i < segments.Count; i++)
            {
                PathSegment segment = segments[i];
                ExpandBounds(segment.Start, ref minX, ref minY, ref maxX, ref maxY, ref any);
                ExpandBounds(segment.End, ref minX, ref minY, ref maxX, ref maxY, ref any);
                // Arcs add only their midpoint besides the ends, so the box covers those three
                // points per arc, not every point on the curve.
                if (segment.IsArc)
                    ExpandBounds(segment.MidPoint, ref minX, ref minY, ref maxX, ref maxY, ref any);
            }
            return any;
        }

        private static void ExpandBounds(Point2D point, ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool any)
        {
            if (point.X < minX)
                minX = point.X;
            if (point.Y < minY)
                minY = point.Y;
            if (point.X > maxX)
                maxX = point.X;
            if (point.Y > maxY)
                maxY = point.Y;
            any = true;
        }

        /// <summary>按长度加权的中点重心。</summary>
        public static Point2D Centroid(IList<PathSegment> segments)
        {
            double sumX = 0.0;
            double sumY = 0.0;
            double totalLength = 0.0;
            for (int i = 0; i < segments.Count; i++)
            {
                // Segments with no measurable length are skipped; if none remain, the origin is
                // returned.
                double length = segments[i].Length;
                if (length < 1e-12)
                    continue;

                Point2D middle = segments[i].MidPoint;
                sumX += middle.X * length;
                sumY += middle.Y * length;
                totalLength += length;
            }

            if (totalLength < 1e-12)
                return new Point2D(0.0, 0.0);
            return new Point2D(sumX / totalLength, sumY / totalLength);
        }

        /// <summary>
        /// OneMillimeterInFeet is 1/304.8 ≈ 0.00328; Tolerance is a plain 0.02 with no unit
        /// conversion.
        /// </summary>
        public static readonly double OneMillimeterInFeet = MmToFeet(1.0);
        public static readonly double Tolerance = 0.02;
        public static readonly double FiftyMillimetersInFeet = MmToFeet(50.0);

        /// <summary>二维点 / 向量。</summary>
        public struct Point2D
        {
            public double X;
            public double Y;

            public Point2D(double x, double y)
            {
                X = x;
                Y = y;
            }

            public static Point2D operator +(Point2D first, Point2D second)
            {
                return new Point2D(first.X + second.X, first.Y + second.Y);
            }

            public static Point2D operator -(Point2D first, Point2D second)
            {
                return new Point2D(first.X - second.X, first.Y - second.Y);
            }

            public static Point2D operator *(Point2D vector, double factor)
            {
                return new Point2D(vector.X * factor, vector.Y * factor);
            }

            public double Length
            {
                get { return Math.Sqrt(X * X + Y * Y); }
            }

            public double LengthSquared
            {
                get { return X * X + Y * Y; }
            }

            public Point2D Normalized
            {
                get
                {
                    double length = Length;
                    // A near-zero vector normalizes to (0,0) instead of NaN, so Direction of a
                    // zero-length segment is also (0,0).
                    return length < 1e-12 ? new Point2D(0.0, 0.0) : new Point2D(X / length, Y / length);
                }
            }

            public Point2D Perpendicular
            {
                // Perpendicular turns the vector 90° counterclockwise: (1,0) becomes (0,1).
                get { return new Point2D(-Y, X); }
            }

            public override string ToString()
            {
                return X.ToString(App.Resources.StringTable.CachedString996())
                    + App.Resources.StringTable.CachedString716()
                    + Y.ToString(App.Resources.StringTable.CachedString996());
            }
        }

        /// <summary>直线段或圆弧段。</summary>
        public sealed class PathSegment
        {
            /// <summary>
            /// GroupId, ItemId and Label are copied through trims and transforms. Center, Radius
            /// and Clockwise are read only when IsArc is true.
            /// </summary>
            public int GroupId;
            public int ItemId;
            public bool IsArc;
            public Point2D Start;
            public Point2D End;
            public Point2D Center;
            public double Radius;
            public bool Clockwise;
            public string Label;

            public Point2D MidPoint
            {
                get
                {
                    if (!IsArc)
                        return new Point2D((Start.X + End.X) * 0.5, (Start.Y + End.Y) * 0.5);

                    double angle = MidAngle;
                    return new Point2D(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle));
                }
            }

            public Point2D Direction
            {
                get { return (End - Start).Normalized; }
            }

            public double StartAngle
            {
                // Both angles come from atan2 of the offset from Center, so they lie in (−π, π].
                get { return Geometry2D.Angle(Start - Center); }
            }

            public double EndAngle
            {
                get { return Geometry2D.Angle(End - Center); }
            }

            /// <summary>圆弧扫掠角；直线为 0，起终点重合的圆弧视为整圆。</summary>
            public double SweepAngle
            {
                get
                {
                    if (!IsArc)
                        return 0.0;

                    double start = StartAngle;
                    double end = EndAngle;
                    // With Clockwise true the sweep is the angle gained from start to end,
                    // otherwise the angle lost, wrapped to [0, 2π). Start 0 and end π/2 give π/2
                    // when Clockwise and 3π/2 otherwise.
                    double sweep = Clockwise ? WrapToTwoPi(end - start) : WrapToTwoPi(start - end);
                    return sweep < 1e-12 ? 2.0 * Math.PI : sweep;
                }
            }

            public double MidAngle
            {
                get
                {
                    double start = StartAngle;
                    // The middle angle is not wrapped and may fall outside (−π, π]; this does not
                    // matter for cos and sin.
                    return Clockwise ? start + SweepAngle * 0.5 : start - SweepAngle * 0.5;
                }
            }

            public double Length
            {
                // Arc length is radius × sweep, so an arc with equal start and end measures a full
                // circumference.
                get { return IsArc ? Radius * SweepAngle : (End - Start).Length; }
            }

            public Point2D PointAtDistance(double distance)
            {
                if (!IsArc)
                {
                    double length = (End - Start).Length;
                    if (length < 1e-12)
                        return Start;

                    // distance is not clamped, so values beyond the line's length extrapolate past
                    // End.
                    double t = distance / length;
                    return new Point2D(Start.X + (End.X - Start.X) * t, Start.Y + (End.Y - Start.Y) * t);
                }

                if (Radius < 1e-12)
                    return Start;

                // The angle moves distance/Radius radians from StartAngle in the sweep direction,
                // and values beyond the arc continue around the circle.
                double angle = StartAngle + (Clockwise ? 1 : -1) * (distance / Radius);
                return new Point2D(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle));
            }

            public override string ToString()
            {
                return string.Concat(new string[]
                {
                    IsArc ? App.Resources.StringTable.GetTableString3809() : App.Resources.StringTable.GetCachedString4442(),
                    App.Resources.StringTable.GetCachedString4443(),
                    GroupId.ToString(),
                    App.Resources.StringTable.StringAt434(),
                    ItemId.ToString(),
                    App.Resources.StringTable.StringAt696(),
                    Start.ToString(),
                    App.Resources.StringTable.GetCachedString4444(),
                    End.ToString(),
                    App.Resources.StringTable.GetCachedString4445(),
                    Length.ToString(App.Resources.StringTable.StringAt679())
                });
            }
        }

        /// <summary>相似变换：p' = Scale · R(θ) · p + (OffsetX, OffsetY)。</summary>
        public struct SimilarityTransform
        {
            /// <summary>
            /// Cos and Sin are used directly as a rotation, so they should form a unit pair; Create
            /// and both fitting methods produce them that way.
            /// </summary>
            public double Scale;
            public double Cos;
            public double Sin;
            public double OffsetX;
            public double OffsetY;

            public static SimilarityTransform Identity
            {
                get { return new SimilarityTransform { Scale = 1.0, Cos = 1.0, Sin = 0.0, OffsetX = 0.0, OffsetY = 0.0 }; }
            }

            public static SimilarityTransform Create(double scale, double rotation, double offsetX, double offsetY)
            {
                return new SimilarityTransform
                {
                    Scale = scale,
                    Cos = Math.Cos(rotation),
                    Sin = Math.Sin(rotation),
                    OffsetX = offsetX,
                    OffsetY = offsetY
                };
            }

            /// <summary>
            /// The angle is recovered from Sin and Cos by atan2, so it lies in (−π, π].
            /// </summary>
            public double Rotation
            {
                get { return Math.Atan2(Sin, Cos); }
            }

            public Point2D Apply(Point2D point)
            {
                return new Point2D(
                    Scale * (Cos * point.X - Sin * point.Y) + OffsetX,
                    Scale * (Sin * point.X + Cos * point.Y) + OffsetY);
            }

            /// <summary>
            /// Scale and rotation are applied without the offset, as suits direction vectors.
            /// </summary>
            public Point2D ApplyRotation(Point2D vector)
            {
                return new Point2D(
                    Scale * (Cos * vector.X - Sin * vector.Y),
                    Scale * (Sin * vector.X + Cos * vector.Y));
            }

            public override string ToString()
            {
                // The rotation is shown in degrees, converted from Rotation.
                return App.Resources.StringTable.GetCachedString4446()
                    + Scale.ToString(App.Resources.StringTable.StringAt637())
                    + App.Resources.StringTable.GetCachedString4447()
                    + (Rotation * 180.0 / Math.PI).ToString(App.Resources.StringTable.StringAt679())
                    + App.Resources.StringTable.GetCachedString4448()
                    + OffsetX.ToString(App.Resources.StringTable.StringAt679())
                    + App.Resources.StringTable.CachedString716()
                    + OffsetY.ToString(App.Resources.StringTable.StringAt679())
                    + App.Resources.StringTable.StringAt697();
            }
        }
    }
}
