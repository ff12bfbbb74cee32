/*
 * Axis-aligned integer bounding box of a point set, with its corners, extents, centre and smaller
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;

namespace Geometry
{
    public class PFBoundingBox
    {
        public long MinX { get; }
        public long MinY { get; }
        public long MaxX { get; }
        public long MaxY { get; }

        public PFBoundingBox(PFPolygon polygon) : this(polygon.Points)
        {
        }

        /// <summary>
        /// The points are enumerated four times, and an empty sequence makes Min throw.
        /// </summary>
        public PFBoundingBox(IEnumerable<IntPoint> points)
        {
            MinX = points.Min(p => p.X);
            MinY = points.Min(p => p.Y);
            MaxX = points.Max(p => p.X);
            MaxY = points.Max(p => p.Y);
        }

        public IntPoint[] Corners()
        {
            // The corners run from the minimum corner, along x, to the maximum corner, then back
            // along y.
            return new[] { new IntPoint(MinX, MinY), new IntPoint(MaxX, MinY), new IntPoint(MaxX, MaxY), new IntPoint(MinX, MaxY) };
        }

        public long DiffX()
        {
            return MaxX - MinX;
        }

        public long DiffY()
        {
            return MaxY - MinY;
        }

        /// <summary>
        /// Integer division truncates toward zero: MinX 0 and MaxX 5 give 2, while MinX −5 and MaxX
        /// 0 give −2.
        /// </summary>
        public IntPoint Centroid()
        {
            return new IntPoint((MinX + MaxX) / 2, (MinY + MaxY) / 2);
        }

        public long MinSize()
        {
            return Math.Min(DiffX(), DiffY());
        }
    }
}
