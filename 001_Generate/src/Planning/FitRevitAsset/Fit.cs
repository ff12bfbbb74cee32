/*
 * Matches library assets against a target unit. Each asset that passes the optional filter is
 * tried unmirrored and mirrored, at four quarter-turn rotations, with each of four bounding-box
 * corners aligned to the matching corner of the target's box, which gives 32 candidates per asset.
 * Every candidate is scored by boundary overlap minus an entrance-distance penalty. Run then keeps
 * the best placement per asset and mirror state, at most ten in all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geometry.Float;
using Utils;
using Yolo.RevitAsset.Asset;
using Yolo.RevitAsset.Filter;

namespace Planning.FitRevitAsset
{
    public class Fit
    {
        public Input Input { get; set; }
        public Yolo.RevitAsset.Asset.Library Library { get; set; }

        public Fit(Input input, Yolo.RevitAsset.Asset.Library library)
        {
            Input = input;
            Library = library;
        }

        public List<AssetReference> Run(FilterManager filterManager)
        {
            List<AssetReference> scoredPlacements = new List<AssetReference>();

            var boundingBox = Input.RotatedFitGeometry.Boundary.MakeBoundingBox();
            Point2D[] targetSuiteCorners = boundingBox.Corners();

            for (int i = 0; i < Library.Assets.Count; i++)
            {
                Asset asset = Library.Assets[i];

                // A null filterManager lets every asset through.
                if (filterManager is not null && !filterManager.Passes(asset))
                    continue;

                FitGeometry fitgeometry = asset.FitGeometry;
                
                for (int ii = 0; ii < 2; ii++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        // Every rotation starts from a fresh copy, so transforms don't pile up or
                        // change the library asset.
                        FitGeometry transformedFitgeometry = fitgeometry.DeepCopy();
                    
                        if (ii == 1) 
                            transformedFitgeometry.MirrorYZ();

                        double rot = Math.PI * j / 2;
                        transformedFitgeometry.Rotate(rot);
                        
                        Point2D[] corners = transformedFitgeometry.Boundary.MakeBoundingBox().Corners();
                        for (int k = 0; k < 4; k++)
                        {
                            // Moves corner k of the candidate's box onto corner k of the target's
                            // box.
                            Point2D translation = targetSuiteCorners[k] - corners[k];
                            
                            FitGeometry candidate = transformedFitgeometry.DeepCopy();
                            candidate.Translate(translation);

                            AssetReference reference = new AssetReference(
                                Score(candidate),
                                mirrorYZ: ii == 1, 
                                rot, 
                                translation,
                                i);
                                
                            scoredPlacements.Add(reference);
                        }
                    }   
                }
            }

            // GroupBy keeps groups in order of first appearance and keeps the sorted order inside
            // each group. Take(1) therefore picks each asset-and-mirror pair's top score, and the
            // groups stay ranked by that score.
            return scoredPlacements.OrderByDescending(r => r.Score).GroupBy(r => new Tuple<int, bool>(r.AssetIndex, r.Transform.MirrorYZ)).SelectMany(g=>g.Take(1)).Take(10).ToList();
        }
 

        private double Score(FitGeometry candidate)
        {
            double JI = 
                GeoFloat.JI(Input.RotatedFitGeometry.Boundary, candidate.Boundary);

            double distanceEntrance = DistanceEntranceMeters(candidate);

            // Overlap from GeoFloat.JI minus 0.05 times the entrance distance in metres raised to
            // 1.7; at 2 m the deduction is about 0.05 × 3.25 ≈ 0.16.
            return JI - 0.05 * Math.Pow(distanceEntrance, 1.7);
        }

        private double DistanceEntranceMeters(FitGeometry candidate)
        {
            // Smallest distance from any target entrance polyline to the candidate's entrance
            // polylines.
            double distanceEntranceMM = Common.MinIfAny(Input.RotatedFitGeometry.EntrancePolylines,
                entrance => entrance.Distance(candidate.EntrancePolylines));

            // Caps the millimetre distance at 3000 and adds a thousandth of the full distance, so
            // the value barely grows past 3 m: 5000 mm gives (3000 + 5) / 1000 = 3.005.
            return (Math.Min(distanceEntranceMM, 3000) + distanceEntranceMM * 0.001) / 1000;
        }
    }
}
