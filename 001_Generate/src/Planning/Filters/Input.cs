using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;

namespace Planning.Filters
{
    // The Fit input turned about Geo.origin by Rotation (radians) so that its longest edge is axis aligned; plans found are turned back by −Rotation.
    public class Input
    {
        public PlanFilter Filter { get; }

        public double Rotation { get; }

        public InputGeometry RotatedInputGeometry { get; }

        public List<PFLine> ShortenedEntranceLines { get; }

        internal DerivedStatistics Stats { get; }

        public Input(PlanFilter filter, PFPolygon boundary, IEnumerable<PFPoint> entrancePoints, IEnumerable<PFLine> entranceLines, IEnumerable<PFPoly> facades, Geometry.Float.Polygon2D boundaryFloat)
        {
            Filter = filter;
            Rotation = AxisAlignment(boundary);
            PFPolygon rotatedBoundary = boundary.DeepCopy();
            var points = entrancePoints.Select(p => p.DeepCopy()).ToList();
            var lines = entranceLines.Select(l => l.DeepCopy()).ToList();
            var rotatedFacades = facades.Select(f => new PFPolyline(f.Points)).ToList();
            foreach (PFMultiPoint geometry in new PFMultiPoint[] { rotatedBoundary }.Concat(lines).Concat(rotatedFacades))
            {
                geometry.Rotate(Geo.origin, Rotation);
            }
            points.ForEach(p => p.Rotate(Geo.origin, Rotation));
            RotatedInputGeometry = new InputGeometry(rotatedBoundary, points, lines, rotatedFacades);
            ShortenedEntranceLines = lines.Select(Shorten).ToList();
            Stats = new DerivedStatistics(rotatedBoundary, rotatedFacades);
            filter.SpatialFilter.SetAll(rotatedBoundary);
        }

        // The smallest turn (within ±45°) that makes the longest edge axis aligned.
        private static double AxisAlignment(PFPolygon boundary)
        {
            PFLine longest = boundary.ExplodeToLines().OrderByDescending(l => l.Length()).First();
            double angle = Math.Atan2(longest.End().Y - longest.Start().Y, longest.End().X - longest.Start().X);
            return Math.PI / 2 * Math.Round(angle / (Math.PI / 2)) - angle;
        }

        // Keeps the entrance 500 mm off the ends of an entrance line (its midpoint when the line is shorter than 1 m).
        private static PFLine Shorten(PFLine line)
        {
            double length = line.Length();
            double t = length > 1000 ? 500 / length : 0.5;
            IntPoint a = line.Start(), b = line.End();
            IntPoint At(double f) => new IntPoint((long)Math.Round(a.X + (b.X - a.X) * f), (long)Math.Round(a.Y + (b.Y - a.Y) * f));
            return new PFLine(At(t), At(1 - t));
        }
    }
}
