/*
 * Builds the 2D drawing of a plan in integer units, using the wall widths from the global custom
 * settings, and moves or copies it as one unit. Make cuts an exterior wall band inside the
 * boundary. For each room entrance it adds an opening, a door leaf with its swing arc, and a door
 * furniture point. It then clips the walls by those openings, splits the facade glazing around
 * doors, and adds each room's first furniture option. PlanGeometry supplies the rounding, the wall
 * frame and the oriented rectangles.
 */
namespace Yolo.DrawingPlan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IntPoint = ClipperLib.IntPoint;
    using Clipper2Lib;
    using Geometry;
    using Yolo.DoorPlacing.PlacePoint;
    using Yolo.Entities;
    using Yolo.Furnishing;
    using Yolo.Furnishing.Entities;
    using Yolo.Settings;

    public class Drawing
    {
        public List<PFPolygon> ExteriorWalls { get; set; } = new List<PFPolygon>();

        public List<PFPolygon> InteriorWalls { get; set; } = new List<PFPolygon>();

        public List<PFPolyline> Doors { get; set; } = new List<PFPolyline>();

        public List<PFLine> Glass { get; set; } = new List<PFLine>();

        public List<PFPolygon> WindowFrames { get; set; } = new List<PFPolygon>();

        public List<PFPolygon> FurniturePolygons { get; set; } = new List<PFPolygon>();

        public List<FurniturePoint> FurniturePoints { get; set; } = new List<FurniturePoint>();

        internal static Drawing Make(Plan plan)
        {
            int ext = CustomSettingsPresenter.CustomSettings.SelectedWallWidthExterior;
            int inn = CustomSettingsPresenter.CustomSettings.SelectedWallWidthInterior;
            var drawing = new Drawing();
            var boundary = Geo.ToPositivePaths(new[] { plan.Boundary });
            // Insetting the boundary by the exterior width and subtracting the result leaves a
            // band of that width just inside the boundary, with mitred corners.
            var ring = Clipper.Difference(boundary, Clipper.InflatePaths(boundary, -ext, JoinType.Miter, EndType.Polygon), FillRule.NonZero);
            var openings = new List<PFPolygon>();
            foreach (var room in plan.Rooms.Where(r => r.Entrance != null))
            {
                DoorPoint door = room.Entrance;
                IntPoint p = door.Point.ToIntPoint();
                var wall = room.Boundary.ExplodeToLines().OrderBy(l => l.Distance(door.Point)).First();
                // u runs along the room's nearest wall and n points into the room. The opening is
                // door.Width long and 2·(ext + inn) deep, centred on the door point, so it cuts
                // through the wall there.
                var (u, n) = PlanGeometry.Frame(room.Boundary, wall.Start(), wall.End());
                openings.Add(PlanGeometry.Box(p.X, p.Y, u, door.Width / 2.0, ext + inn));
                double s = door.Mirrored ? -1 : 1, w = door.Width;
                // The hinge sits half a width back along u from the door centre, on the other jamb
                // when Mirrored (s = −1). The leaf is drawn open, running w along n.
                double hx = p.X - s * u.X * w / 2, hy = p.Y - s * u.Y * w / 2;
                drawing.Doors.Add(new PFPolyline(new[] { PlanGeometry.P(hx, hy), PlanGeometry.P(hx + n.X * w, hy + n.Y * w) }));
                // Nine points at t = 0, π/16, …, π/2 trace the swing from the tip of the open leaf
                // (hinge + w·n) to the other jamb (hinge + s·w·u). With w = 900 and s = 1, the arc
                // ends at the door point plus 450 along u.
                drawing.Doors.Add(new PFPolyline(Enumerable.Range(0, 9).Select(i => i * Math.PI / 16).Select(t =>
                    PlanGeometry.P(hx + w * (n.X * Math.Cos(t) + s * u.X * Math.Sin(t)), hy + w * (n.Y * Math.Cos(t) + s * u.Y * Math.Sin(t))))));
                var type = door.Point == plan.Entrance?.Point ? FurnitureType.EntranceDoor : FurnitureType.InteriorDoor;
                // Atan2(−n.X, n.Y) is the angle that turns (0, 1) onto n, so n = (0, 1) gives 0
                // and n = (1, 0) gives −π/2.
                drawing.FurniturePoints.Add(new FurniturePoint(type, new PFPoint(p), Math.Atan2(-n.X, n.Y)) { Mirrored = door.Mirrored });
            }

            var holes = Geo.ToPositivePaths(openings);
            drawing.ExteriorWalls = Geo.FromPaths(Clipper.Difference(ring, holes, FillRule.NonZero));
            var interior = Geo.ToPositivePaths(plan.InteriorWall.Select(l => l.Thicken(inn)));
            // The ring joins the holes only after the exterior walls are cut, because subtracting
            // it earlier would erase them. Interior walls lose both the openings and the band, so
            // they stop at the exterior wall.
            holes.AddRange(ring);
            drawing.InteriorWalls = Geo.FromPaths(Clipper.Difference(Clipper.Union(interior, FillRule.NonZero), holes, FillRule.NonZero));

            foreach (var room in plan.Rooms)
            {
                foreach (var piece in room.Facade)
                {
                    // Glass and frame between the exterior walls at the ends, cut where a door stands in the facade.
                    IntPoint a = piece.Start();
                    var (u, n) = PlanGeometry.Frame(room.Boundary, a, piece.End());
                    double length = piece.Length(), from = ext;
                    var doors = plan.Rooms.Where(r => r.Entrance != null && piece.Distance(r.Entrance.Point) <= ParseInput.Tolerance)
                        .Select(r => (At: (r.Entrance.Point.X - a.X) * u.X + (r.Entrance.Point.Y - a.Y) * u.Y, Half: r.Entrance.Width / 2.0))
                        .OrderBy(d => d.At).Append((At: length + ext, Half: 0.0));
                    foreach (var door in doors)
                    {
                        // Spans start and end one exterior width in from the ends of the piece.
                        // With length 5000, ext 300 and a 900 door at 2000, glass runs 300..1550
                        // and then 2450..4700, the sentinel closing the last span. A span of no
                        // positive length is skipped.
                        double to = Math.Min(door.At - door.Half, length - ext), mid = (from + to) / 2, half = (to - from) / 2;
                        if (half > 0)
                        {
                            // Offsetting by ext/2 along n centres the glass and the frame in the
                            // exterior wall band.
                            double cx = a.X + u.X * mid + n.X * ext / 2, cy = a.Y + u.Y * mid + n.Y * ext / 2;
                            drawing.Glass.Add(new PFLine(PlanGeometry.P(cx - u.X * half, cy - u.Y * half), PlanGeometry.P(cx + u.X * half, cy + u.Y * half)));
                            drawing.WindowFrames.Add(PlanGeometry.Box(cx, cy, u, half, ext / 2.0));
                        }

                        from = Math.Max(from, door.At + door.Half);
                    }
                }

                var set = room.FurnitureDesigner.FurnitureOptions.FirstOrDefault();
                if (set != null)
                {
                    drawing.FurniturePolygons.AddRange(set.Polys.SelectMany(l => l.Outlines()));
                    drawing.FurniturePolygons.AddRange(set.Corners.Select(c => c.Outline()));
                    drawing.FurniturePoints.AddRange(set.Points.Select(p => p.Copy()));
                }
            }

            return drawing;
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            foreach (var geometry in Geometries())
            {
                geometry.Rotate(anchor, radians);
            }

            FurniturePoints.ForEach(p => p.Rotate(anchor, radians));
        }

        public void Translate(IntPoint vector)
        {
            foreach (var geometry in Geometries())
            {
                geometry.Translate(vector);
            }

            // Furniture points move only by their Point, whereas Rotate calls
            // FurniturePoint.Rotate.
            FurniturePoints.ForEach(p => p.Point.Translate(vector));
        }

        internal Drawing Copy()
        {
            return new Drawing
            {
                ExteriorWalls = ExteriorWalls.Select(p => p.DeepCopy()).ToList(),
                InteriorWalls = InteriorWalls.Select(p => p.DeepCopy()).ToList(),
                Doors = Doors.Select(p => p.DeepCopy()).ToList(),
                Glass = Glass.Select(l => l.DeepCopy()).ToList(),
                WindowFrames = WindowFrames.Select(p => p.DeepCopy()).ToList(),
                FurniturePolygons = FurniturePolygons.Select(p => p.DeepCopy()).ToList(),
                FurniturePoints = FurniturePoints.Select(p => p.Copy()).ToList(),
            };
        }

        private IEnumerable<PFMultiPoint> Geometries()
        {
            return ExteriorWalls.Concat<PFMultiPoint>(InteriorWalls).Concat(Doors).Concat(Glass).Concat(WindowFrames).Concat(FurniturePolygons);
        }
    }

    // Small integer-mm helpers for the plan code: rounding, a wall's frame, rectangles.
    internal static class PlanGeometry
    {
        internal static IntPoint P(double x, double y)
        {
            return new IntPoint((long)Math.Round(x), (long)Math.Round(y));
        }

        // Unit direction a->b and the unit normal pointing into the polygon.
        internal static ((double X, double Y) U, (double X, double Y) N) Frame(PFPolygon polygon, IntPoint a, IntPoint b)
        {
            // n = (−u.Y, u.X) is u turned left. A probe 10 units off the wall's midpoint picks the
            // side, with the outline counting as inside.
            double len = Geo.Distance(a, b);
            (double X, double Y) u = ((b.X - a.X) / len, (b.Y - a.Y) / len), n = (-u.Y, u.X);
            bool inside = polygon.Contains(P((a.X + b.X) / 2.0 + n.X * 10, (a.Y + b.Y) / 2.0 + n.Y * 10));
            return (u, inside ? n : (-n.X, -n.Y));
        }

        // Rectangle centred at (cx, cy), half extents halfU along u and halfV across it; counter-clockwise.
        internal static PFPolygon Box(double cx, double cy, (double X, double Y) u, double halfU, double halfV)
        {
            // Each corner is centre + k1·halfU·u + k2·halfV·v, with v = (−u.Y, u.X). For u = (1,
            // 0), halfU 2 and halfV 1 at the origin, this gives (−2,−1), (2,−1), (2,1), (−2,1).
            return new PFPolygon(new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(k =>
                P(cx + k.Item1 * halfU * u.X - k.Item2 * halfV * u.Y, cy + k.Item1 * halfU * u.Y + k.Item2 * halfV * u.X)));
        }
    }
}
