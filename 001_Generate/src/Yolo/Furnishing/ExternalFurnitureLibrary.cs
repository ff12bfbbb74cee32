/*
 * Static furniture data: a footprint size for each FurnitureType and one two-dimensional block
 * definition per type. FurnitureLine, FurniturePoint and ParseInput look up Sizes by type.
 */
namespace Yolo.Furnishing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Yolo.Furnishing.Entities.Block;

    public static class ExternalFurnitureLibrary
    {
        // Footprint per type in mm: Width along the wall (local x), Depth away from it (local y).
        internal static readonly Dictionary<FurnitureType, (int Width, int Depth)> Sizes = new Dictionary<FurnitureType, (int, int)>
        {
            // Every member of FurnitureType has an entry here, so lookups by type always find a
            // size.
            [FurnitureType.Bed] = (1600, 2000),
            [FurnitureType.Shower] = (900, 900),
            [FurnitureType.Toilet] = (400, 700),
            [FurnitureType.Sink] = (600, 450),
            [FurnitureType.Sofa] = (2000, 900),
            [FurnitureType.Table] = (1600, 900),
            [FurnitureType.KitchenCounter] = (600, 600),
            [FurnitureType.Shelving] = (400, 400),
            [FurnitureType.MeterBox] = (600, 300),
            [FurnitureType.InteriorDoor] = (800, 100),
            [FurnitureType.EntranceDoor] = (1000, 100),
            [FurnitureType.Other_Furniture] = (500, 500),
        };

        /// <summary>
        /// Enum.GetValues returns the types in value order, so Definitions follows the enum's
        /// order, with TwoDimensional set to true on each entry.
        /// </summary>
        public static List<BlockDefinition> Definitions { get; } = Enum.GetValues(typeof(FurnitureType)).Cast<FurnitureType>()
            .Select(t => new BlockDefinition(new BlockIdentifier(t, true))).ToList();
    }
}
