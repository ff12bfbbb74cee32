/*
 * Applies a point function to geometry in place, and supplies exact integer quarter turns and
 * rounded scaling about an anchor.
 */
using System;
using System.Collections.Generic;
using ClipperLib;
using Geometry;

namespace Yolo.PlanLibrary
{
    // Exact point-wise transforms of library geometry (quarter turns stay integer).
    internal static class PointMap
    {
        /// <summary>
        /// Each vertex of every multipoint and each point's X and Y are overwritten; nothing is
        /// returned, so the caller's objects are changed.
        /// </summary>
        internal static void Apply(IEnumerable<PFMultiPoint> geometry, IEnumerable<PFPoint> points, Func<IntPoint, IntPoint> map)
        {
            foreach (PFMultiPoint g in geometry)
            {
                for (int i = 0; i < g.Points.Count; i++)
                {
                    g.Points[i] = map(g.Points[i]);
                }
            }
            foreach (PFPoint p in points)
            {
                IntPoint mapped = map(p.ToIntPoint());
                p.X = mapped.X;
                p.Y = mapped.Y;
            }
        }

        internal static IntPoint QuarterTurn(IntPoint p, IntPoint anchor, int quarterTurns)
        {
            long x = p.X - anchor.X, y = p.Y - anchor.Y;
            // The count is normalised to 0–3, so -1 gives 3 turns and 5 gives 1; each step maps
            // (x, y) to (-y, x), a 90° counter-clockwise turn.
            for (int i = 0; i < ((quarterTurns % 4) + 4) % 4; i++)
            {
                (x, y) = (-y, x);
            }
            return new IntPoint(anchor.X + x, anchor.Y + y);
        }

        internal static IntPoint Scale(IntPoint p, IntPoint anchor, double sx, double sy)
        {
            // Offsets from the anchor are scaled and rounded to whole units; e.g. anchor (0, 0),
            // point (1003, 0) and sx 1.05 give 1053.15, which becomes x = 1053.
            return new IntPoint(anchor.X + (long)Math.Round((p.X - anchor.X) * sx), anchor.Y + (long)Math.Round((p.Y - anchor.Y) * sy));
        }
    }
}
