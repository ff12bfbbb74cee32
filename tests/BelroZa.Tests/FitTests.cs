/*
 * Tests the plan-fitting path from several entry points: FitComponent run through Host on Rhino
 * curves, the Indexer of a Planlibrary, FacadeOrientation, the quarter-turn, mirror and scale
 * transforms of library plans, in-house plans read from a json file, FindPlansBatch over a list of
 * jobs, and Validate. The helpers build library plans and jobs in integer coordinates, where 9000
 * x 7000 has area 63e6, while the component test works on Rhino curves in meters. Some tests
 * change the static CustomSettingsPresenter.CustomSettings, which other tests also read; the
 * room-minimum test puts MinimalAreaBedroom back to 0 in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelroZa.Components;
using ClipperLib;
using Geometry;
using Geometry.Float;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Planning;
using Planning.Validation;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Yolo.Furnishing;
using Yolo.Furnishing.Entities;
using Yolo.Library;
using Yolo.PlanLibrary;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;

namespace BelroZa.Tests
{
    using InputGeometry = Planning.InputGeometry;

    public class FitTests
    {
        /// <summary>
        /// Numbers are read as x, y pairs at z = 0; an odd last number is dropped, and Curve(4.5,
        /// 0) gives a curve of one vertex.
        /// </summary>
        private static PolylineCurve Curve(params double[] xy) =>
            new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

        /// <summary>
        /// Each argument becomes its own branch i holding just that item, e.g. Tree(rect, l) gives
        /// {0: [rect], 1: [l]}.
        /// </summary>
        private static Dictionary<GH_Path, IList> Tree(params object[] branches) =>
            branches.Select((b, i) => (b, i)).ToDictionary(t => new GH_Path(t.i), t => (IList)new List<object> { t.b });

        private static PFPolygon Poly(params long[] xy) =>
            new PFPolygon(Enumerable.Range(0, xy.Length / 2).Select(i => new IntPoint(xy[2 * i], xy[2 * i + 1])));

        private static PFPolygon Rect(long x0, long y0, long x1, long y1) => Poly(x0, y0, x1, y0, x1, y1, x0, y1);

        // Living at the front (entrance mid-front, facade along the front), Bed and Bath at the back.
        private static LibraryFloorplan Lib(long w, long h, Country country = Country.USA, bool custom = false) => new LibraryFloorplan
        {
            Boundary = Rect(0, 0, w, h),
            Rooms = { new RoomBase(Rect(0, 0, w, h / 2), "Living"), new RoomBase(Rect(0, h / 2, w / 2, h), "Bed"), new RoomBase(Rect(w / 2, h / 2, w, h), "Bath") },
            Facades = { new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(w, 0) }) },
            Entrance = new FurniturePoint(FurnitureType.EntranceDoor, new PFPoint(w / 2, 0), 0),
            Meta = new FloorplanMeta { Country = country, External = true, Custom = custom }
        };

        /// <summary>
        /// One entrance at the boundary's first corner and no lines or polylines; the inner pair is
        /// (valid, message), so a refusal marks the job invalid and carries its text, otherwise the
        /// message is "ok". The float geometry repeats the boundary as Point2D values.
        /// </summary>
        private static Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string> Job(PFPolygon boundary, string refusal = null) =>
            Tuple.Create(Tuple.Create(new InputGeometry(boundary, new[] { new PFPoint(boundary.Points[0]) }, new PFLine[0], new PFPolyline[0]), Tuple.Create(refusal == null, refusal ?? "ok")),
                new InputGeometryFloat(new Polygon2D(boundary.Points.Select(p => new Point2D(p.X, p.Y))), new Point2D[0], new Line2D[0], new Polyline2D[0]), 1, -1, Country.USA, 0.0, "");

        /// <summary>
        /// Null when TryGetPolyline fails.
        /// </summary>
        private static List<Point3d> Vertices(Curve c) => c.TryGetPolyline(out Polyline p) ? p : null;

        /// <summary>
        /// Keeps the plans on output 0 whose path starts with the given branch index.
        /// </summary>
        private static List<GHPlan> Branch(GH_Component c, int branch) => Host.Out(c, 0).Cast<GHPlan>().Where(p => p.Path.Indices[0] == branch).ToList();

        [Fact]
        public void PlanFitFitsTwoBedPlansOnTheBoundaryOfEachBranchAndFollowsItsRotation()
        {
            Host.Activate();
            RhinoDoc.Create(UnitSystem.Meters);
            // Closed 9 x 7 rectangle, area 63 m².
            var rect = Curve(0, 0, 9, 0, 9, 7, 0, 7, 0, 0);
            // Closed L shape: a 10 x 5 base plus a 6 x 3 block on its left, 50 + 18 = 68 m².
            var l = Curve(20, 0, 30, 0, 30, 5, 26, 5, 26, 8, 20, 8, 20, 0);
            // Branch 0 gets a point entrance mid-front and the back edge as facade; branch 1 gets
            // an entrance segment on its bottom edge and two facades, the top of the tall part and
            // the right edge.
            var c = Host.Run(new FitComponent(), Tree(rect, l), Tree(new Point(new Point3d(4.5, 0, 0)), Curve(24, 0, 26, 0)),
                new Dictionary<GH_Path, IList> { [new GH_Path(0)] = new List<object> { Curve(0, 7, 9, 7) }, [new GH_Path(1)] = new List<object> { Curve(20, 8, 26, 8), Curve(30, 0, 30, 5) } }, 2);
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            foreach (var (boundary, branch) in new[] { (rect, 0), (l, 1) })
            {
                var plans = Branch(c, branch);
                Assert.InRange(plans.Count, 1, 3);
                double area = AreaMassProperties.Compute(boundary).Area;
                Assert.All(plans, p =>
                {
                    Assert.True(p.Score.Value > 0);
                    Assert.Equal(2, p.Rooms.Count(r => r.Function == "Bed"));
                    // E.g. for the rectangle the rooms must add up to between 56.7 and 69.3 m².
                    Assert.InRange(p.Rooms.Sum(r => AreaMassProperties.Compute(r.Curve).Area), area * 0.9, area * 1.1);
                });
                // The best plan is a library plan of this shape: its rooms tile the boundary.
                Assert.Equal(area, plans[0].Rooms.Sum(r => AreaMassProperties.Compute(r.Curve).Area), 2);
                // The 0.002 tolerance lets vertices lying on the boundary count as Coincident
                // rather than Outside.
                Assert.All(plans[0].Rooms.SelectMany(r => Vertices(r.Curve)), v => Assert.NotEqual(PointContainment.Outside, boundary.Contains(v, Plane.WorldXY, 0.002)));
            }

            // The same rectangle turned by 30° gives the same first plan turned with it.
            var turn = Transform.Rotation(Math.PI / 6, Vector3d.ZAxis, Point3d.Origin);
            // Duplicates are turned, leaving the originals as they were; the turned entrance is
            // the one vertex of Curve(4.5, 0), about (3.897, 2.25).
            var turned = new[] { rect, Curve(4.5, 0), Curve(0, 7, 9, 7) }.Select(g => { var d = g.DuplicateCurve(); d.Transform(turn); return d; }).ToArray();
            // The turned inputs go in as single items, and the result is read from branch 0.
            var r = Host.Run(new FitComponent(), turned[0], new Point(turned[1].PointAtStart), turned[2], 2);
            // The expected centroids are those of the first run turned by the same transform;
            // matching allows 0.01 and any room order.
            var expected = Branch(c, 0)[0].Rooms.Select(x => (x.Function, turn * x.Centroid)).ToList();
            var actual = Branch(r, 0)[0].Rooms.Select(x => (x.Function, x.Centroid)).ToList();
            Assert.Equal(expected.Count, actual.Count);
            Assert.All(expected, e => Assert.Contains(actual, a => a.Function == e.Function && a.Centroid.DistanceTo(e.Item2) < 0.01));
        }

        [Fact]
        public void IndexerKeysPlansByAreaSizeRoomsCountryAndFacadeVariation()
        {
            var index = new Planlibrary(new[] { Lib(9000, 7000), Lib(6400, 5600, Country.NL) }).Indexer;
            // Index entries are positions in the plan array: Lib(9000, 7000) is 0 and the NL plan
            // is 1.
            Assert.Equal(new ushort[] { 0 }, index.Areas[63000000]);
            // Keys are rounded: 6400 x 5600 = 35,840,000 is found under 36,000,000, and both 6400
            // and 5600 under 6000.
            Assert.Equal(new ushort[] { 1 }, index.Areas[36000000]);
            Assert.Equal(new ushort[] { 0 }, index.XDims[9000]);
            Assert.Equal(new ushort[] { 1 }, index.XDims[6000]);
            Assert.Equal(new ushort[] { 1 }, index.YDims[6000]);
            Assert.Equal(new ushort[] { 0, 1 }, index.Beds[1]);
            Assert.Equal(new ushort[] { 0, 1 }, index.Baths[1]);
            // Countries are keyed by the enum's byte value; a country with no plans gives an empty
            // list rather than a missing key.
            Assert.Equal(new ushort[] { 1 }, index.Countries[(byte)Country.NL]);
            Assert.Empty(index.Countries[(byte)Country.DE]);
            // Front facade: variation = quarter turns·2 + mirror; front -> right -> back -> left.
            Assert.Equal(new ushort[] { 0, 1, 8, 9 }, index.FacadeOrientationTypes[0x000F].OrderBy(v => v));
            Assert.Equal(new ushort[] { 2, 3, 10, 11 }, index.FacadeOrientationTypes[0x00F0].OrderBy(v => v));
            Assert.Equal(new ushort[] { 4, 5, 12, 13 }, index.FacadeOrientationTypes[0x0F00].OrderBy(v => v));
            // Each plan has 8 variations, so an entry is plan·8 + turns·2 + mirror: the NL plan
            // turned three times and mirrored is 8 + 6 + 1 = 15, under the left nibble 0xF000.
            Assert.Equal(new ushort[] { 6, 7, 14, 15 }, index.FacadeOrientationTypes[0xF000].OrderBy(v => v));
        }

        [Fact]
        public void FacadeOrientationGivesOpenAndClosedDomainsAndQuarterPattern()
        {
            var facades = new[] { new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(4000, 0) }), new PFPolyline(new[] { new IntPoint(8000, 4000), new IntPoint(4000, 4000) }) };
            // Boundary 8000 x 4000, with a facade on the left half of the front and one on the
            // right half of the back.
            var f = new FacadeOrientation(Rect(0, 0, 8000, 4000), facades);
            // Domains are positions along a side from its start: side 0 is open from 0 to 4000 and
            // closed from 4000 to 8000.
            Assert.Equal((0L, 4000L), (f.OpenDomains[0].Single().Va, f.OpenDomains[0].Single().Vb));
            Assert.Equal((4000L, 8000L), (f.ClosedDomains[0].Single().Va, f.ClosedDomains[0].Single().Vb));
            // Side 1, the right side, has no facade and so is one closed domain of its full 4000
            // length.
            Assert.Empty(f.OpenDomains[1]);
            Assert.Equal(4000L, f.ClosedDomains[1].Single().Range());
            // Front quarters 0-1, and the back walked right to left: quarters 0-1 of side 2.
            Assert.Equal(0x0303, f.FacadePattern);
        }

        [Fact]
        public void LibraryPlansTurnByQuarterTurnsMirrorAndScaleExactly()
        {
            LibraryFloorplan plan = Lib(9000, 7000);
            LibraryFloorplan turned = plan.DeepCopy();
            // One quarter turn about the origin maps (x, y) to (-y, x), e.g. (9000, 7000) to
            // (-7000, 9000); only the deep copy turns, and the original keeps (9000, 7000).
            turned.Rotate(Geo.origin, 1);
            Assert.Equal(new[] { new IntPoint(0, 0), new IntPoint(0, 9000), new IntPoint(-7000, 9000), new IntPoint(-7000, 0) }, turned.Boundary.Points);
            // The Bed's third corner (4500, 7000) becomes (-7000, 4500), and the entrance (4500,
            // 0) becomes (0, 4500).
            Assert.Equal(new IntPoint(-7000, 4500), turned.Rooms[1].Boundary.Points[2]);
            Assert.Equal(new IntPoint(0, 4500), turned.Entrance.Point.ToIntPoint());
            Assert.Equal(new IntPoint(9000, 7000), plan.Boundary.Points[2]);
            // Three more quarter turns make four in all and give back the original corners
            // exactly, as integer coordinates carry no rounding.
            turned.Rotate(Geo.origin, 3);
            Assert.Equal(plan.Boundary.Points, turned.Boundary.Points);
            // Mirroring negates x: (9000, 7000) becomes (-9000, 7000) and the entrance (-4500, 0).
            turned.MirrorYz();
            Assert.Equal(new IntPoint(-9000, 7000), turned.Boundary.Points[2]);
            Assert.Equal(new IntPoint(-4500, 0), turned.Entrance.Point.ToIntPoint());
            // Scales x by 2 and y by 0.5 about the origin: (-9000, 7000) becomes (-18000, 3500).
            turned.Scale(Geo.origin, Tuple.Create(2.0, 0.5), 1);
            Assert.Equal(new IntPoint(-18000, 3500), turned.Boundary.Points[2]);
            var fit = new LibraryPlanFitGeometry(plan.Boundary, plan.Entrance.Point, plan.Facades);
            // Two quarter turns negate both coordinates: (9000, 7000) becomes (-9000, -7000) and
            // the facade end (9000, 0) becomes (-9000, 0).
            fit.Rotate(Geo.origin, 2);
            Assert.Equal(new IntPoint(-9000, -7000), fit.Boundary.Points[2]);
            Assert.Equal(new IntPoint(-9000, 0), fit.Facades[0].Points[1]);
        }

        [Fact]
        public void InHousePlansAreAddedRemovedAndFittedAlone()
        {
            // The custom library file holds one 8000 x 8000 plan, and its path is put on the
            // static settings before AddCustomPlans is called.
            string path = Path.Combine(Directory.CreateTempSubdirectory("inhouse-").FullName, "plans.json");
            File.WriteAllText(path, global::Utils.IO.Serialize(new List<LibraryFloorplan> { Lib(8000, 8000) }, false));
            CustomSettingsPresenter.CustomSettings.FilePathCustomLibrary = path;
            var library = new Planlibrary(new[] { Lib(9000, 7000) });
            Create.AddCustomPlans(library);
            // The in-house plan is appended after the bundled one at index 1, flagged Custom and
            // indexed under area 64,000,000.
            Assert.Equal(2, library.Floorplans.Length);
            Assert.True(library.Floorplans[1].Meta.Custom);
            Assert.Equal(new ushort[] { 1 }, library.Indexer.Areas[64000000]);

            var job = new List<Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>> { Job(Rect(0, 0, 9000, 7000)) };
            // With the last argument true, none of the returned plans has the bundled plan's area
            // of 63e6, and the same call leaves FilterOnPrivateLibrary set to true.
            var inHouse = new FindPlansBatch(job, library, 0.98, 1.05, 3, true).Compute()[0].Plans;
            Assert.NotEmpty(inHouse);
            Assert.All(inHouse, p => Assert.NotEqual(63e6, p.Boundary.Area()));
            Assert.True(CustomSettingsPresenter.CustomSettings.FilterOnPrivateLibrary);
            // With false, only plans of area exactly 63e6, the bundled 9000 x 7000, come back.
            var bundled = new FindPlansBatch(job, library, 0.98, 1.05, 3, false).Compute()[0].Plans;
            Assert.NotEmpty(bundled);
            Assert.All(bundled, p => Assert.Equal(63e6, p.Boundary.Area()));

            // Removing drops the plan and empties its area entry, while the key itself stays in
            // the index.
            library.RemoveCustomPlans();
            Assert.Single(library.Floorplans);
            Assert.Empty(library.Indexer.Areas[64000000]);
            // A json object instead of a list of plans adds nothing, and the call returns
            // normally.
            File.WriteAllText(path, "{\"not\":\"plans\"}");
            Create.AddCustomPlans(library);
            Assert.Single(library.Floorplans);
        }

        [Fact]
        public void FindPlansBatchGivesABadInputItsFeedbackAndFitsTheOthers()
        {
            // Jobs 0 and 3 are the same 9000 x 7000 rectangle, the second moved 50000 along x; job
            // 1 is 1000 x 1000; job 2 has a valid shape but carries the refusal "No Entrances".
            var jobs = new List<Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>>
            {
                Job(Rect(0, 0, 9000, 7000)), Job(Rect(0, 0, 1000, 1000)), Job(Rect(0, 0, 9000, 7000), "No Entrances"), Job(Rect(50000, 0, 59000, 7000))
            };
            Result[] results = new FindPlansBatch(jobs, new Planlibrary(new[] { Lib(9000, 7000) }), 0.98, 1.05, 3, false).Compute();
            // Both rectangles succeed, so moving the boundary far along x does not stop a fit.
            Assert.All(new[] { results[0], results[3] }, r => { Assert.Equal("Successful", r.Feedback); Assert.NotEmpty(r.Plans); Assert.True(r.Plans[0].Meta.FitScore > 0); });
            Assert.Contains("too small", results[1].Feedback);
            Assert.Empty(results[1].Plans);
            // The refusal from the job's validation pair comes back unchanged as the feedback.
            Assert.Equal("No Entrances", results[2].Feedback);

            // A plan a little narrower is scored as scaled onto the boundary; a plan far off the area is filtered out.
            Result scaled = new FindPlansBatch(jobs.Take(1).ToList(), new Planlibrary(new[] { Lib(8800, 7000), Lib(9000, 5000) }), 0.98, 1.05, 3, false).Compute()[0];
            Assert.All(scaled.Plans, p => Assert.InRange(p.Boundary.Area(), 62e6, 64e6));
            Assert.Equal(results[0].Plans[0].Meta.FitScore, scaled.Plans[0].Meta.FitScore, 3);
        }

        [Fact]
        public void PlansFailingTheRoomMinimaDoNotCountTowardsTheAmount()
        {
            LibraryFloorplan narrowBed = Lib(9000, 7000);
            // Bed 2000 x 3500 = 7e6 and Bath 7000 x 3500 fill the back half, so this bed is under
            // the minimum of 10 (compared as 10e6 below), while the two plain copies have beds of
            // 4500 x 3500 = 15.75e6.
            narrowBed.Rooms[1] = new RoomBase(Rect(0, 3500, 2000, 7000), "Bed");
            narrowBed.Rooms[2] = new RoomBase(Rect(2000, 3500, 9000, 7000), "Bath");
            var library = new Planlibrary(new[] { narrowBed, Lib(9000, 7000), Lib(9000, 7000) });
            try
            {
                CustomSettingsPresenter.CustomSettings.MinimalAreaBedroom = 10;
                Result[] results = new FindPlansBatch(new List<Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>> { Job(Rect(0, 0, 9000, 7000)) },
                    library, 0.98, 1.05, 2, false).Compute();
                // Of three plans one fails, and exactly two come back, both with a bed over 10e6,
                // so the failing plan does not take one of the places.
                Assert.Equal(2, results[0].Plans.Count);
                Assert.All(results[0].Plans, p => Assert.True(p.Rooms.Single(r => r.RoomFunction == "Bed").Boundary.Area() > 10e6));
            }
            finally
            {
                // Restored in finally because the setting is static and other tests read it.
                CustomSettingsPresenter.CustomSettings.MinimalAreaBedroom = 0;
            }
        }

        [Fact]
        public void ValidateRefusesDegenerateTinyHugeAndSelfIntersectingBoundaries()
        {
            Assert.True(Validate.ValidateInput(Rect(0, 0, 9000, 7000)).Item1);
            // Three points with the last two equal.
            Assert.Contains("three corners", Validate.ValidateInput(Poly(0, 0, 9000, 0, 9000, 0)).Item2);
            Assert.Contains("too small", Validate.ValidateInput(Rect(0, 0, 3000, 3000)).Item2);
            Assert.Contains("too large", Validate.ValidateInput(Rect(0, 0, 30000, 20000)).Item2);
            // The edge from (0, 0) to (9000, 7000) crosses the edge from (9000, 0) to (0, 3000),
            // making a bow tie.
            Assert.Contains("intersects itself", Validate.ValidateInput(Poly(0, 0, 9000, 7000, 9000, 0, 0, 3000)).Item2);
        }
    }
}
