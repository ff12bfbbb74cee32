namespace Yolo.Furnishing.Entities
{
    using System;
    using ClipperLib;
    using Geometry;
    using Yolo.DrawingPlan;
    using Yolo.Furnishing;
    using Yolo.Furnishing.Entities.Block;

    // Point is the centre of the footprint; Rotation (radians) turns local x (width, along the wall) and
    // local y (depth, facing into the room). Mirrored means local x is flipped after the rotation.
    public class FurniturePoint
    {
        public FurnitureType Type { get; set; }

        public PFPoint Point { get; set; }

        public double Rotation { get; set; }

        public bool Mirrored { get; set; }

        /// <summary>
        /// A new identifier on each read; BlockIdentifier compares by value.
        /// </summary>
        public BlockIdentifier BlockIdentifier => new BlockIdentifier(Type, true);

        public FurniturePoint(FurnitureType type, PFPoint point, double rotation)
        {
            Type = type;
            Point = point;
            Rotation = rotation;
        }

        public PFPolygon Outline()
        {
            var (w, d) = ExternalFurnitureLibrary.Sizes[Type];
            // Rotation 0 gives a box w wide along x and d deep along y.
            return PlanGeometry.Box(Point.X, Point.Y, (Math.Cos(Rotation), Math.Sin(Rotation)), w / 2.0, d / 2.0);
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            Point.Rotate(anchor, radians);
            // Rotation accumulates without wrapping to a range.
            Rotation += radians;
        }

        public void MirrorYZ()
        {
            // For a mirror negating x, -Rotation maps local y onto the mirrored depth direction
            // while local x comes out reversed, which Mirrored records.
            Point.MirrorYZ();
            Rotation = -Rotation;
            Mirrored = !Mirrored;
        }

        internal FurniturePoint Copy()
        {
            return new FurniturePoint(Type, Point.DeepCopy(), Rotation) { Mirrored = Mirrored };
        }
    }
}
