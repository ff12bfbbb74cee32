/*
 * Filters generated plans by per-function bounds on area and size. Apply keeps a plan only if each
 * of its internal room polygons passes every filter whose normalised function matches the room's.
 * Rooms that match no filter, and bounds left null, impose nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Geometry;
using Yolo.Entities;

namespace Yolo.PlanFiltering
{
    public class DimensionalFilter
    {
        public DimensionalFilter(string roomFunction, double? minArea, double? maxArea, double? minDimension)
        {
            // A null roomFunction throws here, at Trim.
            RoomFunction = roomFunction.Trim().ToLowerInvariant();
            MinArea = minArea;
            MaxArea = maxArea;
            MinDimension = minDimension;
        }

        // Trimmed and lower-cased.
        public string RoomFunction { get; }
        // m², on the internal room polygon.
        public double? MinArea { get; }
        public double? MaxArea { get; }
        // mm, short side of the largest fitting rectangle.
        public double? MinDimension { get; }

        public bool HasConstraints => MinArea.HasValue || MaxArea.HasValue || MinDimension.HasValue;

        public override string ToString()
        {
            return RoomFunction + ": area " + (MinArea?.ToString() ?? "-") + " to " + (MaxArea?.ToString() ?? "-") +
                " m², min dimension " + (MinDimension?.ToString() ?? "-") + " mm";
        }

        public static List<Plan> Apply(List<Plan> plans, IEnumerable<DimensionalFilter> filters)
        {
            // Materialised once so that a lazy filters sequence is not re-enumerated for every
            // plan and room; an empty list keeps every plan.
            var active = filters.ToList();
            return plans.Where(plan => new Planning.Validation.RoomConfig(plan).InternalRoomPolygons.All(room =>
                active.All(f => f.RoomFunction != room.RoomFunction.Trim().ToLowerInvariant() || f.Allows(room.Boundary)))).ToList();
        }

        private bool Allows(PFPolygon room)
        {
            // Converts mm² to m²: 4,000,000 mm² is 4 m².
            double area = room.Area() / 1e6;
            // The largest empty rectangle, with no obstacles, is computed only when MinDimension
            // is set.
            return (MinArea == null || area >= MinArea) && (MaxArea == null || area <= MaxArea)
                && (MinDimension == null || room.LargestEmptyRectangle(false, new List<PFMultiPoint>()).MinSize() >= MinDimension);
        }
    }
}
