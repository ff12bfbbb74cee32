/*
 * A mutable integer point: Translate, Rotate, MirrorYZ and SnapTo change X and Y in place, unlike
 * PFMultiPoint, which swaps in a new list.
 */
using System.Linq;
using ClipperLib;

namespace Geometry
{
    public class PFPoint
    {
        public long X { get; set; }
        public long Y { get; set; }

        public PFPoint()
        {
        }

        public PFPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public PFPoint(IntPoint point) : this(point.X, point.Y)
        {
        }

        public IntPoint ToIntPoint()
        {
            return new IntPoint(X, Y);
        }

        public PFPoint DeepCopy()
        {
            return new PFPoint(X, Y);
        }

        public double Distance(PFPoint other)
        {
            return Geo.Distance(ToIntPoint(), other.ToIntPoint());
        }

        public void Translate(IntPoint vector)
        {
            X += vector.X;
            Y += vector.Y;
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            IntPoint p = Geo.Rotate(ToIntPoint(), anchor, radians);
            X = p.X;
            Y = p.Y;
        }

        public void MirrorYZ()
        {
            // Mirrors across the y axis, the same map as PFMultiPoint.MirrorYZ.
            X = -X;
        }

        // Moves the point onto the nearest point of the polygon's outline.
        public void SnapTo(PFPolygon polygon)
        {
            // On a tie the first outline segment with the least distance wins, since OrderBy keeps
            // the original order. An outline with no segments makes First throw. The projected
            // point is rounded to integers.
            IntPoint p = polygon.ExplodeToLines().OrderBy(l => l.Distance(this)).First().ClosestPoint(ToIntPoint());
            X = p.X;
            Y = p.Y;
        }
    }
}
