/*
 * Carries one branch's validated boundary curve, entrance geometry and facade curves; the
 * parameterless form leaves all three null.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace BelroZa
{
    internal class InputGeometry
    {
        internal Curve Boundary { get; set; }
        internal IList<GeometryBase> Entrances { get; set; }
        internal IList<Curve> Facades { get; set; }

        public InputGeometry() { }

        public InputGeometry(Curve boundary, IList<GeometryBase> entrances, IList<Curve> facades)
        {
            Boundary = boundary;
            Entrances = entrances;
            Facades = facades;
        }
    }
}
