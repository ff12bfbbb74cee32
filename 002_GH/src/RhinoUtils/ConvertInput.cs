/*
 * Turns the user's Rhino input into integer-millimetre geometry through one Conversion. The
 * boundary becomes a polygon without a repeated closing point, each entrance curve is split into
 * segments that become lines, and facades become polylines. The entrance points list holds the
 * explicit entrance point first, if one is set, then the midpoint of every entrance segment.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Rhino;

namespace RhinoUtils
{
    public class ConvertInput
    {
        public ConvertInput(InputUser input, UnitSystem unitSystem)
        {
            Conversion = new Conversion(unitSystem, input.Boundary);
            Boundary = new PFPolygon(Conversion.ToIntPoints(input.Boundary));
            EntranceLines = input.EntranceCurves.SelectMany(c => c.SafeDuplicateSegments())
                .Select(s => new PFLine(Conversion.RhinoPointToIntPoint(s.PointAtStart), Conversion.RhinoPointToIntPoint(s.PointAtEnd)))
                .ToList();
            EntrancePoints = new List<PFPoint>();
            // Entrance defaults to Point3d.Unset, which is invalid, so when the user gave no point
            // none is added here.
            if (input.Entrance.IsValid)
            {
                EntrancePoints.Add(new PFPoint(Conversion.RhinoPointToIntPoint(input.Entrance)));
            }
            EntrancePoints.AddRange(EntranceLines.Select(l => new PFPoint((l.Start().X + l.End().X) / 2, (l.Start().Y + l.End().Y) / 2)));
            Facades = input.Facades.Select(f => new PFPolyline(Conversion.ToIntPoints(f))).ToList();
        }

        public Conversion Conversion { get; }
        public PFPolygon Boundary { get; }
        public List<PFPoint> EntrancePoints { get; }
        public List<PFLine> EntranceLines { get; }
        public List<PFPolyline> Facades { get; }
    }
}
