/*
 * Pins a room function label to a point. DeepCopy copies the point and reuses the label, so
 * transforming the copy leaves the source unchanged.
 */
using Geometry;

namespace Planning.Generate.Input
{
    public class Override
    {
        public Override(string roomFunction, global::Geometry.PFPoint location)
        {
            RoomFunction = roomFunction;
            Location = location;
        }

        public string RoomFunction { get; set; }
        public global::Geometry.PFPoint Location { get; set; }

        internal Override DeepCopy()
        {
            return new Override(RoomFunction, Location.DeepCopy());
        }
    }
}
