/*
 * Registers furniture footprints as Rhino block definitions. BlockName builds a name from the type
 * and the dimensions text. AddBlockDefinitions adds a definition under that name only when the
 * document lacks one, so repeated calls add only missing definitions and never replace existing
 * ones.
 */
using System;
using Geometry;
using Rhino;
using Rhino.Geometry;
using Yolo.Furnishing;
using Yolo.Furnishing.Entities;
using Yolo.Furnishing.Entities.Block;

namespace RhinoUtils
{
    public static class Block
    {
        public static string BlockName(FurnitureType type, BlockIdentifier identifier, string dimensions)
        {
            return "TorbeFen_" + type + "_" + dimensions;
        }

        // one definition per furniture type: its footprint at the origin, unrotated, in document units
        public static void AddBlockDefinitions(RhinoDoc doc, string dimensions, UnitSystem unitSystem)
        {
            Conversion conversion = new Conversion(unitSystem, null);
            foreach (FurnitureType type in Enum.GetValues<FurnitureType>())
            {
                string name = BlockName(type, new BlockIdentifier(type, true), dimensions);
                if (doc.InstanceDefinitions.Find(name) == null)
                {
                    // ToCurve turns the millimetre outline into document units and closes it: in
                    // meters, 600 mm becomes 0.6.
                    Curve outline = conversion.ToCurve(new FurniturePoint(type, new PFPoint(0, 0), 0).Outline().Points, true);
                    doc.InstanceDefinitions.Add(name, type.ToString(), Point3d.Origin, new GeometryBase[] { outline });
                }
            }
        }
    }
}
