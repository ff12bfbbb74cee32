using Rhino;
using Rhino.Geometry;

namespace RhinoUtils
{
    public static class Extensions
    {
        public static Curve ToStraightEdged(this Curve curve)
        {
            // Curved spans become straight edges between the points that Vertices gives.
            return new PolylineCurve(curve.Vertices());
        }

        // DuplicateSegments gives nothing for a curve of one segment; then that curve itself is the segment
        public static Curve[] SafeDuplicateSegments(this Curve curve)
        {
            Curve[] segments = curve.DuplicateSegments();
            return segments.Length > 0 ? segments : new[] { curve.DuplicateCurve() };
        }

        public static Point3d ClosestPoint(this Curve curve, Point3d point)
        {
            // Gives Point3d.Unset instead of throwing when no closest point is found.
            return curve.ClosestPoint(point, out double t) ? curve.PointAt(t) : Point3d.Unset;
        }

        public static double CPDistance(this Curve curve, Point3d point)
        {
            return curve.ClosestPoint(point).DistanceTo(point);
        }

        // A curved curve gives the vertices of its polyline approximation.
        internal static Polyline Vertices(this Curve curve)
        {
            if (!curve.TryGetPolyline(out Polyline polyline))
            {
                // This is the fallback for curves that are not polylines already, and it uses the
                // default distance and angle tolerances.
                curve.ToPolyline(RhinoMath.DefaultDistanceToleranceMillimeters, RhinoMath.DefaultAngleTolerance, 0, 0).TryGetPolyline(out polyline);
            }
            return polyline;
        }
    }
}
