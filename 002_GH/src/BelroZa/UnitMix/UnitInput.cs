/*
 * Holds one unit's boundary curve, its facade and entrance curves and its bed count, all passed to
 * the constructor and settable later.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace BelroZa.UnitMix;

internal class UnitInput {
    internal Curve Boundary { get; set; }
    internal List<Curve> Facades { get; set; }
    internal List<Curve> Entrances { get; set; }
    internal int Beds { get; set; }
    public UnitInput(Curve boundary, List<Curve> facades, List<Curve> entrances, int beds) {
        Boundary = boundary;
        Facades = facades;
        Entrances = entrances;
        Beds = beds;
    }
}
