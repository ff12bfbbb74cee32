/*
 * Keeps its own copy of a plan's boundary, entrance and facade polylines and transforms them in
 * place, so one plan can be tried mirrored, turned, scaled and shifted. The constructor calls
 * DeepCopy on each input, and DeepCopy here runs back through that constructor. MirrorYz, Rotate,
 * Scale and Translate each pass one point function to Map, which hands the boundary, the facades
 * and the entrance to PointMap.Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;

namespace Yolo.PlanLibrary
{
    // The parts of a library plan that its fit score needs.
    public class LibraryPlanFitGeometry
    {
        public PFPolygon Boundary { get; }

        public PFPoint Entrance { get; }

        public List<PFPolyline> Facades { get; }

        public LibraryPlanFitGeometry(PFPolygon boundary, PFPoint entrance) : this(boundary, entrance, new List<PFPolyline>())
        {
        }

        public LibraryPlanFitGeometry(PFPolygon boundary, PFPoint entrance, IEnumerable<PFPolyline> facades)
        {
            Boundary = boundary.DeepCopy();
            Entrance = entrance.DeepCopy();
            Facades = facades.Select(f => f.DeepCopy()).ToList();
        }

        public LibraryPlanFitGeometry DeepCopy()
        {
            return new LibraryPlanFitGeometry(Boundary, Entrance, Facades);
        }

        private void Map(Func<IntPoint, IntPoint> map)
        {
            // The boundary and facades change vertex by vertex inside their Points lists; the
            // entrance is a single PFPoint, so it goes in the separate point list and is written
            // back through X and Y.
            PointMap.Apply(new PFMultiPoint[] { Boundary }.Concat(Facades), new[] { Entrance }, map);
        }

        public void MirrorYz()
        {
            // This negates x about the line x = 0, not about the boundary's own centre, so the
            // shape usually moves as well as flips.
            Map(p => new IntPoint(-p.X, p.Y));
        }

        /// <param name="quarterTurns">counter-clockwise quarter turns</param>
        public void Rotate(IntPoint anchor, int quarterTurns)
        {
            Map(p => PointMap.QuarterTurn(p, anchor, quarterTurns));
        }

        public void Scale(IntPoint anchor, Tuple<double, double> scaler)
        {
            Map(p => PointMap.Scale(p, anchor, scaler.Item1, scaler.Item2));
        }

        public void Translate(IntPoint vector)
        {
            Map(p => new IntPoint(p.X + vector.X, p.Y + vector.Y));
        }
    }
}
