/*
 * Base for plan outputs, holding a tree path, one geometry sequence per element type, and derived
 * metadata. A subclass sets the geometry in its constructor and then calls SetGHPlanMeta. That
 * call wraps the score and each room's centroid and area into Grasshopper goo types and keeps the
 * rooms alongside them.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using BelroZa.Components;
using RhinoUtils;
using System.Collections.Generic;
using Rhino.Geometry;

using System.Linq;
using GH_IO.Serialization;

namespace BelroZa
{
    internal abstract class GHPlan
    {
        internal GH_Path Path { get; set; }
        internal IEnumerable<GeometryBase> InteriorWalls { get; set; }
        internal IEnumerable<GeometryBase> ExteriorWalls { get; set; }
        internal IEnumerable<GeometryBase> Doors { get; set; }
        internal IEnumerable<GeometryBase> DoorBlockInstances { get; set; }
        internal IEnumerable<GeometryBase> Glass { get; set; }
        internal IEnumerable<GeometryBase> WindowFrames { get; set; }
        internal IEnumerable<GeometryBase> Furniture { get; set; }
        internal IEnumerable<GeometryBase> FurnitureBlockInstances { get; set; }
        internal GH_Number Score { get; set; }
        internal List<GH_Point> RoomCentroids { get; set; }
        internal List<GH_Number> RoomAreas { get; set; }
        internal RhinoRoom[] Rooms { get; set; }

        /// <summary>
        /// Wraps a Point3d in a GH_Point through Grasshopper's converter, allowing both primary and
        /// secondary conversion.
        /// </summary>
        protected static GH_Point PointToGHPoint(Point3d point)
        {
            GH_Point ghPoint = new GH_Point();
            GH_Convert.ToGHPoint(point, GH_Conversion.Both, ref ghPoint);
            return ghPoint;
        }

        protected static GH_Number DoubleToGHNumber(double value)
        {
            GH_Number ghNumber = new GH_Number();
            GH_Convert.ToGHNumber(value, GH_Conversion.Both, ref ghNumber);
            return ghNumber;
        }

        /// <summary>
        /// rooms must be non-null, because Select enumerates it. The centroid and area lists keep
        /// the rooms' order, so index k in each list refers to the same room.
        /// </summary>
        protected void SetGHPlanMeta(double score, RhinoRoom[] rooms)
        {
            Score = DoubleToGHNumber(score);
            RoomCentroids = rooms.Select(r => PointToGHPoint(r.Centroid)).ToList();
            RoomAreas = rooms.Select(r => DoubleToGHNumber(r.Area)).ToList();
            Rooms = rooms;
        }
    }
}
