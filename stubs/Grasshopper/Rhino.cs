// Stand-in for Rhino (RhinoCommon document, units, instance definitions): a plain stand-in of the host program, not a rebuild of it.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem : byte
    {
        None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14,
        Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20,
        PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255
    }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 1e-12;
        public const double UnsetValue = -1.23432101234321e+308;
        public const double DefaultDistanceToleranceMillimeters = 0.01;
        public const double DefaultAngleTolerance = Math.PI / 180;
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public UnitSystem ModelUnitSystem { get; set; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();

        public static RhinoDoc Create(UnitSystem units)
        {
            ActiveDoc = new RhinoDoc { ModelUnitSystem = units };
            return ActiveDoc;
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        InstanceReference = 4096
    }

    /// <summary>
    /// Empty in this stub, whereas RhinoCommon's ObjectAttributes carries properties such as an
    /// object's layer index, name and color.
    /// </summary>
    public class ObjectAttributes
    {
    }

    public class InstanceDefinition
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; internal set; }
        public GeometryBase[] Geometry { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class InstanceDefinitionTable
    {
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry)
        {
            if (Find(name) != null)
            {
                return -1;
            }
            // The description argument is dropped here, while RhinoCommon keeps it as the
            // definition's Description.
            definitions.Add(new InstanceDefinition { Name = name, Geometry = geometry.ToArray() });
            return definitions.Count - 1;
        }

        public InstanceDefinition FindId(Guid id) => definitions.FirstOrDefault(d => d.Id == id);

        public InstanceDefinition Find(string instanceDefinitionName)
        {
            return definitions.FirstOrDefault(d => string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace GH_IO.Serialization
{
    // Only imported by the plug-in (GHPlan.cs); a namespace needs a type to exist in metadata.
    public interface GH_IWriter
    {
    }
}
