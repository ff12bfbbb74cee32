/*
 * A library floor plan holding a boundary, walls, facades, room polygons, an entrance item and
 * metadata. Mirror, rotate, scale and translate each build a point mapping and pass it to
 * PointMap.Apply along with the plan's geometries. The entrance is moved through its point and,
 * for rotation, its angle. DeepCopy gives a separate plan that can be transformed without touching
 * the library's instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using Yolo.Furnishing.Entities;
using Yolo.PlanLibrary;
using Yolo.PlanLibrary.Meta;

namespace Yolo.Library
{
    public class LibraryFloorplan
    {
        public PFPolygon Boundary { get; set; }

        public List<PFPolyline> InternalWalls { get; set; } = new List<PFPolyline>();

        public List<PFPolyline> Facades { get; set; } = new List<PFPolyline>();

        public List<RoomBase> Rooms { get; set; } = new List<RoomBase>();

        public FurniturePoint Entrance { get; set; }

        public FloorplanMeta Meta { get; set; } = new FloorplanMeta();

        public IEnumerable<RoomBase> AllRooms()
        {
            return Rooms;
        }

        public LibraryFloorplan DeepCopy()
        {
            // Rooms come back as plain RoomBase objects holding only a copied boundary and the
            // function. Of the metadata, only Country, External and Custom are carried over.
            return new LibraryFloorplan
            {
                Boundary = Boundary.DeepCopy(),
                InternalWalls = InternalWalls.Select(w => w.DeepCopy()).ToList(),
                Facades = Facades.Select(f => f.DeepCopy()).ToList(),
                Rooms = Rooms.Select(r => new RoomBase(r.Boundary.DeepCopy(), r.RoomFunction)).ToList(),
                Entrance = Entrance.Copy(),
                Meta = new FloorplanMeta { Country = Meta.Country, External = Meta.External, Custom = Meta.Custom }
            };
        }

        private IEnumerable<PFMultiPoint> Geometries()
        {
            // The entrance is not listed here; each transform handles it on its own.
            return new PFMultiPoint[] { Boundary }.Concat(InternalWalls).Concat(Facades).Concat(Rooms.Select(r => r.Boundary));
        }

        public void MirrorYz()
        {
            // x becomes -x. The entrance point is left out of the point list because
            // Entrance.MirrorYZ moves it itself, negates its rotation and toggles Mirrored.
            PointMap.Apply(Geometries(), new PFPoint[0], p => new IntPoint(-p.X, p.Y));
            Entrance.MirrorYZ();
        }

        /// <param name="quarterTurns">counter-clockwise quarter turns</param>
        public void Rotate(IntPoint anchor, int quarterTurns)
        {
            PointMap.Apply(Geometries(), new[] { Entrance.Point }, p => PointMap.QuarterTurn(p, anchor, quarterTurns));
            // Turns the entrance's facing by the same number of quarter turns, π/2 each, so it
            // keeps its angle to the rotated walls.
            Entrance.Rotation += quarterTurns * Math.PI / 2;
        }

        /// <param name="power">1 scales by scaler, -1 undoes it</param>
        public void Scale(IntPoint anchor, Tuple<double, double> scaler, int power)
        {
            // A power of -1 divides instead of multiplying: a scaler of (2, 0.5) gives factors 0.5
            // and 2. The entrance rotation is left unchanged.
            PointMap.Apply(Geometries(), new[] { Entrance.Point }, p => PointMap.Scale(p, anchor, Math.Pow(scaler.Item1, power), Math.Pow(scaler.Item2, power)));
        }

        public void Translate(IntPoint vector)
        {
            PointMap.Apply(Geometries(), new[] { Entrance.Point }, p => new IntPoint(p.X + vector.X, p.Y + vector.Y));
        }
    }
}
