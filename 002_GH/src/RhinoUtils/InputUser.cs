/*
 * Collects the boundary, entrance and facade geometry a user supplies and validates it before
 * conversion. ValidateBoundary runs its tests in a fixed order and returns the first failure as
 * (false, message), or (true, "ok"). Facade and entrance tests run only when their flags are set.
 * Lengths in document units are turned into millimetres with the unit's factor before being
 * compared with the tolerances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace RhinoUtils
{
    public class InputUser
    {
        private readonly UnitSystem unitSystem;

        public InputUser(bool revit, UnitSystem unitSystem)
        {
            this.unitSystem = unitSystem;
        }

        public Curve Boundary { get; set; }
        public Point3d Entrance { get; set; } = Point3d.Unset;
        public List<Curve> EntranceCurves { get; set; } = new List<Curve>();
        public List<Curve> Facades { get; set; } = new List<Curve>();

        public Tuple<bool, string> ValidateBoundary(bool checkFacades, bool checkEntrance)
        {
            double millimeters = Settings.rhinoScaleFactors[unitSystem];
            if (Boundary == null)
            {
                return Tuple.Create(false, "No boundary.");
            }
            if (!Boundary.IsClosed)
            {
                return Tuple.Create(false, "Boundary should be a closed curve.");
            }
            Polyline vertices = Boundary.Vertices();
            // A Z spread above 1 mm fails: in meters, vertices at Z 0 and 0.002 give 2 mm.
            if ((vertices.Max(v => v.Z) - vertices.Min(v => v.Z)) * millimeters > 1)
            {
                return Tuple.Create(false, "Boundary should be planar and parallel to the XY plane.");
            }
            AreaMassProperties area = AreaMassProperties.Compute(Boundary);
            // The minimum area is 1e4 mm², a 100 by 100 mm square: in meters, 0.1 by 0.1 gives
            // 0.01 × 1e6 = 1e4, which passes. Compute gives null when Rhino cannot find an area.
            if (area == null || area.Area * millimeters * millimeters < 1e4)
            {
                return Tuple.Create(false, "Curve has no area, try a different curve which has an area.");
            }
            if (checkFacades && Facades.Any(f => f.Vertices().Any(v => Boundary.CPDistance(v) * millimeters > 10)))
            {
                return Tuple.Create(false, "Facade curve(s) should lie on the boundary curve.");
            }
            if (checkEntrance && !Entrance.IsValid && EntranceCurves.Count == 0)
            {
                return Tuple.Create(false, "No entrance.");
            }
            if (checkEntrance && Entrance.IsValid && Boundary.CPDistance(Entrance) * millimeters > 10)
            {
                return Tuple.Create(false, "The entrance should lie on the boundary.");
            }
            return Tuple.Create(true, "ok");
        }
    }
}
