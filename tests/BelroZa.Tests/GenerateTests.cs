/*
 * Runs plan generation end to end. Each test starts a local generation service on a free port and
 * hands its address to the plug-in through an environment variable. It then feeds geometry trees
 * to the component through Host and reads plans back from the output branches. The cluster test
 * uses the attempt count the service reports to show that congruent inputs are answered by mapping
 * one result rather than by new requests. Other tests cover the monthly limit, several attempts
 * run directly, input clustering, the response disk cache and program prediction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelroZa.Components;
using BelroZa.Services;
using ClipperLib;
using Geometry;
using Geometry.Float;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Microsoft.AspNetCore.Builder;
using Planning;
using Planning.Cluster;
using Rhino;
using Rhino.Geometry;
using Xunit;
using Yolo.Entities;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;
using GenInput = Planning.Generate.Input;

namespace BelroZa.Tests
{
    public class GenerateTests
    {
        // The generation service stand-in on a free loopback port; the plug-in finds it through the environment.
        private static async Task<WebApplication> StartService(params string[] extra)
        {
            // Port 0 lets the system pick a free port. Extra arguments such as "--limit", "2" are
            // appended after the address, so each test can configure the service.
            WebApplication app = GenerationService.Service.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(extra).ToArray());
            await app.StartAsync();
            // Urls is read only after StartAsync, when port 0 has been replaced by the bound port.
            // A slash is appended to the address the plug-in receives.
            Environment.SetEnvironmentVariable("TORBEFEN_GENERATE_ENDPOINT", app.Urls.First() + "/");
            return app;
        }

        /// <summary>
        /// Reads the numbers as x, y pairs at z = 0, so Pts(0, 0, 11, 0) is the segment (0, 0)-(11,
        /// 0). An odd last number is dropped by the integer division, and a closed outline must
        /// repeat its first point.
        /// </summary>
        private static PolylineCurve Pts(params double[] xy) =>
            new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

        /// <summary>
        /// Turns counterclockwise about the origin, then shifts x by dx, and sets Z to 0. For
        /// example, (5, 0) turned 90 with dx 30 gives (0 + 30, 5) = (30, 5), up to floating
        /// rounding.
        /// </summary>
        private static Point3d Turn(Point3d p, double degrees, double dx = 0)
        {
            double a = degrees * Math.PI / 180;
            return new Point3d(p.X * Math.Cos(a) - p.Y * Math.Sin(a) + dx, p.X * Math.Sin(a) + p.Y * Math.Cos(a), 0);
        }

        private static PolylineCurve Turn(PolylineCurve c, double degrees, double dx = 0)
        {
            // The bool result is ignored. Every vertex goes through the point overload, so the
            // curve keeps its vertex order.
            c.TryGetPolyline(out Polyline points);
            return new PolylineCurve(points.Select(p => Turn(p, degrees, dx)));
        }

        /// <summary>
        /// Argument i becomes the branch at path {i}, so branch numbers in the tests match the
        /// array positions.
        /// </summary>
        private static Dictionary<GH_Path, IList> Tree(params IList[] branches) =>
            branches.Select((b, i) => (b, i)).ToDictionary(x => new GH_Path(x.i), x => x.b);

        // Boundaries, entrances and facades (one tree each), then Beds 2, Baths 1, WC 1, the rest 0, 4 attempts.
        private static GenerateComponent RunGenerate(Dictionary<GH_Path, IList> boundaries, Dictionary<GH_Path, IList> entrances, Dictionary<GH_Path, IList> facades) =>
            Host.Run(new GenerateComponent(), boundaries, entrances, facades, 2, 1, 1, 0, 0, 0, 0, null, null, 4);

        /// <summary>
        /// get_Branch takes a position among the output's paths. Each item is unwrapped to the
        /// GHPlan it carries, and any other type makes the cast throw.
        /// </summary>
        private static List<GHPlan> Plans(GH_Component c, int branch) =>
            c.Params.Output[0].VolatileData.get_Branch(branch).Cast<IGH_Goo>().Select(g => (GHPlan)g.ScriptVariable()).ToList();

        /// <summary>
        /// Sorting makes the string independent of room order while keeping repeats, so two
        /// bedrooms show as "Bed,Bed".
        /// </summary>
        private static string Functions(GHPlan plan) => string.Join(",", plan.Rooms.Select(r => r.Function).OrderBy(f => f));

        [Fact]
        public async Task PlanGenerateClustersMapsRotatesBackAndCaches()
        {
            // Activating first gives the run a trial in its own config folder, and usage is
            // counted per account.
            Host.Activate("cluster@example.com");
            RhinoDoc.Create(UnitSystem.Meters);
            await using WebApplication service = await StartService();
            PolylineCurve rect = Pts(0, 0, 11, 0, 11, 8, 0, 8, 0, 0), bottom = Pts(0, 0, 11, 0), top = Pts(0, 8, 11, 8);
            Point3d entrance = new Point3d(5, 0, 0);
            // Branch 1 is branch 0 turned a quarter and moved, branch 3 turned by 20 degrees; branch 2 is another shape.
            var boundaries = Tree(new[] { rect }, new[] { Turn(rect, 90, 30) }, new[] { Pts(60, 0, 72, 0, 72, 6, 66, 6, 66, 10, 60, 10, 60, 0) }, new[] { Turn(rect, 20) });
            // Entrances and facades get the same transforms as their boundaries, so branches 1 and
            // 3 are exact rigid copies of branch 0.
            var entrances = Tree(new[] { entrance }, new[] { Turn(entrance, 90, 30) }, new[] { new Point3d(63, 0, 0) }, new[] { Turn(entrance, 20) });
            var facades = Tree(new[] { bottom, top }, new[] { Turn(bottom, 90, 30), Turn(top, 90, 30) }, new[] { Pts(60, 0, 72, 0) }, new[] { Turn(bottom, 20), Turn(top, 20) });

            GenerateComponent c = RunGenerate(boundaries, entrances, facades);
            List<GHPlan> first = Plans(c, 0);
            Assert.NotEmpty(first);
            Assert.All(first, p => Assert.Equal("Bath,Bed,Bed,Living,WC", Functions(p)));
            // The differently shaped branch 2 also yields plans.
            Assert.NotEmpty(Plans(c, 2));
            // Two unique geometries asked for, 4 attempts each.
            Assert.Equal(8, (await GenerateApiClient.GetUsageAsync("cluster@example.com")).usage);

            // The room-by-room loop relies on mapped plans keeping both the order of the plans and
            // the order of their rooms.
            List<GHPlan> turned = Plans(c, 1), rotated = Plans(c, 3);
            Assert.Equal(first.Count, turned.Count);
            Assert.Equal(first.Count, rotated.Count);
            for (int i = 0; i < first.Count; i++)
                for (int r = 0; r < first[i].Rooms.Length; r++)
                {
                    Assert.Equal(first[i].Rooms[r].Function, turned[i].Rooms[r].Function);
                    // For example, a room centred at (5, 0) in branch 0 must sit within 0.01 of
                    // (30, 5) in branch 1.
                    Assert.True(Turn(first[i].Rooms[r].Centroid, 90, 30).DistanceTo(turned[i].Rooms[r].Centroid) < 0.01);
                    Assert.True(Turn(first[i].Rooms[r].Centroid, 20).DistanceTo(rotated[i].Rooms[r].Centroid) < 0.01);
                }

            // The same definition again: answered from the caches, no request.
            Assert.Equal(first.Count, Plans(RunGenerate(boundaries, entrances, facades), 0).Count);
            Assert.Equal(8, (await GenerateApiClient.GetUsageAsync("cluster@example.com")).usage);
        }

        [Fact]
        public async Task UsageLimitEndsInAnError()
        {
            Host.Activate("limit@example.com");
            RhinoDoc.Create(UnitSystem.Meters);
            // A limit of 2 is below the 4 attempts each run asks for.
            await using WebApplication service = await StartService("--limit", "2");
            var usage = await GenerateApiClient.GetUsageAsync("limit@example.com");
            // A new account starts with usage 0, limit 2 and remaining 2, and the period is the
            // current UTC month as yyyy-MM.
            Assert.Equal((0, 2, 2, DateTime.UtcNow.ToString("yyyy-MM")), (usage.usage, usage.limit, usage.remaining, usage.period));

            GenerateComponent Run(double width) => RunGenerate(Tree(new[] { Pts(0, 0, width, 0, width, 8, 0, 8, 0, 0) }),
                Tree(new[] { new Point3d(4, 0, 0) }), Tree(new[] { Pts(0, 0, width, 0) }));
            // This run asks for 4 attempts with only 2 left. It ends with a warning rather than an
            // error and uses up what remains.
            GenerateComponent partly = Run(9.5);
            Assert.Contains(partly.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Monthly attempt limit reached."));
            // A different width is a different geometry, so no cache answers it. With nothing left
            // the run is refused outright: no plans and an error.
            GenerateComponent refused = Run(9.7);
            Assert.Empty(Plans(refused, 0));
            Assert.Contains(refused.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("Monthly attempt limit reached."));
            Assert.Equal(0, (await GenerateApiClient.GetUsageAsync("limit@example.com")).remaining);
        }

        [Fact]
        public async Task RunMultipleAsyncFillsPlansAndResults()
        {
            await using WebApplication service = await StartService();
            // Integer coordinates: a 10000 x 8000 outline whose bottom edge is the single facade
            // line, with the entrance at its midpoint.
            var boundary = new PFPolygon(new[] { new IntPoint(0, 0), new IntPoint(10000, 0), new IntPoint(10000, 8000), new IntPoint(0, 8000) });
            var geometry = new GenInput.Geometry(boundary, new List<PFPolyline> { new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(10000, 0) }) },
                new PFPoint(5000, 0), new List<GenInput.Override>());
            var input = new GenInput.Input(geometry, new GenInput.Preferences(new GenInput.Program(2, 1, 1, 0, 1, 0, 0, 0), "Other"),
                new GenInput.Settings(true, 0), "library@example.com");
            var generate = new Planning.Generate.Generate(input, new ObservableCollection<Plan>(), new ObservableCollection<bool>());

            // Each attempt adds one flag to Results. The last count check shows Plans grows by one
            // for each true flag.
            await generate.RunMultipleAsync(3);
            Assert.Equal(3, generate.Results.Count);
            Assert.NotEmpty(generate.Plans);
            Assert.Equal(generate.Results.Count(r => r), generate.Plans.Count);
            Assert.All(generate.Plans, p => Assert.Equal("Bath,Bed,Bed,Kitchen,Living,WC", string.Join(",", p.Rooms.Select(r => r.RoomFunction).OrderBy(f => f))));
        }

        /// <summary>
        /// Builds the same L through map, so each test input is a transformed copy. The entrance
        /// and both lines are taken from mapped points, so they move with the outline.
        /// </summary>
        private static InputGeometryFloat Shape(Func<double, double, Point2D> map)
        {
            // An L without symmetry: entrance on the bottom edge, one facade on the left.
            var corners = new[] { (0, 0), (9000, 0), (9000, 4000), (4000, 4000), (4000, 7000), (0, 7000) }.Select(p => map(p.Item1, p.Item2)).ToList();
            return new InputGeometryFloat(new Polygon2D(corners), new[] { map(2000, 0) }, new[] { new Line2D(corners[0], corners[1]) },
                new[] { new Polyline2D(new[] { corners[5], corners[0] }) });
        }

        [Fact]
        public void ClusterMatchesTurnedMirroredMovedWithEqualPreferences()
        {
            // Items 1 and 3 are a quarter turn plus a move and a pure move, and item 2 negates x,
            // which mirrors it. Item 4 is item 0's shape with 6 instead of 5 as its third value.
            // Item 5 is stretched 1.5 in y, so it is not congruent.
            var inputs = new List<Tuple<InputGeometryFloat, int, int, int>>
            {
                Tuple.Create(Shape((x, y) => new Point2D(x, y)), 0, 5, 1),
                Tuple.Create(Shape((x, y) => new Point2D(-y + 20000, x + 3000)), 1, 5, 1),
                Tuple.Create(Shape((x, y) => new Point2D(-x - 500, y + 100)), 2, 5, 1),
                Tuple.Create(Shape((x, y) => new Point2D(x + 700, y - 40000)), 3, 5, 1),
                Tuple.Create(Shape((x, y) => new Point2D(x, y)), 4, 6, 1),
                Tuple.Create(Shape((x, y) => new Point2D(x, y * 1.5)), 5, 5, 1),
            };
            var dag = ClusterInputs.Run(inputs);

            // Input 0 heads the cluster of its copies. Inputs 4 and 5 start their own, one through
            // the differing value and one through the stretched shape.
            Assert.Equal(new[] { 0, 4, 5 }, dag.NodesWithoutIncomingEdges());
            Assert.Equal(new[] { 1, 2, 3 }, dag.GetOutgoingNodeIndices(0));
            // Only the edge to input 2 is a reflection: its map negates x (determinant -1), while
            // the maps to 1 and 3 keep orientation.
            Assert.Equal(new[] { false, true, false }, dag.GetOutgoingEdges(0).Select(e => e.Data.Reflection));
            foreach (var edge in dag.GetOutgoingEdges(0))
            {
                // Apply must carry each corner of input 0 onto some corner of the target within 1
                // unit. Only membership is checked, so the reversed winding of the mirrored
                // outline still passes.
                var from = inputs[0].Item1.Boundary.Points.Select(edge.Data.Apply).ToList();
                var to = inputs[edge.To].Item1.Boundary.Points;
                Assert.All(from, p => Assert.Contains(to, q => Math.Abs(p.X - q.X) < 1 && Math.Abs(p.Y - q.Y) < 1));
            }
        }

        [Fact]
        public void ResponseCacheKeysAndCapacity()
        {
            // A fresh config folder keeps cache files from other runs out of the file count
            // checked at the end.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("torbefen-").FullName);
            var cache = new GenerateResponseDiskCache("test-cache", 2);
            // Keys are deterministic and depend on both the body and the attempt count.
            Assert.Equal(cache.CreateKey("{\"a\":1}", 4), cache.CreateKey("{\"a\":1}", 4));
            Assert.NotEqual(cache.CreateKey("{\"a\":1}", 4), cache.CreateKey("{\"a\":1}", 8));
            Assert.NotEqual(cache.CreateKey("{\"a\":1}", 4), cache.CreateKey("{\"a\":2}", 4));

            string[] keys = { cache.CreateKey("one", 1), cache.CreateKey("two", 1), cache.CreateKey("three", 1) };
            // Three entries go into a cache of capacity 2, so the first one stored is evicted.
            for (int i = 0; i < keys.Length; i++)
                cache.Set(keys[i], new List<string> { "response " + i, "{}" });
            Assert.False(cache.TryGet(keys[0], out _));
            Assert.True(cache.TryGet(keys[2], out List<string> responses));
            Assert.Equal(new[] { "response 2", "{}" }, responses);
            // Entries are stored as files, so two remain on disk after the eviction.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorbeFen", "test-cache")).Length);
        }

        [Fact]
        public void PredictProgramGrowsWithTheInsideArea()
        {
            // ??= sets the model folder only when nothing has set it before.
            HP.modelDirectory ??= Path.Combine(AppContext.BaseDirectory, "Assets", "Models") + Path.DirectorySeparatorChar;
            Dictionary<string, int> Predict(long width, long depth) => Planning.Generate.PredictProgram.Run(
                new PFPolygon(new[] { new IntPoint(0, 0), new IntPoint(width, 0), new IntPoint(width, depth), new IntPoint(0, depth) }),
                new List<PFPolyline> { new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(width, 0) }) }, new PFPoint(width / 2, 0), Country.Other);

            // The model: beds = area / 30 m2, baths = 0.6 + area / 100 m2, one kitchen, one meter box, one living room.
            var small = Predict(7000, 6000);
            // Applied to the outer 42 m² and 192 m², the stated model gives 1.4 beds and 1.02
            // baths, then 6.4 beds and 2.52 baths. The asserted counts are 1, 1, 6 and 3.
            var large = Predict(16000, 12000);
            Assert.Equal((1, 1, 1, 1, 1), (small["Bed"], small["Bath"], small["Kitchen"], small["FuseBox"], small["Living"]));
            Assert.Equal((6, 3), (large["Bed"], large["Bath"]));
        }
    }
}
