/*
 * Holds one door line; Copy wraps Line.DeepCopy() in a new DoorLine instead of sharing the line
 * object.
 */
namespace Yolo.DoorPlacing
{
    using Geometry;

    public class DoorLine
    {
        public PFLine Line { get; set; }

        public DoorLine(PFLine line)
        {
            Line = line;
        }

        internal DoorLine Copy()
        {
            return new DoorLine(Line.DeepCopy());
        }
    }
}
