/*
 * Concrete 2D plan that stores the given path and geometry sequences as passed, then fills in
 * score and room metadata through SetGHPlanMeta.
 */
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using RhinoUtils;
using System.Collections.Generic;


namespace BelroZa
{
    internal class GHPlan2D : GHPlan
    {
        /// <summary>
        /// Sequences are kept without copying, so deferred queries, such as the Select calls in
        /// RhinoPlanToGHPlan, run again each time they are enumerated. rooms must be non-null,
        /// since SetGHPlanMeta enumerates it.
        /// </summary>
        public GHPlan2D(
            GH_Path path,
            IEnumerable<Curve> interiorWalls,
            IEnumerable<Curve> exteriorWalls,
            IEnumerable<GeometryBase> doors,
            IEnumerable<GeometryBase> doorBlockInstances,
            IEnumerable<Curve> glass,
            IEnumerable<Curve> windowFrames,
            IEnumerable<GeometryBase> furniture,
            IEnumerable<GeometryBase> furnitureBlockInstances,
            double score,
            RhinoRoom[] rooms)
        {
            Path = path;
            InteriorWalls = interiorWalls;
            ExteriorWalls = exteriorWalls;
            Doors = doors;
            DoorBlockInstances = doorBlockInstances;
            Glass = glass;
            WindowFrames = windowFrames;
            Furniture = furniture;
            FurnitureBlockInstances = furnitureBlockInstances;
            SetGHPlanMeta(score, rooms);
        }
    }
}
