/*
 * Groups the integer boundary, entrance points, entrance lines and facades. The constructor copies
 * each sequence into a new list, but the boundary and the element objects stay shared with the
 * caller, so mutating one, such as a PFPoint, shows on both sides.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry;

namespace Planning
{
    // The Fit input in integer millimetres.
    public class InputGeometry
    {
        public PFPolygon Boundary { get; }

        public List<PFPoint> EntrancePoints { get; }

        public List<PFLine> EntranceLines { get; }

        public List<PFPolyline> Facades { get; }

        public InputGeometry(PFPolygon boundary, IEnumerable<PFPoint> entrancePoints, IEnumerable<PFLine> entranceLines, IEnumerable<PFPolyline> facades)
        {
            Boundary = boundary;
            EntrancePoints = entrancePoints.ToList();
            EntranceLines = entranceLines.ToList();
            Facades = facades.ToList();
        }
    }
}
