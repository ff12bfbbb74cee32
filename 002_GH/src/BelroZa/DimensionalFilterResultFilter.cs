/*
 * Applies dimensional filters to plan results in place. ReadFilters reads the filters from a
 * Grasshopper input and keeps only non-null filters that have constraints. Apply narrows each
 * result's plans again with the same rule, so it also works with unfiltered input. When a result
 * that had plans and reported success loses all of them, its feedback is replaced with an
 * explanatory message.
 */
using Grasshopper.Kernel;
using Planning;
using System.Collections.Generic;
using System.Linq;
using Yolo.PlanFiltering;

namespace BelroZa
{
    internal static class DimensionalFilterResultFilter
    {
        private const string AllFilteredFeedback = "All plans were filtered out by dimensional filters.";

        internal static List<DimensionalFilter> ReadFilters(IGH_DataAccess DA, int index)
        {
            List<DimensionalFilter> filters = new List<DimensionalFilter>();
            DA.GetDataList(index, filters);

            return filters
                .Where(filter => filter != null && filter.HasConstraints)
                .ToList();
        }

        internal static void Apply(Result[] results, IEnumerable<DimensionalFilter> filters)
        {
            List<DimensionalFilter> activeFilters = (filters ?? Enumerable.Empty<DimensionalFilter>())
                .Where(filter => filter != null && filter.HasConstraints)
                .ToList();

            // With no active filters, results and their feedback are left untouched.
            if (!activeFilters.Any() || results == null)
            {
                return;
            }

            foreach (Result result in results)
            {
                if (result?.Plans == null)
                {
                    continue;
                }

                int countBeforeFilter = result.Plans.Count;
                // The result's Plans is replaced by what DimensionalFilter.Apply returns.
                result.Plans = DimensionalFilter.Apply(result.Plans, activeFilters);

                // For example, 5 plans reduced to 0 with feedback "Successful" gets the
                // filtered-out message. A result that started with 0 plans, or that already
                // carries other feedback, keeps its feedback.
                if (countBeforeFilter > 0 && !result.Plans.Any() && IsSuccessfulFeedback(result.Feedback))
                {
                    result.Feedback = AllFilteredFeedback;
                }
            }
        }

        private static bool IsSuccessfulFeedback(string feedback)
        {
            // Blank feedback, or exactly "Successful" (case-sensitive), counts as success.
            return string.IsNullOrWhiteSpace(feedback) || feedback == "Successful";
        }
    }
}
