/*
 * Summarises where facades lie around a boundary's bounding box. Each facade segment is assigned
 * to the nearer box side in its main direction and recorded as an interval along that side. For
 * each side, the intervals are merged into open domains, the gaps between them become closed
 * domains, and quarter coverage builds the 16-bit FacadePattern. Everything is computed in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using Domain = Utils.Domain;

namespace Yolo.PlanLibrary
{
    // Facades per bounding-box side: 0 bottom, 1 right, 2 top, 3 left (counter-clockwise). Sides 0 and 2 run along x, 1 and 3 along y.
    public class FacadeOrientation
    {
        /// <summary>
        /// Per side, disjoint facade intervals in ascending order, clipped to the box.
        /// </summary>
        public List<Domain>[] OpenDomains { get; } = new List<Domain>[4];

        /// <summary>
        /// Per side, the parts of the side's range not covered by OpenDomains.
        /// </summary>
        public List<Domain>[] ClosedDomains { get; } = new List<Domain>[4];

        // Bit side·4 + quarter is set where a facade covers at least half of that quarter; quarters follow the counter-clockwise walk.
        public ushort FacadePattern { get; }

        public FacadeOrientation(PFPolygon boundary, IEnumerable<PFPoly> facades)
        {
            PFBoundingBox box = boundary.MakeBoundingBox();
            long minX = box.MinX, maxX = box.MaxX, minY = box.MinY, maxY = box.MaxY;
            var intervals = Enumerable.Range(0, 4).Select(_ => new List<Tuple<long, long>>()).ToArray();
            foreach (PFPoly facade in facades)
            {
                // Only consecutive pairs of Points are taken, so no closing segment from the last
                // point back to the first is added.
                for (int i = 1; i < facade.Points.Count; i++)
                {
                    IntPoint a = facade.Points[i - 1], b = facade.Points[i];
                    // Segments at exactly 45° count as running along x.
                    if (Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y))
                    {
                        // Compares doubled distances from the segment's mid-y to minY and maxY,
                        // which keeps the test in integers; a tie goes to the bottom side.
                        int side = a.Y + b.Y - 2 * minY <= 2 * maxY - a.Y - b.Y ? 0 : 2;
                        intervals[side].Add(Tuple.Create(Math.Min(a.X, b.X), Math.Max(a.X, b.X)));
                    }
                    else
                    {
                        // The same test on mid-x; a tie goes to the right side.
                        int side = a.X + b.X - 2 * minX >= 2 * maxX - a.X - b.X ? 1 : 3;
                        intervals[side].Add(Tuple.Create(Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y)));
                    }
                }
            }
            int pattern = 0;
            for (int side = 0; side < 4; side++)
            {
                long lo = side % 2 == 0 ? minX : minY, hi = side % 2 == 0 ? maxX : maxY;
                OpenDomains[side] = new List<Domain>();
                ClosedDomains[side] = new List<Domain>();
                long closedFrom = lo;
                foreach (var interval in intervals[side].OrderBy(t => t.Item1))
                {
                    // Clips the interval to the box; intervals left empty, such as a segment
                    // outside the side's range, are skipped.
                    long a = Math.Max(interval.Item1, lo), b = Math.Min(interval.Item2, hi);
                    if (b <= a)
                    {
                        continue;
                    }
                    Domain last = OpenDomains[side].LastOrDefault();
                    // Because intervals are sorted by start, one that overlaps or touches the last
                    // domain extends it. For example, 1000–4000 and 3000–6000 on a 0–10000 side
                    // merge into 1000–6000, leaving closed domains 0–1000 and 6000–10000.
                    if (last != null && a <= last.Vb)
                    {
                        OpenDomains[side][OpenDomains[side].Count - 1] = new Domain(last.Va, Math.Max(last.Vb, b));
                    }
                    else
                    {
                        OpenDomains[side].Add(new Domain(a, b));
                    }
                }
                foreach (Domain open in OpenDomains[side])
                {
                    if (open.Va > closedFrom)
                    {
                        ClosedDomains[side].Add(new Domain(closedFrom, open.Va));
                    }
                    closedFrom = open.Vb;
                }
                // A side with no facades becomes a single closed domain from lo to hi.
                if (closedFrom < hi)
                {
                    ClosedDomains[side].Add(new Domain(closedFrom, hi));
                }
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    // Sides 2 and 3 are walked from hi to lo.
                    int q = side < 2 ? quarter : 3 - quarter;
                    double qa = lo + (hi - lo) * q / 4.0, qb = lo + (hi - lo) * (q + 1) / 4.0;
                    double covered = OpenDomains[side].Sum(d => Math.Max(0, Math.Min(d.Vb, qb) - Math.Max(d.Va, qa)));
                    // qb > qa stops a zero-length side from setting bits, since zero coverage
                    // would otherwise pass. In the example above, quarters of 2500 get 1500, 2500,
                    // 1000 and 0 covered, so only quarters 0 and 1 are set, giving bits 0 and 1.
                    if (qb > qa && covered * 2 >= qb - qa)
                    {
                        pattern |= 1 << (side * 4 + quarter);
                    }
                }
            }
            FacadePattern = (ushort)pattern;
        }
    }
}
