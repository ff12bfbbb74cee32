/*
 * Turns per-branch boundary, entrance and facade trees, plus matching results, into Grasshopper
 * plan objects. FitPlansBatch walks each boundary branch and runs ValidateInput on it. For valid
 * branches it converts the result's plans with MakeRhinoPlans and RhinoPlanToGHPlan, giving each
 * plan a sub-path that ends in its index. RhinoPlanToGHPlan extracts wall, door, glass, window and
 * furniture geometry, then calls RoomsWithFurniture, which assigns each furniture placement to the
 * first room whose curve contains its point. Outputs follow boundary branch order, each paired
 * with a feedback string.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using BelroZa.Components;
using RhinoUtils;
using Yolo.DrawingPlan;
using System.Collections.Generic;
using System.Linq;
using Planning;
using System;
using Rhino;
using Rhino.Geometry;

namespace BelroZa
{
    internal static class Fit
    {
        /// <summary>
        /// results is indexed by boundary branch position, so it needs at least PathCount entries;
        /// the entrance and facade trees are read at that same branch index.
        /// </summary>
        internal static Tuple<List<GHPlan>, string>[] FitPlansBatch(
            GH_Structure<GH_Curve> boundaryCurveTreeGH,
            GH_Structure<IGH_GeometricGoo> entranceTreeGH,
            GH_Structure<GH_Curve> facadeTreeGH,
            UnitSystem unitSystem,
            Result[] results)
        {
            // There is one slot per boundary branch. A slot stays null when validation passes but
            // results[i] is null, since neither branch of the code below assigns it then.
            Tuple<List<GHPlan>, string>[] outputs = new Tuple<List<GHPlan>, string>[boundaryCurveTreeGH.PathCount];

            for (int i = 0; i < boundaryCurveTreeGH.PathCount; i++)
            {
                Tuple<InputGeometry, Tuple<bool, string>> validatedInput = ValidateInput(boundaryCurveTreeGH, i, entranceTreeGH, facadeTreeGH);
                if (validatedInput.Item2.Item1)
                {
                    // Built from the unit system and the validated boundary curve, then shared by
                    // every plan of this branch.
                    Conversion conversion = new Conversion(unitSystem, validatedInput.Item1.Boundary);

                    GH_Path basePath = boundaryCurveTreeGH.Paths[i];

                    Result result = results[i];
                    if (result != null)
                    {
                    var rhinoPlans = MakeRhinoPlans(result.Plans, conversion);

                    var ghPlan = new List<GHPlan>();

                    for (int j = 0; j < rhinoPlans.Count; j++)
                    {
                        // Example: boundary path {0;2} with three plans gives the paths {0;2;0},
                        // {0;2;1} and {0;2;2}.
                        var nextLevel = basePath.AppendElement(j);
                        var thisGhPlan = RhinoPlanToGHPlan(rhinoPlans[j], nextLevel);

                        ghPlan.Add(thisGhPlan);
                    }

                    // On this path the feedback comes from the result, not from validation.
                    outputs[i] = Tuple.Create(ghPlan, results[i].Feedback);
                    }
                }
                else
                {
                    // Invalid input yields an empty plan list, with the validation message as
                    // feedback.
                    outputs[i] = Tuple.Create(new List<GHPlan>(), validatedInput.Item2.Item2);
                }
            }

            return outputs;
        }

        /// <summary>
        /// Pairs each converted plan with its source Drawing, which RhinoPlanToGHPlan later reads
        /// for furniture points.
        /// </summary>
        private static List<Tuple<RhinoPlan2DGH, Drawing>> MakeRhinoPlans(List<Yolo.Entities.Plan> plans, Conversion c)
        {
            var rhinoPlans = new List<Tuple<RhinoPlan2DGH, Drawing>>();

            foreach (Yolo.Entities.Plan p in plans)
            {
                RhinoPlan2DGH thisPlan = new RhinoPlan2DGH(p, p.Drawing, c);
                rhinoPlans.Add(Tuple.Create(thisPlan, p.Drawing));
            }
            return rhinoPlans;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure returns an empty InputGeometry with
        /// false and a message. Only a full pass returns true and "ok". Only the first item of the
        /// boundary branch is used.
        /// </summary>
        internal static Tuple<InputGeometry, Tuple<bool, string>> ValidateInput(
            GH_Structure<GH_Curve> boundaryCurveTreeGH,
            int branchIndex,
            GH_Structure<IGH_GeometricGoo> entranceTreeGH,
            GH_Structure<GH_Curve> facadeTreeGH)
        {
            var boundaryBranch = boundaryCurveTreeGH.get_Branch(branchIndex);
            if (boundaryBranch == null)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Boundary branch is null"));
            }

            if (boundaryBranch.Count == 0)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "No boundary"));
            }

            Curve boundary = GH_Convert.ToGeometryBase(boundaryBranch[0]) as Curve;
            if (boundary == null)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Boundary cannot be cast to curve"));
            }

            // Compute returns null when it cannot compute an area for the curve.
            AreaMassProperties polyCurveArea = AreaMassProperties.Compute(boundary);
            if (polyCurveArea == null)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Cannot compute area of curve, try a different curve which has an area, or is closer to the origin"));
            }
            // Areas under 0.01, in the curve's model units, count as having no area.
            if (polyCurveArea.Area < 0.01)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Curve has no area, try a different curve which has an area"));
            }

            var entrancesBranch = entranceTreeGH.get_Branch(branchIndex);
            if (entrancesBranch == null)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Entrances branch is null"));
            }

            if (entrancesBranch.Count == 0)
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "No Entrances"));
            }

            var entrances = new List<GeometryBase>();
            // Null items are skipped, but any non-null item that is neither a curve nor a point
            // fails the whole branch.
            foreach (var entrance in entrancesBranch)
            {
                if (entrance != null)
                {
                    var entranceGeometry = GH_Convert.ToGeometryBase(entrance);
                    if (entranceGeometry == null || entranceGeometry.ObjectType != Rhino.DocObjects.ObjectType.Curve && entranceGeometry.ObjectType != Rhino.DocObjects.ObjectType.Point)
                    {
                        return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Entrances cannot be cast to valid geometry (curve or point)"));
                    }
                    entrances.Add(entranceGeometry);
                }
            }
            // Reached when every entrance item was null.
            if (!entrances.Any())
            {
                return Tuple.Create(new InputGeometry(), Tuple.Create(false, "Entrances is null"));
            }

            var facades = new List<Curve>();
            // Facades are optional: an empty tree or a null branch gives an empty list, and items
            // that don't convert to curves are dropped without an error.
            if (!facadeTreeGH.IsEmpty)
            {
                var facadesBranch = facadeTreeGH.get_Branch(branchIndex);
                if (facadesBranch != null)
                {
                    foreach (var fac in facadesBranch)
                    {
                        var facadeCurve = GH_Convert.ToGeometryBase(fac) as Curve;
                        if (facadeCurve != null)
                        {
                            facades.Add(facadeCurve);
                        }
                    }
                }
            }

            InputGeometry inputGeometry = new InputGeometry(
                boundary: boundary,
                entrances: entrances,
                facades: facades
                );

            return Tuple.Create(inputGeometry, Tuple.Create(true, "ok"));
        }

        /// <summary>
        /// Item1 of each geometry tuple is the Rhino geometry. Door and furniture block instances
        /// come from BlockInstancePreviewGeometry, and furniture combines polygons with polylines
        /// built from the Drawing's furniture points.
        /// </summary>
        internal static GHPlan RhinoPlanToGHPlan(Tuple<RhinoPlan2DGH, Drawing> plan, GH_Path planPath)
        {
            IEnumerable<Curve> interiorWalls = plan.Item1.InteriorWalls.Select(wall => wall.Item1);
            IEnumerable<Curve> exteriorWalls = plan.Item1.ExteriorWalls.Select(wall => wall.Item1);

            var doors = new List<GeometryBase>();
            doors.AddRange(plan.Item1.Doors.Select(door => door.Item1));
            var doorBlockInstances = BlockInstancePreviewGeometry.DoorBlockInstances(plan.Item1).ToList();

            var glass = plan.Item1.Glass.Select(glasure => glasure.Item1);
            var windowFrames = plan.Item1.WindowFrames.Select(windowFrame => windowFrame.Item1);

            var furnitures = new List<GeometryBase>();
            furnitures.AddRange(plan.Item1.FurniturePolygons.Select(f => f.Item1));
            furnitures.AddRange(plan.Item1.FurniturePolylines(plan.Item2.FurniturePoints));
            var furniturePlacements = BlockInstancePreviewGeometry.FurnitureBlockInstancePlacements(plan.Item1).ToList();
            // Each placement pairs an insertion point with its instance geometry: the point drives
            // room assignment, and the geometry goes into the plan's block list.
            var furnitureBlockInstances = furniturePlacements
                .Select(placement => placement.Item2)
                .ToList();
            var roomsWithFurniture = RoomsWithFurniture(plan.Item1.RhinoPlanMeta.Rooms, furniturePlacements);

            GHPlan thisPlan = new GHPlan2D(planPath,
                interiorWalls: interiorWalls,
                exteriorWalls: exteriorWalls,
                doors: doors,
                doorBlockInstances: doorBlockInstances,
                glass: glass,
                windowFrames: windowFrames,
                furniture: furnitures,
                furnitureBlockInstances: furnitureBlockInstances,
                score: plan.Item1.RhinoPlanMeta.Score,
                rooms: roomsWithFurniture
                );
            return thisPlan;
        }

        /// <summary>
        /// Returns one GHRoom per input room, in the same order. Null rooms give an empty array,
        /// and null placements count as none.
        /// </summary>
        private static RhinoRoom[] RoomsWithFurniture(RhinoRoom[] rooms, IEnumerable<Tuple<Point3d, GeometryBase>> furnitureBlockInstancePlacements)
        {
            if (rooms == null)
            {
                return Array.Empty<RhinoRoom>();
            }

            var furniturePlacements = furnitureBlockInstancePlacements?.ToList() ?? new List<Tuple<Point3d, GeometryBase>>();
            // Uses the active document's absolute tolerance, but never less than ZeroTolerance,
            // and ZeroTolerance when no document is open. For example, a document tolerance of
            // 0.001 stays 0.001.
            var tolerance = Math.Max(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance, RhinoMath.ZeroTolerance);
            var furnitureByRoom = rooms.Select(_ => new List<GeometryBase>()).ToArray();

            foreach (var placement in furniturePlacements)
            {
                for (int roomIndex = 0; roomIndex < rooms.Length; roomIndex++)
                {
                    if (RoomContains(rooms[roomIndex], placement.Item1, tolerance))
                    {
                        furnitureByRoom[roomIndex].Add(placement.Item2);
                        // The break puts each placement in at most one room, the first in array
                        // order; placements outside every room are dropped.
                        break;
                    }
                }
            }

            return rooms.Select((room, roomIndex) => new GHRoom(room, furnitureByRoom[roomIndex])).ToArray();
        }

        /// <summary>
        /// Tests the point against the room curve in the world XY plane. Points on the boundary
        /// count as inside, and a null room or null curve contains nothing.
        /// </summary>
        private static bool RoomContains(RhinoRoom room, Point3d point, double tolerance)
        {
            if (room?.Curve == null)
            {
                return false;
            }

            var containment = room.Curve.Contains(point, Plane.WorldXY, tolerance);
            return containment == PointContainment.Inside || containment == PointContainment.Coincident;
        }
    }
}
