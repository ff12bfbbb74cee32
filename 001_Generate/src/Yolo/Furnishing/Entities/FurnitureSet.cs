/*
 * Groups the point, line and corner furniture laid out against one wall; ParseInput.Furnish builds
 * one per wall. Copy calls Copy on every item, so the new lists share no items with this set.
 */
namespace Yolo.Furnishing.Entities
{
    using System.Collections.Generic;
    using System.Linq;

    public class FurnitureSet
    {
        public List<FurniturePoint> Points { get; set; } = new List<FurniturePoint>();

        public List<FurnitureLine> Polys { get; set; } = new List<FurnitureLine>();

        public List<FurnitureCorner> Corners { get; set; } = new List<FurnitureCorner>();

        internal FurnitureSet Copy()
        {
            return new FurnitureSet
            {
                Points = Points.Select(p => p.Copy()).ToList(),
                Polys = Polys.Select(p => p.Copy()).ToList(),
                Corners = Corners.Select(c => c.Copy()).ToList(),
            };
        }
    }
}
