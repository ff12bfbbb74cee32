// Stand-in for RhinoCommon's Rhino.Geometry: a plain stand-in of the host program, not a rebuild of it (2D polylines and points, computed on their vertices).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => new[] { X, Y, Z }.All(v => v != RhinoMath.UnsetValue && double.IsFinite(v));

        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        /// <summary>
        /// In this stub the text is rounded to six decimals, wrapped in parentheses and leaves out
        /// Z when it is zero, e.g. "(1.5,2)"; RhinoCommon's Point3d prints all three coordinates as
        /// x,y,z.
        /// </summary>
        public override string ToString()
        {
            string f(double v) => (Math.Round(v, 6) + 0.0).ToString(CultureInfo.InvariantCulture);
            return Z == 0 ? "(" + f(X) + "," + f(Y) + ")" : "(" + f(X) + "," + f(Y) + "," + f(Z) + ")";
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
    }

    public struct Plane
    {
        /// <summary>
        /// In this stub a default struct with nothing set, so it has no origin or axes;
        /// RhinoCommon's WorldXY has its origin at zero and its X and Y axes along the world axes.
        /// Curve.Contains below does not read the plane at all.
        /// </summary>
        public static Plane WorldXY => new Plane();
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public Point3d Min { get; }
        public Point3d Max { get; }
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    // Affine 3x4 matrix (the bottom row of Rhino's 4x4 is always 0,0,0,1 here).
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1 };

        public static Transform Translation(Vector3d motion)
        {
            Transform t = Identity;
            t.M03 = motion.X;
            t.M13 = motion.Y;
            t.M23 = motion.Z;
            return t;
        }

        // Rodrigues' rotation about an axis through center.
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d k = rotationAxis * (1 / rotationAxis.Length);
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), v = 1 - c;
            Transform r = new Transform
            {
                M00 = c + k.X * k.X * v, M01 = k.X * k.Y * v - k.Z * s, M02 = k.X * k.Z * v + k.Y * s,
                M10 = k.Y * k.X * v + k.Z * s, M11 = c + k.Y * k.Y * v, M12 = k.Y * k.Z * v - k.X * s,
                M20 = k.Z * k.X * v - k.Y * s, M21 = k.Z * k.Y * v + k.X * s, M22 = c + k.Z * k.Z * v
            };
            return Translation(rotationCenter - Point3d.Origin) * r * Translation(Point3d.Origin - rotationCenter);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            return new Transform
            {
                M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20,
                M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21,
                M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
                M03 = a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03,
                M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20,
                M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21,
                M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
                M13 = a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13,
                M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20,
                M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21,
                M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22,
                M23 = a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23
            };
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            return new Point3d(
                t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03,
                t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13,
                t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23);
        }
    }

    public abstract class GeometryBase
    {
        public abstract ObjectType ObjectType { get; }

        public abstract bool Transform(Transform xform);

        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            return Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        public override string ToString() => "Point" + Location;
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override string ToString()
        {
            object definition = (object)RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId)?.Name ?? ParentIdefId;
            return "InstanceReference(" + definition + " at " + (Xform * Point3d.Origin) + ")";
        }
    }

    /// <summary>
    /// Derives from List&lt;Point3d&gt; in this stub, so it can be used wherever a
    /// List&lt;Point3d&gt; is expected; RhinoCommon's Polyline derives from Point3dList instead.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    // Every curve is a polyline here; all queries work on its vertices, parameter i is vertex i.
    public abstract class Curve : GeometryBase
    {
        protected List<Point3d> Vertices { get; } = new List<Point3d>();

        public override ObjectType ObjectType => ObjectType.Curve;
        public Point3d PointAtStart => Vertices[0];
        public Point3d PointAtEnd => Vertices[Vertices.Count - 1];
        public bool IsClosed => Vertices.Count > 2 && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance;

        private IEnumerable<(Point3d A, Point3d B)> Segments => Vertices.Zip(Vertices.Skip(1), (a, b) => (a, b));

        public double GetLength() => Segments.Sum(s => s.A.DistanceTo(s.B));

        public bool IsShort(double tolerance) => GetLength() <= tolerance;

        public Point3d PointAt(double t)
        {
            if (Vertices.Count == 1)
            {
                return Vertices[0];
            }
            t = Math.Clamp(t, 0, Vertices.Count - 1);
            int i = Math.Min((int)Math.Floor(t), Vertices.Count - 2);
            return Vertices[i] + (Vertices[i + 1] - Vertices[i]) * (t - i);
        }

        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = 0;
            double target = s * GetLength(), walked = 0;
            if (target < 0 || GetLength() <= 0)
            {
                return false;
            }
            int i = 0;
            foreach ((Point3d a, Point3d b) in Segments)
            {
                double length = a.DistanceTo(b);
                if (walked + length >= target && length > 0)
                {
                    t = i + (target - walked) / length;
                    return true;
                }
                walked += length;
                i++;
            }
            t = Vertices.Count - 1;
            return true;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            double best = double.MaxValue;
            int i = 0;
            foreach ((Point3d a, Point3d b) in Segments)
            {
                Vector3d ab = b - a, ap = testPoint - a;
                double lengthSquared = ab.X * ab.X + ab.Y * ab.Y + ab.Z * ab.Z;
                double f = lengthSquared == 0 ? 0 : Math.Clamp((ap.X * ab.X + ap.Y * ab.Y + ap.Z * ab.Z) / lengthSquared, 0, 1);
                double distance = (a + ab * f).DistanceTo(testPoint);
                if (distance < best)
                {
                    best = distance;
                    t = i + f;
                }
                i++;
            }
            return Vertices.Count > 0;
        }

        /// <summary>
        /// The plane argument is ignored: the even-odd crossing count always works on X and Y,
        /// whereas RhinoCommon tests containment in the given plane.
        /// </summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed)
            {
                return PointContainment.Unset;
            }
            ClosestPoint(testPoint, out double t);
            if (PointAt(t).DistanceTo(testPoint) <= tolerance)
            {
                return PointContainment.Coincident;
            }
            bool inside = false;
            foreach ((Point3d a, Point3d b) in Segments)
            {
                if ((a.Y > testPoint.Y) != (b.Y > testPoint.Y) &&
                    testPoint.X < a.X + (testPoint.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        public BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(
                new Point3d(Vertices.Min(p => p.X), Vertices.Min(p => p.Y), Vertices.Min(p => p.Z)),
                new Point3d(Vertices.Max(p => p.X), Vertices.Max(p => p.Y), Vertices.Max(p => p.Z)));
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vertices[i] = xform * Vertices[i];
            }
            return true;
        }

        public Curve DuplicateCurve() => new PolylineCurve(Vertices);

        /// <summary>
        /// Every tolerance and length argument is ignored and the vertices are copied as they are;
        /// RhinoCommon's ToPolyline approximates the curve with segments that meet those limits.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Vertices);

        public Curve[] DuplicateSegments() => Segments.Select(s => (Curve)new PolylineCurve(new[] { s.A, s.B })).ToArray();

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Vertices);
            return true;
        }

        public override string ToString() => GetType().Name + "[" + string.Join(",", Vertices) + "]";
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            Vertices.AddRange(points);
        }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        // Shoelace area in the XY plane; null for an open curve, as RhinoCommon gives.
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPolyline(out Polyline p))
            {
                return null;
            }
            double twiceArea = 0;
            for (int i = 0; i < p.Count - 1; i++)
            {
                twiceArea += p[i].X * p[i + 1].Y - p[i + 1].X * p[i].Y;
            }
            return new AreaMassProperties { Area = Math.Abs(twiceArea / 2) };
        }
    }
}
