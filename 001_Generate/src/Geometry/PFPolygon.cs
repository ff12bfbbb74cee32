/*
 * A closed integer polygon with area, centroid and bounding box, point and line containment, and
 * boolean clipping through Geo's Clipper conversions. On top of these it offers layout queries: a
 * rectangle pushed inward from the nearest edge, the uncovered parts of outline edges, and the
 * largest empty axis-aligned rectangle. Contains counts the outline as inside. StrictlyContains
 * tests the interior only and works on doubled coordinates, so half-integer points are exact.
 * FilterOnFullContainment and LargestEmptyRectangle combine both tests with the segment tests
 * Crosses and CutsCell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using IntPoint = ClipperLib.IntPoint;

namespace Geometry
{
    public class PFPolygon : PFPoly
    {
        public PFPolygon()
        {
        }

        public PFPolygon(IEnumerable<IntPoint> points) : base(points)
        {
        }

        public PFPolygon DeepCopy()
        {
            return new PFPolygon(Points);
        }

        public double Area()
        {
            return Math.Abs(SignedArea());
        }

        /// <summary>
        /// Shoelace sum, with products taken in double so large coordinates don't overflow long. It
        /// is positive for counter-clockwise points: the square (0,0),(10,0),(10,10),(0,10) sums
        /// 0+100+100+0 and gives 100.
        /// </summary>
        private double SignedArea()
        {
            double sum = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                IntPoint a = Points[i], b = Points[(i + 1) % Points.Count];
                sum += (double)a.X * b.Y - (double)b.X * a.Y;
            }
            return sum / 2;
        }

        public IntPoint Centroid()
        {
            double area = SignedArea();
            // A degenerate polygon falls back to the mean of its vertices.
            if (area == 0)
                return new IntPoint(Points.Average(p => p.X), Points.Average(p => p.Y));
            double cx = 0, cy = 0;
            for (int i = 0; i < Points.Count; i++)
            {
                IntPoint a = Points[i], b = Points[(i + 1) % Points.Count];
                double cross = (double)a.X * b.Y - (double)b.X * a.Y;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            // Dividing by the signed area cancels the orientation. For the square above, cx =
            // 20·100 + 10·100 = 3000 and 6·area = 600, so the centroid is (5, 5).
            return new IntPoint((long)Math.Round(cx / (6 * area)), (long)Math.Round(cy / (6 * area)));
        }

        public PFBoundingBox MakeBoundingBox()
        {
            return new PFBoundingBox(this);
        }

        public PFLine[] ExplodeToLines()
        {
            return Points.Select((p, i) => new PFLine(p, Points[(i + 1) % Points.Count])).ToArray();
        }

        public bool Contains(IntPoint point)
        {
            return Clipper.PointInPolygon(new Point64(point.X, point.Y), Path()) != PointInPolygonResult.IsOutside;
        }

        private bool StrictlyContains(double x, double y)
        {
            // Doubled coordinates keep half-integer cell centres exact.
            var doubled = new Path64(Points.Select(p => new Point64(2 * p.X, 2 * p.Y)));
            // For example, the cell centre (3.5, 4.5) is tested as (7, 9) against the polygon
            // scaled by 2, and a point on the outline is IsOn, so it returns false.
            return Clipper.PointInPolygon(new Point64((long)Math.Round(2 * x), (long)Math.Round(2 * y)), doubled) == PointInPolygonResult.IsInside;
        }

        private Path64 Path()
        {
            return new Path64(Points.Select(p => new Point64(p.X, p.Y)));
        }

        public IEnumerable<PFPolygon> ClipDifference(IEnumerable<PFPolygon> others)
        {
            return Geo.FromPaths(Clipper.Difference(Geo.ToPaths(new[] { this }), Geo.ToPositivePaths(others), FillRule.NonZero));
        }

        // The lines that run through the inside of the polygon: fully inside or on it, but not along its outline.
        public IEnumerable<PFLine> FilterOnFullContainment(IEnumerable<PFLine> lines)
        {
            PFLine[] outline = ExplodeToLines();
            // Both ends must be on or inside the polygon and the midpoint strictly inside, which
            // rejects a line lying along an edge. No edge may cross the line properly. The
            // midpoint of integer ends is a half-integer, so the doubled test is exact.
            return lines.Where(l => Contains(l.Start()) && Contains(l.End())
                && StrictlyContains((l.Start().X + l.End().X) / 2.0, (l.Start().Y + l.End().Y) / 2.0)
                && !outline.Any(e => Crosses(e, l))).ToList();
        }

        // An outline edge properly crossing the line means the line leaves the polygon.
        private static bool Crosses(PFLine edge, PFLine line)
        {
            IntPoint a = edge.Start(), b = edge.End(), c = line.Start(), d = line.End();
            double Side(IntPoint p, IntPoint q, IntPoint r) => Math.Sign((double)(q.X - p.X) * (r.Y - p.Y) - (double)(q.Y - p.Y) * (r.X - p.X));
            // The products are strict, so the ends of each segment must lie on opposite sides of
            // the other; touching at an end or running collinear is not a crossing.
            return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
        }

        // Rectangle of the given width on the line through the point perpendicular to the nearest outline edge,
        // reaching `outside` beyond the outline and `inside` into the polygon.
        public PFPolygon PerpRectangleFromCenterline(IntPoint point, int outside, int inside, int width)
        {
            var target = new PFPoint(point);
            PFLine edge = ExplodeToLines().Where(l => l.Length() > 0).OrderBy(l => l.Distance(target)).First();
            IntPoint a = edge.Start(), b = edge.End();
            // The unit normal (−dy, dx)/length points to the left of the edge, and a probe 10
            // units along it picks the side. Edge (0,0)→(100,0) gives (0, 1), so point (50, 0)
            // probes (50, 10); if that point is not contained, the normal is flipped to point
            // inward.
            double length = edge.Length(), nx = -(b.Y - a.Y) / length, ny = (b.X - a.X) / length;
            var probe = new IntPoint((long)Math.Round(point.X + nx * 10), (long)Math.Round(point.Y + ny * 10));
            if (!Contains(probe))
            {
                nx = -nx;
                ny = -ny;
            }
            var centreline = new PFLine(point, new IntPoint((long)Math.Round(point.X + nx * inside), (long)Math.Round(point.Y + ny * inside)));
            return centreline.Rectangle(outside, 0, width / 2.0, width / 2.0);
        }

        // Parts of the outline edges not covered by the polylines lying on them (within 1 mm), measured along each edge's
        // main axis, so that the edges of a nearly rectilinear outline count too.
        public IEnumerable<PFPolyline> AxisAlignedDifferenceLineLevel(IEnumerable<PFPolyline> polylines)
        {
            var cutters = polylines.SelectMany(p => p.ExplodeToLines()).ToList();
            var result = new List<PFPolyline>();
            foreach (PFLine edge in ExplodeToLines().Where(l => l.Length() > 0))
            {
                IntPoint a = edge.Start(), b = edge.End();
                long dx = b.X - a.X, dy = b.Y - a.Y;
                // The main axis is x when |dx| ≥ |dy|, so a non-zero edge always has a non-zero
                // span along it. The cross product equals the distance from the edge's line times
                // the edge length, so comparing it with the length is the 1-unit test.
                bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
                long Along(IntPoint p) => horizontal ? p.X : p.Y;
                bool OnEdge(IntPoint p) => Math.Abs((double)dx * (p.Y - a.Y) - (double)dy * (p.X - a.X)) <= edge.Length();
                long lo = Math.Min(Along(a), Along(b)), hi = Math.Max(Along(a), Along(b));
                // Each cutter is reduced to its range along the axis and clamped to [lo, hi].
                // Ranges that are empty or lie beyond the edge drop out, and the rest are sorted
                // by start.
                var covered = cutters
                    .Where(c => OnEdge(c.Start()) && OnEdge(c.End()))
                    .Select(c => (Math.Max(Math.Min(Along(c.Start()), Along(c.End())), lo), Math.Min(Math.Max(Along(c.Start()), Along(c.End())), hi)))
                    .Where(c => c.Item1 < c.Item2).OrderBy(c => c.Item1);
                var free = new List<(long, long)>();
                // The sweep over 0..100 with (10,30), (20,50) and (70,100) frees (0,10) and
                // (50,70). The cursor ends at 100, so no tail is added.
                long cursor = lo;
                foreach (var (from, to) in covered)
                {
                    if (from > cursor)
                        free.Add((cursor, from));
                    cursor = Math.Max(cursor, to);
                }
                if (cursor < hi)
                    free.Add((cursor, hi));
                IntPoint At(long v)
                {
                    double t = (double)(v - Along(a)) / (Along(b) - Along(a));
                    return new IntPoint((long)Math.Round(a.X + t * dx), (long)Math.Round(a.Y + t * dy));
                }
                result.AddRange(free.Select(f => new PFPolyline(new[] { At(f.Item1), At(f.Item2) })));
            }
            return result;
        }

        // Axis-aligned rectangle inside the polygon and clear of the obstacles with the largest short side
        // (largest area if maximiseArea); its sides lie on the x/y coordinates of the polygon and obstacle vertices.
        public PFBoundingBox LargestEmptyRectangle(bool maximiseArea, IEnumerable<PFMultiPoint> obstacles)
        {
            var all = new List<PFMultiPoint> { this };
            all.AddRange(obstacles);
            long[] xs = all.SelectMany(g => g.Points).Select(p => p.X).Distinct().OrderBy(v => v).ToArray();
            long[] ys = all.SelectMany(g => g.Points).Select(p => p.Y).Distinct().OrderBy(v => v).ToArray();
            var edges = all.SelectMany(g => g is PFPolygon polygon ? polygon.ExplodeToLines() : new PFPolyline(g.Points).ExplodeToLines()).ToList();
            var obstaclePolygons = obstacles.OfType<PFPolygon>().ToList();
            // blocked[i, j] counts blocked cells in [0, i) x [0, j) (prefix sums).
            var blocked = new int[xs.Length, ys.Length];
            for (int i = 1; i < xs.Length; i++)
            {
                for (int j = 1; j < ys.Length; j++)
                {
                    double cx = (xs[i - 1] + xs[i]) / 2.0, cy = (ys[j - 1] + ys[j]) / 2.0;
                    // A cell is free when its centre lies strictly inside the polygon and outside
                    // every obstacle polygon, and no edge passes through its interior. Edges that
                    // lie along grid lines only touch cells, so they block nothing.
                    bool free = StrictlyContains(cx, cy) && !obstaclePolygons.Any(o => o.StrictlyContains(cx, cy))
                        && !edges.Any(e => CutsCell(e, xs[i - 1], ys[j - 1], xs[i], ys[j]));
                    blocked[i, j] = (free ? 0 : 1) + blocked[i - 1, j] + blocked[i, j - 1] - blocked[i - 1, j - 1];
                }
            }
            PFBoundingBox best = null;
            double bestScore = -1;
            for (int x0 = 0; x0 < xs.Length; x0++)
                for (int x1 = x0 + 1; x1 < xs.Length; x1++)
                    for (int y0 = 0; y0 < ys.Length; y0++)
                        for (int y1 = y0 + 1; y1 < ys.Length; y1++)
                        {
                            // Inclusion-exclusion counts the blocked cells in columns x0+1..x1 and
                            // rows y0+1..y1. Raising y1 only adds cells, so once a rectangle is
                            // blocked every taller one is too, and the loop moves on to the next
                            // y0.
                            if (blocked[x1, y1] - blocked[x0, y1] - blocked[x1, y0] + blocked[x0, y0] > 0)
                                break;
                            long dx = xs[x1] - xs[x0], dy = ys[y1] - ys[y0];
                            // Sides are whole numbers, so a larger short side wins as long as
                            // area·1e-12 stays below 1. Between equal short sides the larger area
                            // wins, and equal scores keep the first rectangle found.
                            double score = maximiseArea ? (double)dx * dy : Math.Min(dx, dy) + (double)dx * dy * 1e-12;
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = new PFBoundingBox(new[] { new IntPoint(xs[x0], ys[y0]), new IntPoint(xs[x1], ys[y1]) });
                            }
                        }
            return best ?? new PFBoundingBox(new[] { Start() });
        }

        // True when the segment passes through the open cell (x0, x1) x (y0, y1).
        private static bool CutsCell(PFLine segment, long x0, long y0, long x1, long y1)
        {
            IntPoint a = segment.Start(), b = segment.End();
            double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
            // Liang–Barsky clipping: each (p, q) pair is one side of the cell. A segment parallel
            // to that side (p = 0) is rejected when q < 0; otherwise [t0, t1] narrows to the part
            // of the segment inside the cell.
            foreach (var (p, q) in new[] { (-dx, (double)a.X - x0), (dx, (double)x1 - a.X), (-dy, (double)a.Y - y0), (dy, (double)y1 - a.Y) })
            {
                if (p == 0)
                {
                    if (q < 0)
                        return false;
                    continue;
                }
                double t = q / p;
                if (p < 0)
                    t0 = Math.Max(t0, t);
                else
                    t1 = Math.Min(t1, t);
            }
            if (t0 > t1)
                return false;
            double mx = a.X + (t0 + t1) / 2 * dx, my = a.Y + (t0 + t1) / 2 * dy;
            // The clipped midpoint must lie strictly inside, so a segment that only touches a side
            // does not cut the cell. For example, a segment along y = y0 keeps my = y0, which
            // fails my > y0.
            return mx > x0 && mx < x1 && my > y0 && my < y1;
        }
    }
}
