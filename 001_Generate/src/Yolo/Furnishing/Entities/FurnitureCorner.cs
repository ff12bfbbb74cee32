/*
 * Corner furniture stored as one diagonal line. Outline rebuilds the square footprint from that
 * diagonal, while Rotate, MirrorYZ and Copy act on the line alone.
 */
namespace Yolo.Furnishing.Entities
{
    using ClipperLib;
    using Geometry;
    using Yolo.DrawingPlan;
    using Yolo.Furnishing;

    // Furniture in a room corner: Line is the diagonal of its square footprint, from the corner outwards.
    public class FurnitureCorner
    {
        public FurnitureType Type { get; set; }

        public PFLine Line { get; set; }

        public FurnitureCorner(FurnitureType type, PFLine line)
        {
            Type = type;
            Line = line;
        }

        internal PFPolygon Outline()
        {
            IntPoint a = Line.Start(), c = Line.End();
            // m is the diagonal's midpoint and h is half the diagonal; the other two corners are m
            // plus and minus h turned by 90°. For example, a (0,0) and c (900,900) give m
            // (450,450) and h (450,450), so the corners are (0,900) and (900,0).
            double mx = (a.X + c.X) / 2.0, my = (a.Y + c.Y) / 2.0, hx = (c.X - a.X) / 2.0, hy = (c.Y - a.Y) / 2.0;
            return new PFPolygon(new[] { a, PlanGeometry.P(mx - hy, my + hx), c, PlanGeometry.P(mx + hy, my - hx) });
        }

        public void Rotate(IntPoint anchor, double radians)
        {
            Line.Rotate(anchor, radians);
        }

        public void MirrorYZ()
        {
            Line.MirrorYZ();
        }

        internal FurnitureCorner Copy()
        {
            return new FurnitureCorner(Type, Line.DeepCopy());
        }
    }
}
