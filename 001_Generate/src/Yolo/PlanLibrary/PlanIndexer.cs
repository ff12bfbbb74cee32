/*
 * Builds inverted indices over a plan array: each dictionary maps a rounded property value to the
 * set of plan positions that have it, so a search can intersect sets instead of scanning every
 * plan. The constructor makes one pass over the plans and, for facade patterns, builds eight
 * transformed copies of each plan's geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Utils;
using Yolo.Library;

namespace Yolo.PlanLibrary
{
    // Plan indices by property. Areas in mm² rounded to whole m², dimensions in mm rounded to whole metres;
    // FacadeOrientationTypes holds plan·8 + variation, variation = ccw quarter turns·2 + mirror (mirror first).
    public class PlanIndexer
    {
        public DefaultDictionary<uint, HashSet<ushort>> Areas { get; } = new();

        public DefaultDictionary<uint, HashSet<ushort>> XDims { get; } = new();

        public DefaultDictionary<uint, HashSet<ushort>> YDims { get; } = new();

        public DefaultDictionary<byte, HashSet<ushort>> Beds { get; } = new();

        public DefaultDictionary<byte, HashSet<ushort>> Baths { get; } = new();

        public DefaultDictionary<byte, HashSet<ushort>> Countries { get; } = new();

        public DefaultDictionary<ushort, HashSet<ushort>> FacadeOrientationTypes { get; } = new();

        public PlanIndexer(LibraryFloorplan[] floorplans)
        {
            for (ushort i = 0; i < floorplans.Length; i++)
            {
                LibraryFloorplan plan = floorplans[i];
                PFBoundingBox box = plan.Boundary.MakeBoundingBox();
                Areas[(uint)plan.Boundary.Area().ToRoundedLong().NearestValue(1000000L)].Add(i);
                XDims[(uint)box.DiffX().NearestValue(1000L)].Add(i);
                YDims[(uint)box.DiffY().NearestValue(1000L)].Add(i);
                // Room functions are compared with exact, case-sensitive string equality, so a
                // plan with three "Bed" rooms goes under key 3.
                Beds[(byte)plan.Rooms.Count(r => r.RoomFunction == "Bed")].Add(i);
                Baths[(byte)plan.Rooms.Count(r => r.RoomFunction == "Bath")].Add(i);
                Countries[(byte)plan.Meta.Country].Add(i);
                // Example: plan 3, variation 5 is mirrored (5 is odd), turned 5 / 2 = 2 quarter
                // turns, and stored as 3·8 + 5 = 29.
                for (int variation = 0; variation < 8; variation++)
                {
                    // A fresh geometry is built on every pass because MirrorYz and Rotate change
                    // it in place; reusing one object would stack the transforms.
                    var geometry = new LibraryPlanFitGeometry(plan.Boundary, plan.Entrance.Point, plan.Facades);
                    if (variation % 2 == 1)
                    {
                        geometry.MirrorYz();
                    }
                    // The mirror comes before the turn, which is the order the stored variation
                    // number assumes.
                    geometry.Rotate(Geo.origin, variation / 2);
                    FacadeOrientationTypes[new FacadeOrientation(geometry.Boundary, geometry.Facades).FacadePattern].Add((ushort)(i * 8 + variation));
                }
            }
        }
    }
}
