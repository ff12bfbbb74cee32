/*
 * Converts the same input as ConvertInput into floating-point Point2D geometry in millimetres.
 * Coordinates are multiplied by the unit factor without rounding, and Z is dropped. Entrance
 * points are built the same way: the explicit point first, then each entrance segment's midpoint.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry.Float;
using Rhino;
using Rhino.Geometry;

namespace RhinoUtils
{
    public class ConvertInputFloat
    {
        public ConvertInputFloat(InputUser input, UnitSystem unitSystem)
        {
            double factor = Settings.rhinoScaleFactors[unitSystem];
            Point2D ToPoint2D(Point3d p) => new Point2D(p.X * factor, p.Y * factor);
            List<Point2D> boundary = input.Boundary.Vertices().Select(ToPoint2D).ToList();
            // The last vertex is dropped whenever the curve is closed, without comparing it to the
            // first, unlike Conversion.ToIntPoints.
            if (input.Boundary.IsClosed)
            {
                boundary.RemoveAt(boundary.Count - 1);
            }
            Boundary = new Polygon2D(boundary);
            EntranceLines = input.EntranceCurves.SelectMany(c => c.SafeDuplicateSegments())
                .Select(s => new Line2D(ToPoint2D(s.PointAtStart), ToPoint2D(s.PointAtEnd)))
                .ToList();
            EntrancePoints = new List<Point2D>();
            if (input.Entrance.IsValid)
            {
                EntrancePoints.Add(ToPoint2D(input.Entrance));
            }
            EntrancePoints.AddRange(EntranceLines.Select(l => new Point2D((l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2)));
            // Facades keep every vertex.
            Facades = input.Facades.Select(f => new Polyline2D(f.Vertices().Select(ToPoint2D).ToList())).ToList();
        }

        public Polygon2D Boundary { get; }
        public List<Point2D> EntrancePoints { get; }
        public List<Line2D> EntranceLines { get; }
        public List<Polyline2D> Facades { get; }
    }
}
