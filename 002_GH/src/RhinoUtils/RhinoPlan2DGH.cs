/*
 * Converts a generated plan and its drawing into Rhino geometry. The constructor does all the work
 * at once: each drawing layer becomes a list of curves, each paired with its own empty object
 * attributes. Point furniture becomes a location, type, block identifier and placement transform,
 * and each room becomes a RhinoRoom with its centroid, area, outer outline and interior outline.
 * One Conversion instance does every coordinate and unit change, and it is kept for
 * FurniturePolylines, which is called after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Rhino.DocObjects;
using Rhino.Geometry;
using Yolo.DrawingPlan;
using Yolo.Entities;
using Yolo.Furnishing;
using Yolo.Furnishing.Entities;
using Yolo.Furnishing.Entities.Block;

namespace RhinoUtils
{
    public class RhinoPlan2DGH
    {
        private readonly Conversion conversion;

        public RhinoPlan2DGH(Plan plan, Drawing drawing, Conversion conversion)
        {
            this.conversion = conversion;
            InteriorWalls = drawing.InteriorWalls.Select(w => Attributed(conversion.ToCurve(w.Points, true))).ToList();
            ExteriorWalls = drawing.ExteriorWalls.Select(w => Attributed(conversion.ToCurve(w.Points, true))).ToList();
            // The cast to GeometryBase makes the tuple's element type match the declared list; a
            // Tuple of Curve would not convert to a Tuple of GeometryBase.
            Doors = drawing.Doors.Select(d => Attributed((GeometryBase)conversion.ToCurve(d.Points, false))).ToList();
            Glass = drawing.Glass.Select(g => Attributed(conversion.ToCurve(g.Points, false))).ToList();
            WindowFrames = drawing.WindowFrames.Select(w => Attributed(conversion.ToCurve(w.Points, true))).ToList();
            FurniturePolygons = drawing.FurniturePolygons.Select(f => Attributed((GeometryBase)conversion.ToCurve(f.Points, true))).ToList();
            FurniturePoints = drawing.FurniturePoints.Select(f => Tuple.Create(
                conversion.IntPointToRhinoPoint(f.Point.ToIntPoint()), f.Type, f.BlockIdentifier, Placement(f), new ObjectAttributes())).ToList();
            // Rooms are built through MakeRoom, which needs the whole plan to look up interior
            // polygons by function.
            RhinoPlanMeta = new RhinoPlanMeta(plan.Rooms.Select(r => MakeRoom(plan, r)).ToArray(), plan.Meta.FitScore);
        }

        public List<Tuple<Curve, ObjectAttributes>> InteriorWalls { get; }
        public List<Tuple<Curve, ObjectAttributes>> ExteriorWalls { get; }
        public List<Tuple<GeometryBase, ObjectAttributes>> Doors { get; }
        public List<Tuple<Curve, ObjectAttributes>> Glass { get; }
        public List<Tuple<Curve, ObjectAttributes>> WindowFrames { get; }
        public List<Tuple<GeometryBase, ObjectAttributes>> FurniturePolygons { get; }
        public List<Tuple<Point3d, FurnitureType, BlockIdentifier, Transform, ObjectAttributes>> FurniturePoints { get; }
        public RhinoPlanMeta RhinoPlanMeta { get; }

        // footprints of the point furniture; doors are drawn by Doors
        public IEnumerable<GeometryBase> FurniturePolylines(List<FurniturePoint> furniturePoints)
        {
            // Door types are skipped, and ToList builds the curves at once, so later changes to
            // the input list do not affect the result.
            return furniturePoints.Where(f => !Settings.Furniture.doors.Contains(f.Type))
                .Select(f => conversion.ToCurve(f.Outline().Points, true))
                .ToList();
        }

        private static Tuple<T, ObjectAttributes> Attributed<T>(T geometry)
        {
            // Each item gets a new attributes object, so changing the layer or colour on one item
            // leaves the others as they are.
            return Tuple.Create(geometry, new ObjectAttributes());
        }

        // maps the block's footprint (drawn at the origin, unrotated) onto the furniture
        private Transform Placement(FurniturePoint furniture)
        {
            Point3d location = conversion.IntPointToRhinoPoint(furniture.Point.ToIntPoint());
            // A transform product applies right to left: the footprint is first rotated about the
            // origin by furniture.Rotation (radians, as Transform.Rotation takes) and then moved
            // to the location. Translating first would swing the block around the origin.
            return Transform.Translation(new Vector3d(location.X, location.Y, 0))
                * Transform.Rotation(furniture.Rotation, Vector3d.ZAxis, Point3d.Origin);
        }

        private RhinoRoom MakeRoom(Plan plan, Room room)
        {
            // Picks the first interior polygon of this room's function whose first vertex lies
            // inside the room outline, which tells apart rooms that share a function; if none
            // matches, the outer boundary is used as the interior.
            PFPolygon interior = plan.GetInternalRoomPolygonsByFunction(room.RoomFunction)
                .FirstOrDefault(p => room.Boundary.Contains(p.Points[0])) ?? room.Boundary;
            // Area is divided by Factor squared because area scales with the square of a length
            // factor; e.g. with Factor 1000, an area of 12 000 000 gives 12.
            return new RhinoRoom(
                conversion.IntPointToRhinoPoint(room.Boundary.Centroid()),
                room.Boundary.Area() / (conversion.Factor * conversion.Factor),
                conversion.ToCurve(room.Boundary.Points, true),
                conversion.ToCurve(interior.Points, true),
                room.RoomFunction);
        }
    }

    /// <summary>
    /// Carries the converted rooms and the plan's fit score, exactly as RhinoPlan2DGH passes them
    /// in.
    /// </summary>
    public class RhinoPlanMeta
    {
        public RhinoPlanMeta(RhinoRoom[] rooms, double score)
        {
            Rooms = rooms;
            Score = score;
        }

        public RhinoRoom[] Rooms { get; }
        public double Score { get; }
    }
}
