namespace Yolo.DoorPlacing.PlacePoint
{
    using ClipperLib;
    using Geometry;

    // A door in a wall: Point is the middle of the opening. The wall and the swing side follow from the room
    // that owns the door; Mirrored puts the hinge on the other jamb.
    public class DoorPoint
    {
        public PFPoint Point { get; set; }

        public int Width { get; set; }

        public bool Mirrored { get; set; }

        public DoorPoint(PFPoint point, int width)
        {
            Point = point;
            Width = width;
        }

        /// <summary>
        /// Width and Mirrored are relative to the wall, so only the point turns.
        /// </summary>
        public void Rotate(IntPoint anchor, double radians)
        {
            Point.Rotate(anchor, radians);
        }

        /// <summary>
        /// Mirrored is set again because the constructor leaves it false.
        /// </summary>
        internal DoorPoint Copy()
        {
            return new DoorPoint(Point.DeepCopy(), Width) { Mirrored = Mirrored };
        }
    }
}
