/*
 * Wraps a BlockIdentifier as a read-only definition; ExternalFurnitureLibrary builds one per
 * furniture type.
 */
namespace Yolo.Furnishing.Entities.Block
{
    public class BlockDefinition
    {
        public BlockIdentifier BlockIdentifier { get; }

        public BlockDefinition(BlockIdentifier blockIdentifier)
        {
            BlockIdentifier = blockIdentifier;
        }
    }
}
