/*
 * Derives search ranges from a floor-plan boundary. SetAll first builds width, height and
 * aspect-ratio domains from the bounding box, then an area domain from the polygon area. The
 * aspect-ratio multiplier is stored in the static PlanFitSettings before it is used, so it also
 * reaches other readers of that setting.
 */
using Utils;
using Geometry;
using Yolo.Settings;

namespace Planning.Filters
{
    public class SpatialFilter
    {

        public Domain AreaDomain { get; set; }

        public Domain XSizeDomain { get; set; }

        public Domain YSizeDomain { get; set; }

        public Domain AspectRatioDomain { get; set; }



        public SpatialFilter()
        {
        }


        public void SetAll(PFPolygon boundary)
        {
            SetSizingDomains(boundary);
            SetAreaDomain(boundary);
        }

        private void SetAreaDomain(PFPolygon boundary)
        {
            double area = boundary.Area();
            // The area is rounded to a whole number and widened by 0.2 around it through
            // Common.DomainFromCenter.
            AreaDomain = Common.DomainFromCenter(area.ToRoundedLong(), 0.2);
        }

        private void SetSizingDomains(PFPolygon floorplanBoundary)
        {
            PFBoundingBox boundingBox = new(floorplanBoundary);
            long xSize = boundingBox.DiffX();
            long ySize = boundingBox.DiffY();
            XSizeDomain = Common.DomainFromCenter(xSize, PlanFitSettings.percentageSizingDeviation);
            YSizeDomain = Common.DomainFromCenter(ySize, PlanFitSettings.percentageSizingDeviation);

            SetAspectRatioDomain(xSize, ySize, floorplanBoundary);
        }

        private void SetAspectRatioDomain(long xSize, long ySize, PFPolygon floorplanBoundary)
        {
            SetMaxAspectRatioMultiplicationAccordingToBoundary(xSize, ySize, floorplanBoundary);
            double ratio = (double)xSize / ySize;
            double minRatio = ratio / PlanFitSettings.MaxAspectRatioMultiplication;
            double maxRatio = ratio * PlanFitSettings.MaxAspectRatioMultiplication;
            // Ratios are scaled by 1000 and truncated because Domain takes longs. For a 10000 by
            // 8000 box the ratio is 1.25, which gives 833 to 1875 with multiplier 1.5 or 625 to
            // 2500 with multiplier 2.
            AspectRatioDomain = new Domain((long)(minRatio * 1000), (long)(maxRatio * 1000));
        }

        private void SetMaxAspectRatioMultiplicationAccordingToBoundary(long x, long y, PFPolygon boundary)
        {
            // When the box area equals the rounded polygon area, the boundary fills its bounding
            // box, as a rectangle does, and gets the narrower 1.5 spread; every other boundary
            // gets 2.
            if (x * y == boundary.Area().ToRoundedLong())
            {
                PlanFitSettings.MaxAspectRatioMultiplication = 1.5;
                return;
            }

            PlanFitSettings.MaxAspectRatioMultiplication = 2;
        }
    }
}
