/*
 * A room polygon and its function string; Room extends this base with wall lists and designers.
 */
namespace Yolo.Library
{
    using Geometry;

    public class RoomBase
    {
        public PFPolygon Boundary { get; set; }

        public string RoomFunction { get; set; }

        public RoomBase(PFPolygon boundary, string roomFunction)
        {
            Boundary = boundary;
            RoomFunction = roomFunction;
        }
    }
}
