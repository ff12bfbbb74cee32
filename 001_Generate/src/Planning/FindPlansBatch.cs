/*
 * Runs a batch of plan fits. Compute narrows the library once to the plans whose Custom flag
 * matches inHouse, then maps each input, in order, to a Result. It skips the fit when validation
 * failed and otherwise builds a PlanFilter and a FindPlans for that input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Planning.Filters;
using Yolo.Entities;
using Yolo.PlanLibrary;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;

namespace Planning
{
    // Fits library plans on each input. Items: ((geometry, validation), float geometry, beds, baths, country, score threshold, assets path).
    public class FindPlansBatch
    {
        private readonly List<Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>> inputs;
        private readonly Planlibrary library;
        private readonly double downScaling;
        private readonly double upScaling;
        private readonly int amountPlans;
        private readonly bool inHouse;

        public FindPlansBatch(List<Tuple<Tuple<InputGeometry, Tuple<bool, string>>, InputGeometryFloat, int, int, Country, double, string>> inputs, Planlibrary library, double downScaling, double upScaling, int amountPlans, bool inHouse)
        {
            this.inputs = inputs;
            this.library = library;
            this.downScaling = downScaling;
            this.upScaling = upScaling;
            this.amountPlans = amountPlans;
            this.inHouse = inHouse;
        }

        public Result[] Compute()
        {
            // The flag is set on a static settings object, so it stays in effect after this batch.
            CustomSettingsPresenter.CustomSettings.FilterOnPrivateLibrary = inHouse;
            // In-house runs fit only the in-house plans, other runs only the bundled ones.
            var candidates = new Planlibrary(library.Floorplans.Where(p => p.Meta.Custom == inHouse));
            return inputs.Select(input =>
            {
                // A failed validation yields no plans, and its message becomes the feedback.
                if (!input.Item1.Item2.Item1)
                {
                    return new Result(new List<Plan>(0), input.Item1.Item2.Item2);
                }
                InputGeometry geometry = input.Item1.Item1;
                // Beds, baths and country come from the item, while the scaling bounds and plan
                // count are shared by the whole batch.
                var filter = new PlanFilter(input.Item3, input.Item4, input.Item5, downScaling, upScaling, amountPlans);
                var findPlans = new FindPlans(geometry.Boundary, geometry.EntrancePoints, geometry.EntranceLines, geometry.Facades, candidates, filter, input.Item2.Boundary);
                // Only the Result in the first item of the returned tuple is kept.
                return findPlans.ComputeRotatedWithLibraryPlans(input.Item6).Item1;
            }).ToArray();
        }
    }
}
