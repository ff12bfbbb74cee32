namespace Yolo.Furnishing.Entities.Block
{
    using Geometry;
    using Yolo.Furnishing.Entities;

    public class BlockDefinition
    {
        public BlockIdentifier BlockIdentifier { get; }

        // The footprint around the block's origin (mm), local x along the wall.
        public PFPolygon Outline { get; }

        public BlockDefinition(BlockIdentifier blockIdentifier)
        {
            BlockIdentifier = blockIdentifier;
            Outline = new FurniturePoint(blockIdentifier.Type, new PFPoint(0, 0), 0).Outline();
        }
    }
}
