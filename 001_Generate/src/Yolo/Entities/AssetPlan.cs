/*
 * Holds a float origin point; Translate replaces it with a new shifted point, and Copy duplicates
 * it.
 */
namespace Yolo.Entities
{
    using Geometry.Float;

    public class AssetPlan
    {
        public Point2D Origin { get; set; } = new Point2D(0, 0);

        public void Translate(Point2D vector)
        {
            Origin = new Point2D(Origin.X + vector.X, Origin.Y + vector.Y);
        }

        internal AssetPlan Copy()
        {
            return new AssetPlan { Origin = new Point2D(Origin.X, Origin.Y) };
        }
    }
}
