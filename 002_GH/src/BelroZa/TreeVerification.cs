/*
 * Checks that the boundary, entrance and facade trees line up branch for branch before they are
 * processed together. A single-branch boundary tree passes at once. Otherwise entrance path count
 * and non-null item counts must match the boundary tree, and the facade tree must be empty or have
 * the same path count.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using System;
using System.Linq;

namespace BelroZa
{
    internal static class TreeVerification
    {
        internal static bool VerifyTrees(GH_Structure<GH_Curve> boundaryCurveTreeGH, GH_Structure<IGH_GeometricGoo> entranceTreeGH, GH_Structure<GH_Curve> facadeTreeGH)
        {
            int boundaryCurveTreePathCount = boundaryCurveTreeGH.PathCount;
            // With one boundary branch, the other trees are not checked at all.
            if (boundaryCurveTreePathCount == 1) {return true;}

            if (entranceTreeGH.PathCount != boundaryCurveTreePathCount) { return false; }
            // Compares total non-null items across all branches, not per branch.
            if (boundaryCurveTreeGH.NonNulls.Count() != entranceTreeGH.NonNulls.Count()){ return false; }

            return SamePathCountIfThere(facadeTreeGH, boundaryCurveTreePathCount);
        }

        private static bool SamePathCountIfThere<T>(GH_Structure<T> facadeTreeGH, int boundaryCurveTreePathCount) where T : IGH_Goo
        {
            // An empty facade tree always passes, because facades are optional.
            return facadeTreeGH.IsEmpty || facadeTreeGH.PathCount == boundaryCurveTreePathCount;
        }
    }
}
