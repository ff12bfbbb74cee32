/*
 * Room that copies a base room's centroid, area, curves and function, and adds the furniture block
 * instances assigned to it.
 */
using RhinoUtils;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace BelroZa
{
    public sealed class GHRoom : RhinoRoom
    {
        /// <summary>
        /// Copies the furniture sequence into an array, so later changes to the source don't show;
        /// null becomes an empty array.
        /// </summary>
        internal GHRoom(RhinoRoom room, IEnumerable<GeometryBase> furnitureBlockInstances)
            : base(room.Centroid, room.Area, room.Curve, room.InteriorCurve, room.Function)
        {
            FurnitureBlockInstances = furnitureBlockInstances?.ToArray() ?? new GeometryBase[0];
        }

        public IReadOnlyList<GeometryBase> FurnitureBlockInstances { get; }

        public override string ToString()
        {
            return "Room (" + Function + ")";
        }
    }
}
