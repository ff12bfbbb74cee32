/*
 * Identifies a block by furniture type and a two-dimensional flag. Value equality lets two
 * separately built identifiers with equal fields match as dictionary or set keys.
 */
namespace Yolo.Furnishing.Entities.Block
{
    using System;
    using Yolo.Furnishing;

    public class BlockIdentifier
    {
        public FurnitureType Type { get; }

        public bool TwoDimensional { get; }

        public BlockIdentifier(FurnitureType type, bool twoDimensional)
        {
            Type = type;
            TwoDimensional = twoDimensional;
        }

        public override bool Equals(object obj)
        {
            return obj is BlockIdentifier other && other.Type == Type && other.TwoDimensional == TwoDimensional;
        }

        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares, so equal identifiers get equal
            // hash codes.
            return HashCode.Combine(Type, TwoDimensional);
        }
    }
}
