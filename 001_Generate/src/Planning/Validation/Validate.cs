/*
 * Checks a boundary in order: at least three distinct corners, an area from 15 m² to 500 m² (the
 * constants are in mm²), and a union that comes back as one polygon. The first check that fails
 * returns false with its message.
 */
using System;
using System.Linq;
using Geometry;

namespace Planning.Validation
{
    public static class Validate
    {
        private const double MinimalArea = 15e6;
        private const double MaximalArea = 500e6;

        // The boundary (mm) must be a simple polygon whose area library plans can cover.
        public static Tuple<bool, string> ValidateInput(PFPolygon boundary)
        {
            if (boundary.Points.Distinct().Count() < 3)
            {
                return Tuple.Create(false, "The boundary needs at least three corners.");
            }
            double area = boundary.Area();
            if (area < MinimalArea)
            {
                // Example: an area of 12,345,678 mm² prints as 12.35 m² through the 0.## format.
                return Tuple.Create(false, $"The boundary is too small to fit plans: {area / 1e6:0.##} m², at least {MinimalArea / 1e6} m² is needed.");
            }
            if (area > MaximalArea)
            {
                return Tuple.Create(false, $"The boundary is too large to fit plans: {area / 1e6:0.##} m², at most {MaximalArea / 1e6} m² is allowed.");
            }
            if (Geo.Union(new[] { boundary }).Count != 1)
            {
                return Tuple.Create(false, "The boundary intersects itself.");
            }
            return Tuple.Create(true, "Successful");
        }
    }
}
