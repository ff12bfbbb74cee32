/*
 * Moves points between Rhino document units and the integer millimetre IntPoints used by the
 * geometry code, using the unit's factor from Settings. Going to IntPoint multiplies and rounds;
 * coming back divides and sets Z to 0, so sub-millimetre detail and Z are both lost on a round
 * trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Rhino;
using Rhino.Geometry;

namespace RhinoUtils
{
    public class Conversion
    {
        public Conversion(UnitSystem unitSystem, Curve boundary)
        {
            UnitSystem = unitSystem;
            // A unit without a factor in rhinoScaleFactors throws KeyNotFoundException here.
            Factor = Settings.rhinoScaleFactors[unitSystem];
        }

        public UnitSystem UnitSystem { get; }

        // millimetres per document unit
        internal double Factor { get; }

        public IntPoint RhinoPointToIntPoint(Point3d point)
        {
            // Math.Round rounds halves to even: in millimetres, X = 2.5 gives 2 and 3.5 gives 4.
            return new IntPoint((long)Math.Round(point.X * Factor), (long)Math.Round(point.Y * Factor));
        }

        internal Point3d IntPointToRhinoPoint(IntPoint point)
        {
            return new Point3d(point.X / Factor, point.Y / Factor, 0);
        }

        internal Curve ToCurve(IEnumerable<IntPoint> points, bool closed)
        {
            List<Point3d> vertices = points.Select(IntPointToRhinoPoint).ToList();
            if (closed)
            {
                vertices.Add(vertices[0]);
            }
            return new PolylineCurve(vertices);
        }

        // the curve's vertices in mm, a closing point that repeats the first one left out
        internal List<IntPoint> ToIntPoints(Curve curve)
        {
            List<IntPoint> points = curve.Vertices().Select(RhinoPointToIntPoint).ToList();
            // The ends are compared after rounding, so ends that round to the same millimetre
            // count as one point even if Rhino sees the curve as open.
            if (points.Count > 1 && points[0].X == points[^1].X && points[0].Y == points[^1].Y)
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }
    }
}
