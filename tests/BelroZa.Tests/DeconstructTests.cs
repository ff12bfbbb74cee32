/*
 * Checks the components that split a plan and a room into Rhino geometry, on one fixed 10 x 8 m
 * plan. MakePlan creates a RhinoDoc in meters, builds the plan from four room rectangles with
 * ParseInput, completes and draws it, sets its fit score and converts it with
 * Fit.RhinoPlanToGHPlan. Each test calls Host.Activate first, runs DeconstructPlanComponent on
 * that value through Host.Run and reads outputs by index with Host.Out. The room test then feeds
 * each room from output 7 to DeconstructRoomComponent. Both tests end by giving a component a
 * plain string and expecting an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroZa.Components;
using ClipperLib;
using Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using RhinoUtils;
using Xunit;
using Yolo;
using Yolo.Entities;
using Yolo.Furnishing;

namespace BelroZa.Tests
{
    public class DeconstructTests
    {
        /// <summary>
        /// Corners go bottom-left, bottom-right, top-right, top-left, which is counter-clockwise
        /// with Y up.
        /// </summary>
        private static PFPolygon Rect(long x0, long y0, long x1, long y1) =>
            new PFPolygon(new[] { new IntPoint(x0, y0), new IntPoint(x1, y0), new IntPoint(x1, y1), new IntPoint(x0, y1) });

        /// <summary>
        /// Integer plan coordinates are divided by 1000 to match the document made in meters, e.g.
        /// the entrance (5000, 0) becomes (5, 0, 0).
        /// </summary>
        private static Point3d M(IntPoint p) => new Point3d(p.X / 1000.0, p.Y / 1000.0, 0);

        /// <summary>
        /// Only a strict Inside counts; a point within 1e-6 of the curve is Coincident and gives
        /// false.
        /// </summary>
        private static bool In(Curve c, Point3d p) => c.Contains(p, Plane.WorldXY, 1e-6) == PointContainment.Inside;

        // 10 x 8 m: Living at the front with the entrance, Bed, Bath, Bed at the back; facades south and east.
        private static (Plan Plan, object GHPlan) MakePlan()
        {
            // Replaces RhinoDoc.ActiveDoc with a new document, so its instance definition table
            // starts empty and the bed block found later comes from this run.
            RhinoDoc.Create(UnitSystem.Meters);
            var facades = new List<PFPolyline>
            {
                new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(10000, 0) }),
                new PFPolyline(new[] { new IntPoint(10000, 0), new IntPoint(10000, 8000) }),
            };
            // The rectangles pair up with the function names in order: Living 10 x 4 m across the
            // front, then Bed 4 m, Bath 2 m and Bed 4 m wide along the back, 40 + 16 + 8 + 16 = 80
            // m², the whole boundary. The entrance (5000, 0) is the middle of the south facade.
            Plan plan = new ParseInput(Rect(0, 0, 10000, 8000), new List<PFPolyline>(), facades, new IntPoint(5000, 0)).MakePlanGeometry(false,
                new List<string> { "Living", "Bed", "Bath", "Bed" },
                new List<PFPolygon> { Rect(0, 0, 10000, 4000), Rect(0, 4000, 4000, 8000), Rect(4000, 4000, 6000, 8000), Rect(6000, 4000, 10000, 8000) });
            ParseInput.CompletePlan(plan, false);
            plan.MakeDrawing();
            // Set by hand so that output 6 can be checked against exactly 0.75.
            plan.Meta.FitScore = 0.75;
            var conversion = new Conversion(UnitSystem.Meters, null);
            return (plan, Fit.RhinoPlanToGHPlan(Tuple.Create(new RhinoPlan2DGH(plan, plan.Drawing, conversion), plan.Drawing), new GH_Path(0)));
        }

        [Fact]
        public void DeconstructPlanGivesDrawingInDocumentUnitsAndBlocks()
        {
            Host.Activate();
            var (plan, ghPlan) = MakePlan();
            var c = Host.Run(new DeconstructPlanComponent(), ghPlan);
            List<Curve> Curves(int i) => Host.Out(c, i).Cast<Curve>().ToList();
            var walls = Curves(0).Concat(Curves(1)).ToList();
            Assert.NotEmpty(Curves(0));
            Assert.NotEmpty(Curves(1));
            // a little into the wall from each door's point: inside a wall unless the wall is opened there
            var doorPoints = plan.Drawing.FurniturePoints.Where(f => Settings.Furniture.doors.Contains(f.Type))
                .Select(f => M(f.Point.ToIntPoint()) + new Vector3d(-Math.Sin(f.Rotation), Math.Cos(f.Rotation), 0) * 0.02).ToList();
            // Four doors are expected; each offset is 0.02 m along (-sin r, cos r), so rotation 0
            // moves a door point by (0, 0.02) and a quarter turn by (-0.02, 0).
            Assert.Equal(4, doorPoints.Count);
            Assert.All(doorPoints, p => Assert.DoesNotContain(walls, w => In(w, p)));
            Assert.Equal(8, Curves(2).Count);
            Assert.NotEmpty(Curves(4));
            var glass = Curves(3);
            // Glass must reach the east facade above y = 4, and every glass curve must start
            // within 0.4 m of the south edge (y < 0.4) or the east edge (x > 9.6), the two facades
            // given to MakePlan.
            Assert.Contains(glass, g => g.PointAtStart.X > 9.6 && g.PointAtStart.Y > 4);
            Assert.All(glass, g => Assert.True(g.PointAtStart.Y < 0.4 || g.PointAtStart.X > 9.6));
            Assert.Equal(0.75, (double)Host.Out(c, 6).Single());
            var rooms = Host.Out(c, 7).Cast<GHRoom>().ToList();
            Assert.Equal(new[] { "Living", "Bed", "Bath", "Bed" }, rooms.Select(r => r.Function));
            // Each room must hold the bounding-box center of at least one curve from output 5.
            Assert.All(rooms, r => Assert.Contains(Curves(5), f => In(r.Curve, f.GetBoundingBox(true).Center)));
            Assert.Equal(4, Host.Out(c, 8).Count);
            // Output 8 has 4 items and output 9 has one for every furniture point but 4.
            Assert.Equal(plan.Drawing.FurniturePoints.Count - 4, Host.Out(c, 9).Count);
            // Looked up in the active document after the run; the bed block's single curve must
            // measure 1.6 by 2.0 in meters, to six decimals.
            var bed = RhinoDoc.ActiveDoc.InstanceDefinitions.Find("TorbeFen_" + FurnitureType.Bed + "_2D");
            var box = ((Curve)bed.Geometry.Single()).GetBoundingBox(true);
            Assert.Equal(1.6, box.Max.X - box.Min.X, 6);
            Assert.Equal(2.0, box.Max.Y - box.Min.Y, 6);
            // Runs the same component instance again, with a string instead of a plan.
            Host.Run(c, "not a plan");
            Assert.Contains("Plan is not valid", c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void DeconstructRoomGivesBoundariesFunctionAndItsFurniture()
        {
            Host.Activate();
            var (_, ghPlan) = MakePlan();
            var rooms = Host.Out(Host.Run(new DeconstructPlanComponent(), ghPlan), 7);
            foreach (GHRoom room in rooms)
            {
                var c = Host.Run(new DeconstructRoomComponent(), room);
                var boundary = (Curve)Host.Out(c, 0).Single();
                var interior = (Curve)Host.Out(c, 1).Single();
                // The same reference, not only equal geometry.
                Assert.Same(room.Curve, boundary);
                double outer = AreaMassProperties.Compute(boundary).Area, inner = AreaMassProperties.Compute(interior).Area;
                // E.g. the 2 x 4 m Bath (8 m²) needs an interior between 6.4 and 7.9 m².
                Assert.InRange(inner, outer * 0.8, outer - 0.1);
                Assert.True(In(boundary, interior.PointAtStart));
                Assert.Equal(room.Function, Host.Out(c, 2).Single());
                var blocks = Host.Out(c, 3).Cast<InstanceReferenceGeometry>().ToList();
                Assert.NotEmpty(blocks);
                // Each block's insertion point, found by applying its transform to the origin,
                // must lie strictly inside the room.
                Assert.All(blocks, b => Assert.True(In(boundary, b.Xform * Point3d.Origin)));
            }
            var empty = Host.Run(new DeconstructRoomComponent(), "not a room");
            Assert.Contains("Room is not valid", empty.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
    }
}
