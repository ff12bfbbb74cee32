/*
 * Integer-coordinate geometry helpers on ClipperLib IntPoint: the vector and distance between
 * points, rotation about an anchor, the overlap ratio of two polygons and removal of repeated
 * lines. They also convert the project's point lists to and from Clipper2 Paths64, so the other
 * geometry code can run Clipper's boolean operations and get PFPolygon lists back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using IntPoint = ClipperLib.IntPoint;

namespace Geometry
{
    public static class Geo
    {
        public static readonly IntPoint origin = new IntPoint(0L, 0L);

        public static IntPoint VectorTwoPoint(IntPoint a, IntPoint b)
        {
            return new IntPoint(b.X - a.X, b.Y - a.Y);
        }

        public static double Distance(IntPoint a, IntPoint b)
        {
            return Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
        }

        /// <summary>
        /// Turns counter-clockwise in a y-up frame and rounds to whole units; (10, 0) about the
        /// origin by π/2 gives (0, 10), because the tiny cosine error rounds away.
        /// </summary>
        public static IntPoint Rotate(IntPoint p, IntPoint anchor, double radians)
        {
            double cos = Math.Cos(radians), sin = Math.Sin(radians), x = p.X - anchor.X, y = p.Y - anchor.Y;
            return new IntPoint((long)Math.Round(anchor.X + x * cos - y * sin), (long)Math.Round(anchor.Y + x * sin + y * cos));
        }

        // Jaccard index: area of the intersection over area of the union.
        public static double JI(PFPolygon a, PFPolygon b)
        {
            Paths64 pathA = ToPaths(new[] { a }), pathB = ToPaths(new[] { b });
            double union = Clipper.Area(Clipper.Union(pathA, pathB, FillRule.NonZero));
            // A union of zero area gives 0 instead of dividing by zero, and Abs makes the ratio
            // independent of the orientation of the result paths.
            return union == 0 ? 0 : Math.Abs(Clipper.Area(Clipper.Intersect(pathA, pathB, FillRule.NonZero))) / Math.Abs(union);
        }

        // Drops lines that repeat an earlier one, in either direction.
        public static IEnumerable<PFLine> RemoveDuplicates(IEnumerable<PFLine> lines)
        {
            var seen = new HashSet<(long, long, long, long)>();
            var result = new List<PFLine>();
            foreach (PFLine line in lines)
            {
                IntPoint a = line.Start(), b = line.End();
                // The & and | evaluate both sides, so every line records both its forward and its
                // reversed key. A new a→b adds both keys and is kept, while a repeated a→b or a
                // reversed b→a fails the first Add. A zero-length line has two equal keys, so its
                // second Add fails and the point test keeps it.
                if (seen.Add((a.X, a.Y, b.X, b.Y)) & (seen.Add((b.X, b.Y, a.X, a.Y)) | (a.X == b.X & a.Y == b.Y)))
                    result.Add(line);
            }
            return result;
        }

        public static List<PFPolygon> Union(IEnumerable<PFPolygon> polygons)
        {
            return FromPaths(Clipper.Union(ToPositivePaths(polygons), FillRule.NonZero));
        }

        internal static Paths64 ToPaths(IEnumerable<PFMultiPoint> polygons)
        {
            return new Paths64(polygons.Select(p => new Path64(p.Points.Select(q => new Point64(q.X, q.Y)))));
        }

        // Every path counter-clockwise, so that overlapping polygons add up under FillRule.NonZero.
        internal static Paths64 ToPositivePaths(IEnumerable<PFMultiPoint> polygons)
        {
            Paths64 paths = ToPaths(polygons);
            foreach (Path64 path in paths.Where(p => !Clipper.IsPositive(p)))
                path.Reverse();
            return paths;
        }

        internal static List<PFPolygon> FromPaths(Paths64 paths)
        {
            // Each result path, holes included, becomes its own PFPolygon with the point order
            // Clipper gave it.
            return paths.Select(p => new PFPolygon(p.Select(q => new IntPoint(q.X, q.Y)))).ToList();
        }
    }
}
