/*
 * Double-precision geometry used beside the integer Clipper types. It has plain point, polygon,
 * polyline and segment holders, a transform that mirrors x, rotates about the origin and then
 * translates, and a widening conversion from IntPoint. Polygon2D and Polyline2D copy the given
 * sequence into a list of their own, but the Point2D objects in it stay shared and mutable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;

namespace Geometry.Float
{
    public class Point2D
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class Polygon2D
    {
        public List<Point2D> Points { get; set; }

        public Polygon2D(IEnumerable<Point2D> points)
        {
            Points = points.ToList();
        }
    }

    public class Polyline2D
    {
        public List<Point2D> Points { get; set; }

        public Polyline2D(IEnumerable<Point2D> points)
        {
            Points = points.ToList();
        }
    }

    public class Line2D
    {
        public Point2D Start { get; set; }
        public Point2D End { get; set; }

        public Line2D(Point2D start, Point2D end)
        {
            Start = start;
            End = end;
        }
    }

    public class TransformFloat
    {
        public bool Reflection { get; }
        public double Rotation { get; }
        public Point2D Translation { get; }

        public TransformFloat(bool reflection, double rotation, Point2D translation)
        {
            Reflection = reflection;
            Rotation = rotation;
            Translation = translation;
        }

        // Reflect x -> -x (if Reflection), rotate about the origin, then translate.
        public Point2D Apply(Point2D p)
        {
            // Example: Reflection true, Rotation π/2, Translation (10, 0) and p = (1, 2) give x =
            // −1, cos ≈ 0 and sin = 1, so the result is (−1·0 − 2·1 + 10, −1·1 + 2·0 + 0) = (8,
            // −1).
            double x = Reflection ? -p.X : p.X, cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
            return new Point2D(x * cos - p.Y * sin + Translation.X, x * sin + p.Y * cos + Translation.Y);
        }
    }

    public static class FloatConversions
    {
        public static Point2D ToPoint2D(this IntPoint point)
        {
            return new Point2D(point.X, point.Y);
        }
    }
}
