/*
 * Builds preview geometry for a plan's furniture by turning each furniture point into an in-memory
 * reference to a 2D block definition in the active Rhino document. The entry points split doors
 * from other furniture using the doors list in Settings.Furniture, and the furniture variant can
 * also return each geometry paired with its plan point. Every call first tries to add block
 * definitions to the active document, then looks each one up by name. Entries whose definition is
 * not found are skipped, as are other-furniture entries without a two-dimensional library block. A
 * missing plan, missing furniture points or no active document yields an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoUtils;
using Yolo;
using Yolo.Drawing;
using Yolo.Furnishing;
using Yolo.Furnishing.Entities.Block;

namespace BelroZa
{
    internal static class BlockInstancePreviewGeometry
    {
        /// <summary>
        /// Used both to build block names and to create definitions, so the name lookups match the
        /// definitions that were added.
        /// </summary>
        private const string Dimensions = "2D";

        internal static IEnumerable<GeometryBase> DoorBlockInstances(RhinoPlan2DGH plan)
        {
            return BlockInstances(plan, furnitureType => Settings.Furniture.doors.Contains(furnitureType));
        }

        internal static IEnumerable<GeometryBase> FurnitureBlockInstances(RhinoPlan2DGH plan)
        {
            return FurnitureBlockInstancePlacements(plan)
                .Select(placement => placement.Item2);
        }

        /// <summary>
        /// Item1 is the furniture's point from the plan and Item2 is its block reference geometry.
        /// </summary>
        internal static IEnumerable<Tuple<Point3d, GeometryBase>> FurnitureBlockInstancePlacements(RhinoPlan2DGH plan)
        {
            return BlockInstancePlacements(plan, furnitureType => !Settings.Furniture.doors.Contains(furnitureType));
        }

        private static IEnumerable<GeometryBase> BlockInstances(
            RhinoPlan2DGH plan,
            Func<FurnitureType, bool> include)
        {
            return BlockInstancePlacements(plan, include)
                .Select(placement => placement.Item2);
        }

        private static IEnumerable<Tuple<Point3d, GeometryBase>> BlockInstancePlacements(
            RhinoPlan2DGH plan,
            Func<FurnitureType, bool> include)
        {
            if (plan?.FurniturePoints == null)
            {
                return Enumerable.Empty<Tuple<Point3d, GeometryBase>>();
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return Enumerable.Empty<Tuple<Point3d, GeometryBase>>();
            }

            if (doc != null)
            {
                // Runs on every call before any lookup, so the lookups can find definitions that
                // were missing until now.
                TryEnsureBlockDefinitions(doc);
            }

            List<Tuple<Point3d, GeometryBase>> instances = new List<Tuple<Point3d, GeometryBase>>();

            foreach (Tuple<Point3d, FurnitureType, BlockIdentifier, Transform, ObjectAttributes> furniture in plan.FurniturePoints)
            {
                FurnitureType furnitureType = furniture.Item2;
                BlockIdentifier identifier = furniture.Item3;

                // The include filter runs first. Other-furniture entries then also need a 2D
                // external block.
                if (!include(furnitureType) || !CanUseBlockDefinition(furnitureType, identifier))
                {
                    continue;
                }

                string definitionName = Block.BlockName(furnitureType, identifier, Dimensions);
                if (TryFindBlockDefinition(doc, definitionName, out Guid definitionId))
                {
                    // The transform stored with the furniture places the definition. The reference
                    // is built here only and is not added to the document.
                    InstanceReferenceGeometry blockInstance = new InstanceReferenceGeometry(definitionId, furniture.Item4);
                    instances.Add(Tuple.Create(furniture.Item1, (GeometryBase)blockInstance));
                }
            }

            // The list is built eagerly, so the document is queried when this method is called
            // rather than when the result is enumerated.
            return instances;
        }

        private static void TryEnsureBlockDefinitions(RhinoDoc doc)
        {
            try
            {
                // Any exception is swallowed, and the later lookups then find only definitions
                // that already exist in the document.
                Block.AddBlockDefinitions(doc, Dimensions, doc.ModelUnitSystem);
            }
            catch
            {
            }
        }

        private static bool TryFindBlockDefinition(RhinoDoc doc, string definitionName, out Guid definitionId)
        {
            definitionId = Guid.Empty;
            InstanceDefinition definition = doc.InstanceDefinitions.Find(definitionName);
            if (definition == null)
            {
                return false;
            }

            definitionId = definition.Id;
            // A definition with an empty id is treated as not found.
            return definitionId != Guid.Empty;
        }

        private static bool CanUseBlockDefinition(FurnitureType furnitureType, BlockIdentifier identifier)
        {
            // Types other than Other_Furniture are always allowed. Other_Furniture needs the first
            // library definition whose identifier equals this one, and that definition must be
            // flagged TwoDimensional.
            if (furnitureType != FurnitureType.Other_Furniture)
            {
                return true;
            }

            if (identifier == null || ExternalFurnitureLibrary.Definitions == null)
            {
                return false;
            }

            BlockDefinition definition = ExternalFurnitureLibrary.Definitions
                .FirstOrDefault(block => identifier.Equals(block.BlockIdentifier));

            return definition != null && definition.BlockIdentifier.TwoDimensional;
        }
    }
}
