/*
 * Static lookup data shared by the Rhino-side code: the factor from each supported document unit
 * to millimetres, the units that lack one, and the furniture types that count as doors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Yolo.Furnishing;

namespace RhinoUtils
{
    public static class Settings
    {
        // millimetres per document unit
        public static readonly Dictionary<UnitSystem, double> rhinoScaleFactors = new Dictionary<UnitSystem, double>
        {
            { UnitSystem.Microns, 0.001 },
            { UnitSystem.Millimeters, 1 },
            { UnitSystem.Centimeters, 10 },
            { UnitSystem.Decimeters, 100 },
            { UnitSystem.Meters, 1000 },
            { UnitSystem.Inches, 25.4 },
            { UnitSystem.Feet, 304.8 },
            { UnitSystem.Yards, 914.4 },
        };

        /// <summary>
        /// Static initialisers run in textual order, so rhinoScaleFactors is filled before this
        /// list is built from it; for example, UnitSystem.Miles has no factor and lands here.
        /// </summary>
        public static readonly List<UnitSystem> unitSystemTypesToAvoid =
            Enum.GetValues<UnitSystem>().Where(unit => !rhinoScaleFactors.ContainsKey(unit)).ToList();

        public static class Furniture
        {
            public static readonly HashSet<FurnitureType> doors = new HashSet<FurnitureType> { FurnitureType.InteriorDoor, FurnitureType.EntranceDoor };
        }
    }
}
