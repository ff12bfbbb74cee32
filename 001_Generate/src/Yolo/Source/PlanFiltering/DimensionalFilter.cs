using System.Collections.Generic;
using Yolo.Entities;

namespace Yolo.PlanFiltering
{
    public class DimensionalFilter
    {
        public DimensionalFilter(string roomFunction, double? minArea, double? maxArea, double? minDimension)
        {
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
            var active = new List<DimensionalFilter>(filters);
            var kept = new List<Plan>();
            foreach (Plan plan in plans)
            {
                bool allowed = true;
                foreach (var room in new Planning.Validation.RoomConfig(plan).InternalRoomPolygons)
                {
                    foreach (DimensionalFilter filter in active)
                    {
                        if (!allowed || room.RoomFunction.Trim().ToLowerInvariant() != filter.RoomFunction)
                        {
                            continue;
                        }

                        double area = room.Boundary.Area() / 1e6;
                        allowed = (filter.MinArea == null || area >= filter.MinArea) && (filter.MaxArea == null || area <= filter.MaxArea)
                            && (filter.MinDimension == null
                                || room.Boundary.LargestEmptyRectangle(false, new List<Geometry.PFMultiPoint>()).MinSize() >= filter.MinDimension);
                    }
                }

                if (allowed)
                {
                    kept.Add(plan);
                }
            }

            return kept;
        }
    }
}
