/*
 * Holds the furniture set options in order, and Drawing.Make draws only the first. Copy builds a
 * new list from each set's own Copy.
 */
namespace Yolo.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using Yolo.Furnishing.Entities;

    public class FurnitureDesigner
    {
        public List<FurnitureSet> FurnitureOptions { get; set; } = new List<FurnitureSet>();

        internal FurnitureDesigner Copy()
        {
            return new FurnitureDesigner { FurnitureOptions = FurnitureOptions.Select(s => s.Copy()).ToList() };
        }
    }
}
