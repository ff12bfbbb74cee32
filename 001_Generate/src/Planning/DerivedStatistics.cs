using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Geometry;
using Yolo.PlanLibrary;

namespace Planning;

internal class DerivedStatistics
{
    /// <summary>
    /// Cached snapping points.
    /// </summary>
    internal List<IntPoint> SnappingPoints { get; set; }

    /// <summary>
    /// Cached bounding box of the boundary.
    /// </summary>
    internal PFBoundingBox BbInput { get; set; }

    /// <summary>
    /// Facade orientation.
    /// </summary>
    internal FacadeOrientation FacadeOrientation { get; set; }


    internal DerivedStatistics(PFPolygon boundary, IEnumerable<PFPoly> facades)
    {
        BbInput = boundary.MakeBoundingBox();
        // Must run after BbInput is assigned, because the snapping points are built from its
        // corners.
        SetSnappingPoints();
        FacadeOrientation = new(boundary, facades);
    }

    private void SetSnappingPoints()
    {
        // This list is a snapshot, so replacing BbInput later does not refresh it.
        SnappingPoints = BbInput.Corners().ToList();
    }
}
