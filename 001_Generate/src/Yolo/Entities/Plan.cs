/*
 * A generated floor plan: boundary, facades, walls and dividers as line geometry, plus rooms, the
 * front door, metadata, and an optional derived drawing and asset origin. The front door's Point
 * is also the Point of the entrance room's DoorPoint. Rotate turns that shared point once, and
 * Copy re-links it so the copy shares it too. Drawing.Make relies on this sharing to recognise the
 * entrance door. MakeDrawing builds the drawing from the plan's current state, and the drawing
 * afterwards turns with the plan in Rotate.
 */
namespace Yolo.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using ClipperLib;
    using Geometry;
    using Planning.Validation;
    using Yolo.DrawingPlan;
    using Yolo.Furnishing.Entities;

    public class Plan
    {
        public PFPolygon Boundary { get; set; }

        public List<PFPolyline> Facades { get; set; } = new List<PFPolyline>();

        public List<PFLine> BackWall { get; set; } = new List<PFLine>();

        public List<PFLine> InteriorWall { get; set; } = new List<PFLine>();

        public List<PFLine> NonRoomWall { get; set; } = new List<PFLine>();

        public List<PFLine> VirtualDividers { get; set; } = new List<PFLine>();

        // The front door; the entrance room's DoorPoint shares its Point.
        public FurniturePoint Entrance { get; set; }

        public Room[] Rooms { get; set; } = new Room[0];

        public PlanMeta Meta { get; set; } = new PlanMeta();

        public Drawing Drawing { get; set; }

        public AssetPlan AssetPlan { get; set; }

        public IEnumerable<PFPolygon> GetInternalRoomPolygonsByFunction(string roomFunction)
        {
            // A new RoomConfig is built from the plan on every call, and the result is
            // materialised as a list.
            return new RoomConfig(this).InternalRoomPolygons.Where(r => r.RoomFunction == roomFunction).Select(r => r.Boundary).ToList();
        }

        public void MakeDrawing()
        {
            Drawing = Drawing.Make(this);
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            foreach (var geometry in Geometries())
            {
                geometry.Rotate(anchor, radians);
            }

            // Entrance turns the shared Point here. A room door holding that same Point is skipped
            // below, so the point is not turned twice.
            Entrance?.Rotate(anchor, radians);
            foreach (var room in Rooms)
            {
                if (room.Entrance != null && room.Entrance.Point != Entrance?.Point)
                {
                    room.Entrance.Rotate(anchor, radians);
                }

                foreach (var set in room.FurnitureDesigner.FurnitureOptions)
                {
                    set.Points.ForEach(p => p.Rotate(anchor, radians));
                    set.Polys.ForEach(p => p.Rotate(anchor, radians));
                    set.Corners.ForEach(c => c.Rotate(anchor, radians));
                }
            }

            // The drawing is turned together with the plan rather than rebuilt.
            Drawing?.Rotate(anchor, radians);
        }

        public Plan Copy()
        {
            var copy = new Plan
            {
                Boundary = Boundary.DeepCopy(),
                Facades = Facades.Select(f => f.DeepCopy()).ToList(),
                BackWall = BackWall.Select(l => l.DeepCopy()).ToList(),
                InteriorWall = InteriorWall.Select(l => l.DeepCopy()).ToList(),
                NonRoomWall = NonRoomWall.Select(l => l.DeepCopy()).ToList(),
                VirtualDividers = VirtualDividers.Select(l => l.DeepCopy()).ToList(),
                Entrance = Entrance?.Copy(),
                Rooms = Rooms.Select(r => r.Copy()).ToArray(),
                Meta = Meta.Copy(),
                Drawing = Drawing?.Copy(),
                AssetPlan = AssetPlan?.Copy(),
            };
            for (int i = 0; i < Rooms.Length; i++)
            {
                // Rooms are copied in order, so index i matches. Re-linking the copied room's door
                // Point to the copied front door keeps them as one object, which Rotate's skip and
                // Drawing.Make's == check rely on.
                if (Entrance != null && Rooms[i].Entrance?.Point == Entrance.Point)
                {
                    copy.Rooms[i].Entrance.Point = copy.Entrance.Point;
                }
            }

            return copy;
        }

        private IEnumerable<PFMultiPoint> Geometries()
        {
            return new PFMultiPoint[] { Boundary }.Concat(Facades).Concat(BackWall).Concat(InteriorWall).Concat(NonRoomWall)
                .Concat(VirtualDividers).Concat(Rooms.SelectMany(r => r.Geometries()));
        }
    }
}
