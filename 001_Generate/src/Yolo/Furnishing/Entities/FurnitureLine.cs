/*
 * Wall-run furniture kept as a polyline. Outlines, rotation, mirroring and copying all act on that
 * polyline, and the type only supplies the depth.
 */
namespace Yolo.Furnishing.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using ClipperLib;
    using Geometry;
    using Yolo.Furnishing;

    // Furniture along a wall: Polyline is its centre line, the depth comes from the type.
    public class FurnitureLine
    {
        public FurnitureType Type { get; set; }

        public PFPolyline Polyline { get; set; }

        public FurnitureLine(FurnitureType type, PFPolyline polyline)
        {
            Type = type;
            Polyline = polyline;
        }

        internal IEnumerable<PFPolygon> Outlines()
        {
            int depth = ExternalFurnitureLibrary.Sizes[Type].Depth;
            // Each segment is thickened separately by the type's depth, so a polyline of n
            // segments yields n outlines rather than one joined shape.
            return Polyline.ExplodeToLines().Select(l => l.Thicken(depth));
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            Polyline.Rotate(anchor, radians);
        }

        public void MirrorYZ()
        {
            Polyline.MirrorYZ();
        }

        internal FurnitureLine Copy()
        {
            return new FurnitureLine(Type, Polyline.DeepCopy());
        }
    }
}
