/*
 * Builds a 10 x 8 m plan from room outlines through ParseInput. It checks wall classification,
 * tiling validation, door and furniture placement, the drawing, copying under rotation and
 * dimensional filtering. Parse returns the parsed geometry. Complete adds CompletePlan and then
 * the drawing, and most tests start from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using Xunit;
using Yolo;
using Yolo.Entities;
using Yolo.PlanFiltering;

namespace BelroZa.Tests
{
    public class PlanTests
    {
        private static PFPolygon Poly(params long[] xy) =>
            new PFPolygon(Enumerable.Range(0, xy.Length / 2).Select(i => new IntPoint(xy[2 * i], xy[2 * i + 1])));

        private static PFPolyline Line(long x0, long y0, long x1, long y1) =>
            new PFPolyline(new[] { new IntPoint(x0, y0), new IntPoint(x1, y1) });

        // 10 x 8 m: Living (L-shaped, entrance at the bottom), two Beds and a Bath at the top; facades bottom and top.
        private static Plan Parse(PFPolygon bed2 = null)
        {
            var rooms = new List<PFPolygon>
            {
                Poly(0, 0, 10000, 0, 10000, 4000, 8000, 4000, 8000, 5000, 0, 5000),
                Poly(0, 5000, 4000, 5000, 4000, 8000, 0, 8000),
                bed2 ?? Poly(4000, 5000, 8000, 5000, 8000, 8000, 4000, 8000),
                Poly(8000, 4000, 10000, 4000, 10000, 8000, 8000, 8000),
            };
            // The entrance is given 30 below the bottom edge; the first test shows it ends at
            // (5000, 0) on the boundary. The facades are the bottom and top edges, and the second
            // list is left empty.
            var parser = new ParseInput(Poly(0, 0, 10000, 0, 10000, 8000, 0, 8000), new List<PFPolyline>(),
                new List<PFPolyline> { Line(0, 0, 10000, 0), Line(0, 8000, 10000, 8000) }, new IntPoint(5000, -30));
            // Functions pair with rooms by position: Living, Bed, Bed, Bath.
            return parser.MakePlanGeometry(false, new List<string> { "Living", "Bed", "Bed", "Bath" }, rooms);
        }

        private static Plan Complete()
        {
            var plan = Parse();
            ParseInput.CompletePlan(plan, false);
            plan.MakeDrawing();
            return plan;
        }

        private static double Sum(IEnumerable<PFLine> lines) => lines.Sum(l => l.Length());

        [Fact]
        public void RoomWallsAreClassifiedAndRoomsMustTileTheBoundary()
        {
            var plan = Parse();
            Assert.True(plan.Meta.ParsedInputToRoomsCorrectly);
            var living = plan.Rooms[0];
            // Living's boundary edges are the bottom (10000, facade), the right side up to 4000
            // and the left side up to 5000. The last two make up the 9000 of back wall.
            Assert.Equal(10000, Sum(living.Facade));
            Assert.Equal(9000, Sum(living.BackWall));
            Assert.Equal(4, living.InternalWall.Count);
            // The internal walls are 2000 + 1000 + 8000 = 11000. The top edge is split at x = 4000
            // where the two beds meet, giving 4 segments.
            Assert.Equal(11000, Sum(living.InternalWall));
            var bed = plan.Rooms[1];
            Assert.Equal((4000, 3000, 7000), (Sum(bed.Facade), Sum(bed.BackWall), Sum(bed.InternalWall)));
            Assert.Empty(plan.Rooms.SelectMany(r => r.NonRoomWall));
            // The segments are 4000, 4000, 2000 and 1000 around Living, plus 3000 each at x = 4000
            // and x = 8000 above y = 5000.
            Assert.Equal(6, plan.InteriorWall.Count);
            Assert.Equal(17000, Sum(plan.InteriorWall));
            Assert.Equal(new PFPoint(5000, 0).ToIntPoint(), plan.Entrance.Point.ToIntPoint());

            // The narrower second bed leaves a gap and the wider one overlaps the bath, so neither
            // tiles the boundary.
            Assert.False(Parse(Poly(4000, 5000, 7500, 5000, 7500, 8000, 4000, 8000)).Meta.ParsedInputToRoomsCorrectly);
            Assert.False(Parse(Poly(4000, 5000, 8500, 5000, 8500, 8000, 4000, 8000)).Meta.ParsedInputToRoomsCorrectly);
        }

        [Fact]
        public void DoorsGoToLivingAndTheEntranceRoomGetsTheFrontDoor()
        {
            var plan = Complete();
            Assert.Same(plan.Entrance.Point, plan.Rooms[0].Entrance.Point);
            // Each bed's door sits at the middle of its 4000 wall shared with Living.
            Assert.Equal(new IntPoint(2000, 5000), plan.Rooms[1].Entrance.Point.ToIntPoint());
            Assert.Equal(new IntPoint(6000, 5000), plan.Rooms[2].Entrance.Point.ToIntPoint());
            // The bath touches Living below y = 5000 and the second bed above it. All door options
            // stay at or below 5000, so none opens into the bedroom.
            Assert.All(plan.Rooms[3].DoorDesigner.DoorOptions, d => Assert.True(d.Line.Start().Y <= 5000 && d.Line.End().Y <= 5000));
            Assert.Contains(plan.Rooms[1].FurnitureDesigner.FurnitureOptions[0].Points, p => p.Type == Yolo.Furnishing.FurnitureType.Bed);
            Assert.Single(plan.Rooms[3].FurnitureDesigner.FurnitureOptions[0].Corners);

            var closet = new ParseInput(Poly(0, 0, 4000, 0, 4000, 3000, 0, 3000), new List<PFPolyline>(), new List<PFPolyline>(), new IntPoint(2000, 0))
                .MakePlanGeometry(false, new List<string> { "Storage", "Living" },
                    new List<PFPolygon> { Poly(0, 2200, 800, 2200, 800, 3000, 0, 3000), Poly(0, 0, 4000, 0, 4000, 3000, 800, 3000, 800, 2200, 0, 2200) });
            Assert.True(closet.Meta.ParsedInputToRoomsCorrectly);
            // The closet parses correctly, but completing it throws, with a message naming
            // Storage.
            var error = Assert.Throws<InvalidOperationException>(() => ParseInput.CompletePlan(closet, false));
            Assert.Contains("Storage", error.Message);
        }

        [Fact]
        public void DrawingWallsAreOpenedAtDoors()
        {
            var drawing = Complete().Drawing;
            bool Wall(List<PFPolygon> walls, long x, long y) => walls.Any(w => w.Contains(new IntPoint(x, y)));
            Assert.True(Wall(drawing.InteriorWalls, 1000, 5000));
            // (2000, 5000) is where the first bed's door is, so the wall is opened there, while
            // (1000, 5000) is still wall.
            Assert.False(Wall(drawing.InteriorWalls, 2000, 5000));
            Assert.True(Wall(drawing.ExteriorWalls, 2000, 100));
            // The front door opens the exterior wall at (5000, 0). (5000, 4000) lies inside, away
            // from any exterior wall.
            Assert.False(Wall(drawing.ExteriorWalls, 5000, 100));
            Assert.False(Wall(drawing.ExteriorWalls, 5000, 4000));
            Assert.Equal(8, drawing.Doors.Count);
            Assert.Equal(5, drawing.Glass.Count);
            Assert.DoesNotContain(drawing.Glass, g => g.Distance(new PFPoint(5000, 100)) < 300);
            // Three interior doors (two beds and the bath) plus the entrance door make 4.
            Assert.Equal(4, drawing.FurniturePoints.Count(p => p.Type is Yolo.Furnishing.FurnitureType.InteriorDoor or Yolo.Furnishing.FurnitureType.EntranceDoor));
        }

        [Fact]
        public void ACopyTurnsWithoutTouchingTheOriginal()
        {
            var plan = Complete();
            var copy = plan.Copy();
            copy.Rotate(new IntPoint(0, 0), Math.PI / 2);
            Assert.Equal(new IntPoint(5000, 0), plan.Entrance.Point.ToIntPoint());
            // A quarter turn about the origin takes (5000, 0) to (0, 5000) and the bed door (2000,
            // 5000) to (-5000, 2000).
            Assert.Equal(new IntPoint(0, 5000), copy.Entrance.Point.ToIntPoint());
            // The copy keeps the plan and its Living room sharing one entrance point object.
            Assert.Same(copy.Entrance.Point, copy.Rooms[0].Entrance.Point);
            Assert.Equal(new IntPoint(-5000, 2000), copy.Rooms[1].Entrance.Point.ToIntPoint());
            Assert.Equal(new IntPoint(2000, 5000), plan.Rooms[1].Entrance.Point.ToIntPoint());
            Assert.Equal(plan.Drawing.InteriorWalls[0].Area(), copy.Drawing.InteriorWalls[0].Area(), 0);
            // The drawing is copied with the plan: the wall turns but keeps its area, and the
            // original's points stay put.
            Assert.NotEqual(plan.Drawing.InteriorWalls[0].Points[0], copy.Drawing.InteriorWalls[0].Points[0]);
            Assert.Equal(10000, plan.Boundary.Points[1].X);
        }

        [Fact]
        public void DimensionalFilterMatchesTrimmedLowerCaseFunctionsInSquareMetresAndMillimetres()
        {
            var plans = new List<Plan> { Complete() };
            // Bedrooms are 4 x 3 m; inside the walls (200 mm exterior, 100 mm interior) 3.85-3.9 x 2.85 m, 10.97-11.12 m².
            Assert.Single(DimensionalFilter.Apply(plans, new[] { new DimensionalFilter("  BED ", 10, 11.5, 2800) }));
            // A minimum of 11.2 m² is above the bedrooms' largest 11.12 m², so the plan is
            // dropped.
            Assert.Empty(DimensionalFilter.Apply(plans, new[] { new DimensionalFilter("Bed", 11.2, null, null) }));
            var results = new[] { new Planning.Result(plans, "Successful") };
            DimensionalFilterResultFilter.Apply(results, new[] { new DimensionalFilter("Bed", 11.2, null, null) });
            Assert.Equal("All plans were filtered out by dimensional filters.", results[0].Feedback);
            // Taking the last value as a minimum side, 2900 mm is more than the 2850 mm side, so
            // no plan passes.
            Assert.Empty(DimensionalFilter.Apply(plans, new[] { new DimensionalFilter("bed", null, null, 2900) }));
            // The plan has no WC, and a filter naming a function that no room has leaves the plan
            // in.
            Assert.Single(DimensionalFilter.Apply(plans, new[] { new DimensionalFilter("wc", 100, null, null) }));
        }
    }
}
