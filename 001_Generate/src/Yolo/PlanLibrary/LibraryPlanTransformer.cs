/*
 * The geometry, plan index, corner, mirror flag and quarter turns are fixed at construction;
 * scaler, best-fit geometry, plan and the dimension flag are settable and filled in afterwards.
 */
using System;
using Yolo.Library;

namespace Yolo.PlanLibrary
{
    // One variation of a library plan (mirror, quarter turns) snapped to one corner of the input.
    public class LibraryPlanTransformer
    {
        public LibraryPlanFitGeometry fitGeometry { get; }

        public ushort Index { get; }

        public int CornerIndex { get; }

        public bool Mirrored { get; }

        public int Rotation { get; }

        public Tuple<double, double> Scaler { get; set; }

        public LibraryPlanFitGeometry BestFitGeometry { get; set; }

        public LibraryFloorplan LibraryPlan { get; set; }

        public bool AllowedDimensions { get; set; }

        public LibraryPlanTransformer(LibraryPlanFitGeometry geometry, ushort planIndex, int cornerIndex, bool mirrored, int ccwQuarterTurns)
        {
            // The geometry reference is stored without a copy, so later transforms of that object
            // show through here.
            fitGeometry = geometry;
            Index = planIndex;
            CornerIndex = cornerIndex;
            Mirrored = mirrored;
            Rotation = ccwQuarterTurns;
        }
    }
}
