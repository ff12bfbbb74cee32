/*
 * Integer point sequences shared by polygons, polylines and two-point segments. Translate, Rotate
 * and MirrorYZ build a new list and assign it to Points, so a list taken from Points before the
 * call keeps the old coordinates. PFLine adds the segment maths: Nearest projects a point onto the
 * segment, and Distance and ClosestPoint build on it, while the thickening methods build on
 * Rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;

namespace Geometry
{
    public class PFMultiPoint
    {
        public List<IntPoint> Points { get; set; } = new List<IntPoint>();

        public PFMultiPoint()
        {
        }

        public PFMultiPoint(IEnumerable<IntPoint> points)
        {
            Points = points.ToList();
        }

        /// <summary>
        /// Start and End index the list directly, so an empty Points throws.
        /// </summary>
        public IntPoint Start()
        {
            return Points[0];
        }

        public IntPoint End()
        {
            return Points[Points.Count - 1];
        }

        public void Translate(IntPoint vector)
        {
            Points = Points.Select(p => new IntPoint(p.X + vector.X, p.Y + vector.Y)).ToList();
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            Points = Points.Select(p => Geo.Rotate(p, anchor, radians)).ToList();
        }

        public void MirrorYZ()
        {
            Points = Points.Select(p => new IntPoint(-p.X, p.Y)).ToList();
        }
    }

    public class PFPoly : PFMultiPoint
    {
        public PFPoly()
        {
        }

        public PFPoly(IEnumerable<IntPoint> points) : base(points)
        {
        }
    }

    public class PFPolyline : PFPoly
    {
        public PFPolyline()
        {
        }

        public PFPolyline(IEnumerable<IntPoint> points) : base(points)
        {
        }

        public PFPolyline DeepCopy()
        {
            return new PFPolyline(Points);
        }

        public PFLine[] ExplodeToLines()
        {
            // Segments join consecutive points without closing the ring: n points give n − 1
            // lines, and zero or one point gives none.
            return Enumerable.Range(0, Math.Max(Points.Count - 1, 0)).Select(i => new PFLine(Points[i], Points[i + 1])).ToArray();
        }
    }

    public class PFLine : PFMultiPoint
    {
        public PFLine()
        {
        }

        public PFLine(IntPoint a, IntPoint b) : base(new[] { a, b })
        {
        }

        public PFLine DeepCopy()
        {
            return new PFLine(Start(), End());
        }

        public double Length()
        {
            return Geo.Distance(Start(), End());
        }

        public PFPolyline ToPolyline()
        {
            return new PFPolyline(Points);
        }

        public double Distance(PFPoint point)
        {
            var (x, y) = Nearest(point.X, point.Y);
            return Math.Sqrt(Math.Pow(x - point.X, 2) + Math.Pow(y - point.Y, 2));
        }

        public IntPoint ClosestPoint(IntPoint point)
        {
            var (x, y) = Nearest(point.X, point.Y);
            // The double projection is rounded to the nearest integer millimetre with Math.Round's
            // default to-even rule.
            return new IntPoint((long)Math.Round(x), (long)Math.Round(y));
        }

        private (double X, double Y) Nearest(long x, long y)
        {
            IntPoint a = Start(), b = End();
            double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
            // t is the projection of the point onto the segment, clamped to [0, 1], and a
            // zero-length segment yields its start. Example: a = (0, 0), b = (10, 0) and point (4,
            // 3) give t = 0.4 and (4, 0). Point (15, 3) gives 1.5, which is clamped to 1, so the
            // result is (10, 0).
            double t = lengthSquared == 0 ? 0 : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared, 0, 1);
            return (a.X + t * dx, a.Y + t * dy);
        }

        public PFPolygon Thicken(double width)
        {
            // A rectangle of the given width centred on the segment, not extended past its ends.
            return Rectangle(0, 0, width / 2, width / 2);
        }

        // Thickened and lengthened by half the width at both ends, so that thickened segments of a polyline overlap at corners.
        public PFPolygon ThickenAndExtend(double width)
        {
            return Rectangle(width / 2, width / 2, width / 2, width / 2);
        }

        // Rectangle around the line: extended backwards/forwards along it, and offset to its left/right.
        internal PFPolygon Rectangle(double back, double forward, double left, double right)
        {
            IntPoint a = Start(), b = End();
            double length = Length();
            // (ux, uy) is the unit direction, and the side offset uses (−uy, ux), the left normal.
            // Example: a = (0, 0), b = (10, 0), back and forward 0, and left and right 2 give (0,
            // −2), (10, −2), (10, 2), (0, 2). A zero-length line collapses every corner onto its
            // point.
            double ux = length == 0 ? 0 : (b.X - a.X) / length, uy = length == 0 ? 0 : (b.Y - a.Y) / length;
            IntPoint At(IntPoint p, double along, double side) =>
                new IntPoint((long)Math.Round(p.X + ux * along - uy * side), (long)Math.Round(p.Y + uy * along + ux * side));
            return new PFPolygon(new[] { At(a, -back, -right), At(b, forward, -right), At(b, forward, left), At(a, -back, left) });
        }
    }
}
