/*
 * Immutable record of one room for output to Rhino: centroid, area, outline curve, an interior
 * curve and a function label, all fixed by the constructor, which accepts any values, null curves
 * included.
 */
using Rhino.Geometry;

namespace RhinoUtils
{
    public class RhinoRoom
    {
        public RhinoRoom(Point3d centroid, double area, Curve curve, Curve interiorCurve, string function)
        {
            Centroid = centroid;
            Area = area;
            Curve = curve;
            InteriorCurve = interiorCurve;
            Function = function;
        }

        public Point3d Centroid { get; }
        public double Area { get; }
        public Curve Curve { get; }
        public Curve InteriorCurve { get; }
        public string Function { get; }
    }
}
