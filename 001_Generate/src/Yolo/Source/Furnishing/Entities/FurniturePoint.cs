namespace Yolo.Furnishing.Entities
{
    using System;
    using System.Linq;
    using ClipperLib;
    using Geometry;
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
            double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            return new PFPolygon(new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(k =>
            {
                double x = k.Item1 * w / 2.0, y = k.Item2 * d / 2.0;
                return new IntPoint(Point.X + (long)Math.Round(x * c - y * s), Point.Y + (long)Math.Round(x * s + y * c));
            }));
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            Point.Rotate(anchor, radians);
            Rotation += radians;
        }

        public void MirrorYZ()
        {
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
