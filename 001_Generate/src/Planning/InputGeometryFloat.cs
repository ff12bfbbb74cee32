/*
 * Groups the double-precision boundary, entrances and facades; Simplify edits the boundary's point
 * list in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry.Float;

namespace Planning
{
    // The input in double millimetres (Generate and the input clustering).
    public class InputGeometryFloat
    {
        public Polygon2D Boundary { get; }

        public List<Point2D> EntrancePoints { get; }

        public List<Line2D> EntranceLines { get; }

        public List<Polyline2D> Facades { get; }

        public InputGeometryFloat(Polygon2D boundary, IEnumerable<Point2D> entrancePoints, IEnumerable<Line2D> entranceLines, IEnumerable<Polyline2D> facades)
        {
            Boundary = boundary;
            EntrancePoints = entrancePoints.ToList();
            EntranceLines = entranceLines.ToList();
            Facades = facades.ToList();
        }

        // Removes boundary points within 1 mm of the line through their neighbours: duplicates and collinear points.
        public void Simplify()
        {
            List<Point2D> points = Boundary.Points;
            for (int i = 0; i < points.Count && points.Count > 3; i++)
            {
                Point2D prev = points[(i + points.Count - 1) % points.Count], p = points[i], next = points[(i + 1) % points.Count];
                // cross is twice the area of triangle prev, p, next, so divided by |next − prev|
                // it gives p's distance to the line. Example: prev (0, 0), p (5, 0.5) and next
                // (10, 0) give |cross| = 5 ≤ 10, a distance of 0.5, so p is removed. The max with
                // 1 keeps the threshold from vanishing when the neighbours coincide.
                double cross = (p.X - prev.X) * (next.Y - prev.Y) - (p.Y - prev.Y) * (next.X - prev.X);
                if (Math.Abs(cross) <= Math.Max(Math.Sqrt(Math.Pow(next.X - prev.X, 2) + Math.Pow(next.Y - prev.Y, 2)), 1))
                {
                    points.RemoveAt(i);
                    // The scan restarts after a removal because the neighbours of earlier points
                    // have changed; the loop stops at three points.
                    i = -1;
                }
            }
        }
    }
}
