/*
 * Checks geometry helpers on integer-coordinate polygons: overlap ratio, union and difference, the
 * largest empty rectangle, edge deduplication and containment, back-wall extraction, rotation and
 * mirroring, and JSON round trips. Each test builds its own shapes with Rect or inline points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using Xunit;

namespace BelroZa.Tests
{
    public class GeometryTests
    {
        private static PFPolygon Rect(long x0, long y0, long x1, long y1) =>
            new PFPolygon(new[] { new IntPoint(x0, y0), new IntPoint(x1, y0), new IntPoint(x1, y1), new IntPoint(x0, y1) });

        [Fact]
        public void JaccardIndexIsIntersectionOverUnion()
        {
            // The overlap is 500 x 1000 = 0.5e6 and the union is 1.5e6, so the ratio is 1/3,
            // compared to 6 decimals.
            Assert.Equal(1.0 / 3, Geo.JI(Rect(0, 0, 1000, 1000), Rect(500, 0, 1500, 1000)), 6);
            Assert.Equal(1.0, Geo.JI(Rect(0, 0, 1000, 1000), Rect(0, 0, 1000, 1000)), 6);
        }

        [Fact]
        public void UnionAndDifferenceCoverOverlapsOfEitherWinding()
        {
            PFPolygon a = Rect(0, 0, 2000, 1000), b = Rect(1000, 0, 3000, 1000);
            // Reversing b gives the two rectangles opposite windings. The union must still be one
            // 3000 x 1000 polygon, and the difference must leave nothing of the full strip.
            b.Points.Reverse();
            Assert.Equal(3e6, Assert.Single(Geo.Union(new[] { a, b })).Area());
            Assert.Empty(Rect(0, 0, 3000, 1000).ClipDifference(new[] { a, b }));
        }

        [Fact]
        public void LargestEmptyRectangleMaximisesShortSideInsideAndClearOfObstacles()
        {
            var l = new PFPolygon(new[] { new IntPoint(0, 0), new IntPoint(6000, 0), new IntPoint(6000, 2000),
                new IntPoint(2000, 2000), new IntPoint(2000, 5000), new IntPoint(0, 5000) });
            // Both arms of the L are 2000 wide. DiffX 6000 shows the longer bottom arm is chosen
            // between the two.
            PFBoundingBox box = l.LargestEmptyRectangle(false, new List<PFMultiPoint>());
            Assert.Equal(2000, box.MinSize());
            Assert.Equal(6000, box.DiffX());
            Assert.Equal(6000, Rect(0, 0, 6000, 6000).LargestEmptyRectangle(false, new List<PFPolygon>()).MinSize());
            // The 2000 square in the top-right corner still leaves room for a 6000 x 4000 strip,
            // so the short side is 4000.
            Assert.Equal(4000, Rect(0, 0, 6000, 6000).LargestEmptyRectangle(false, new[] { Rect(4000, 4000, 6000, 6000) }).MinSize());
        }

        [Fact]
        public void RoomEdgesOffTheBoundaryBecomeInternalWalls()
        {
            var edges = new[] { Rect(0, 0, 3000, 3000), Rect(3000, 0, 6000, 3000) }.SelectMany(r => r.ExplodeToLines()).ToList();
            // The two squares give 8 edges. The shared edge at x = 3000 appears twice in opposite
            // directions and is counted once, leaving 7.
            var unique = Geo.RemoveDuplicates(edges).ToList();
            Assert.Equal(7, unique.Count);
            // Edges on the outer rectangle's sides are dropped, so only the shared edge is kept.
            PFLine wall = Assert.Single(Rect(0, 0, 6000, 3000).FilterOnFullContainment(unique));
            Assert.True(wall.Start().X == 3000 && wall.End().X == 3000);
        }

        [Fact]
        public void BackWallsFollowSlightlySkewedEdges()
        {
            var boundary = new PFPolygon(new[] { new IntPoint(0, 0), new IntPoint(10000, 1), new IntPoint(10000, 8000), new IntPoint(0, 8000) });
            var facade = new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(5000, 0) });
            var walls = boundary.AxisAlignedDifferenceLineLevel(new[] { facade }).Select(w => w.ExplodeToLines().Single()).ToList();
            // The facade covers bottom 0-5000. What remains is bottom 5000-10000 (5000), the right
            // side from y 1 to 8000 (7999), the top (10000) and the left (8000), for 30999 in
            // total.
            Assert.Equal(5000 + 7999 + 10000 + 8000, walls.Sum(l => l.Length()), 0);
            Assert.Contains(walls, l => (l.Start().X, l.End().X) == (5000, 10000));
        }

        [Fact]
        public void RotateAndMirror()
        {
            var polygon = new PFPolygon(new[] { new IntPoint(1000, 500), new IntPoint(2000, 500), new IntPoint(2000, 0) });
            // A quarter turn about (1000, 0) takes (1000, 500), which is 500 above the pivot, to
            // 500 left of it at (500, 0).
            polygon.Rotate(new IntPoint(1000, 0), Math.PI / 2);
            Assert.Equal(new[] { (500L, 0L), (500L, 1000L), (1000L, 1000L) }, polygon.Points.Select(p => (p.X, p.Y)));
            // Negates x, so the first point (500, 0) becomes (-500, 0).
            polygon.MirrorYZ();
            Assert.Equal((-500L, 0L), (polygon.Start().X, polygon.Start().Y));
            var point = new PFPoint(1000, 0);
            point.Rotate(Geo.origin, Math.PI);
            point.MirrorYZ();
            Assert.Equal((1000L, 0L), (point.X, point.Y));
        }

        [Fact]
        public void JsonRoundTripWithAndWithoutTypeNames()
        {
            string json = global::Utils.IO.Serialize(Rect(0, 0, 10, 20), false);
            Assert.StartsWith("{\"Points\":[{\"X\":0,\"Y\":0},{\"X\":10,\"Y\":0}", json);
            var back = global::Utils.IO.SafeDeserialize<PFPolygon>(json, false, out bool ok);
            Assert.True(ok);
            Assert.Equal(200, back.Area());
            var list = new List<PFMultiPoint> { Rect(0, 0, 10, 20) };
            Assert.IsType<PFPolygon>(global::Utils.IO.SafeDeserialize<List<PFMultiPoint>>(global::Utils.IO.Serialize(list, true), true, out ok)[0]);
            // Without type names the element comes back as the declared base type, not the derived
            // polygon.
            Assert.IsType<PFMultiPoint>(global::Utils.IO.SafeDeserialize<List<PFMultiPoint>>(global::Utils.IO.Serialize(list, false), false, out ok)[0]);
            Assert.Null(global::Utils.IO.SafeDeserialize<PFPolygon>("{not json", false, out ok));
            Assert.False(ok);
        }
    }
}
