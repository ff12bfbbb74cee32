/*
 * A straight line from a point on the entrance curve to a point on the boundary curve, with the
 * curve parameter of each end.
 */
using Rhino.Geometry;

namespace BelroZa.UnitMix;

internal class SeparationLine {
    internal double ParamEntrance { get; set; }
    internal double ParamBoundary { get; set; }
    internal Line Line { get; set; }

    public SeparationLine(double paramEntrance, double paramBoundary, Line line) {
        ParamEntrance = paramEntrance;
        ParamBoundary = paramBoundary;
        Line = line;
    }
}
