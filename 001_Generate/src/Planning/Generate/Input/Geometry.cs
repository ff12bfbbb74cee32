/*
 * Holds the geometry for generation: a boundary polygon, facade polylines, an entrance point and
 * required rooms pinned to locations. Rotate and ReflectYZ change every part in place, including
 * each required room's location, so all parts stay aligned with one another. DeepCopy returns an
 * independent copy for callers that must keep the original unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using ClipperLib;

namespace Planning.Generate.Input
{
    public class Geometry
    {
        public Geometry(global::Geometry.PFPolygon boundary, List<global::Geometry.PFPolyline> facades, global::Geometry.PFPoint entrance, List<Override> requiredRooms)
        {
            Boundary = boundary;
            Facades = facades;
            Entrance = entrance;
            RequiredRooms = requiredRooms;
        }

        public global::Geometry.PFPolygon Boundary { get; set; }
        public List<global::Geometry.PFPolyline> Facades { get; set; }
        public global::Geometry.PFPoint Entrance { get; set; }
        public List<Override> RequiredRooms { get; set; }

        public Geometry DeepCopy()
        {
            return new Geometry(
                Boundary.DeepCopy(),
                Facades.Select(f => f.DeepCopy()).ToList(),
                Entrance.DeepCopy(),
                DeepCopyRequiredRooms());
        }

        /// <summary>
        /// Copies each override through Override.DeepCopy, so the copy doesn't share locations with
        /// the source.
        /// </summary>
        private List<Override> DeepCopyRequiredRooms()
        {
            List<Override> overrides = new List<Override>();
            foreach (var requiredRoom in RequiredRooms)
            {
                overrides.Add(requiredRoom.DeepCopy());
            }
            return overrides;
        }

        /// <summary>
        /// Every part turns about the same anchor by the same angle; a part left out would no
        /// longer line up with the boundary.
        /// </summary>
        public void Rotate(IntPoint anchor, double angle)
        {
            Boundary.Rotate(anchor, angle);
            for (int i = 0; i < Facades.Count; i++)
                Facades[i].Rotate(anchor, angle);
            Entrance.Rotate(anchor, angle);
            for (int i = 0; i < RequiredRooms.Count; i++)
                RequiredRooms[i].Location.Rotate(anchor, angle);
        }

        public void ReflectYZ()
        {
            Boundary.MirrorYZ();
            for (int i = 0; i < Facades.Count; i++)
                Facades[i].MirrorYZ();
            Entrance.MirrorYZ();
            for (int i = 0; i < RequiredRooms.Count; i++)
                RequiredRooms[i].Location.MirrorYZ();
        }
    }
}
