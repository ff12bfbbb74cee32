/*
 * A room polygon and its function, extended with wall pieces, an entrance door point and door and
 * furniture designers. ParseInput.MakePlanGeometry fills the four wall lists by cutting the room's
 * edges, and CompletePlan later replaces the entrance and both designers. Geometries gathers the
 * room's lines into one sequence. Copy deep-copies the boundary and wall lines and calls Copy on
 * the entrance and on both designers.
 */
namespace Yolo.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using Geometry;
    using Yolo.DoorPlacing.PlacePoint;
    using Yolo.Library;

    public class Room : RoomBase
    {
        public List<PFLine> Facade { get; set; } = new List<PFLine>();

        public List<PFLine> BackWall { get; set; } = new List<PFLine>();

        public List<PFLine> InternalWall { get; set; } = new List<PFLine>();

        public List<PFLine> NonRoomWall { get; set; } = new List<PFLine>();

        public DoorPoint Entrance { get; set; }

        public DoorDesigner DoorDesigner { get; set; } = new DoorDesigner();

        public FurnitureDesigner FurnitureDesigner { get; set; } = new FurnitureDesigner();

        public Room(PFPolygon boundary, string roomFunction) : base(boundary, roomFunction)
        {
        }

        // Nothing is cached from the geometry: doors and furniture are read from it when drawing.
        public void RefreshCornerSnapper()
        {
        }

        internal IEnumerable<PFMultiPoint> Geometries()
        {
            // Boundary first, then facade, back, internal and non-room walls in that order, then
            // the line of each door option; door points and furniture are not included.
            return new PFMultiPoint[] { Boundary }.Concat(Facade).Concat(BackWall).Concat(InternalWall).Concat(NonRoomWall)
                .Concat(DoorDesigner.DoorOptions.Select(d => d.Line));
        }

        internal Room Copy()
        {
            // Entrance may be null before CompletePlan has run, hence the null-conditional copy.
            return new Room(Boundary.DeepCopy(), RoomFunction)
            {
                Facade = Facade.Select(l => l.DeepCopy()).ToList(),
                BackWall = BackWall.Select(l => l.DeepCopy()).ToList(),
                InternalWall = InternalWall.Select(l => l.DeepCopy()).ToList(),
                NonRoomWall = NonRoomWall.Select(l => l.DeepCopy()).ToList(),
                Entrance = Entrance?.Copy(),
                DoorDesigner = DoorDesigner.Copy(),
                FurnitureDesigner = FurnitureDesigner.Copy(),
            };
        }
    }
}
