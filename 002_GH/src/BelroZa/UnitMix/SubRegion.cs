/*
 * A sub-region outline with its facade and entrance curves; its area is computed once, from the
 * boundary passed in.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace BelroZa.UnitMix;

internal class SubRegion {

    internal Curve Boundary { get; set; }
    internal List<Curve> Facade { get; set; }
    internal List<Curve> Entrance { get; set; }
    internal double Area { get; private set; }

    public SubRegion(Curve boundary, List<Curve> facade, List<Curve> entrance) {
        Boundary = boundary;
        Facade = facade;
        Entrance = entrance;
        // Area is not recomputed if Boundary is replaced later.
        Area = AreaMassProperties.Compute(boundary)!.Area;
    }
}
