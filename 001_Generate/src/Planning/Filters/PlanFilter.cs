/*
 * Sets up plan-search filters. The parameterized constructor writes the bed and bath counts, the
 * country, the scaling bounds and the plan count into the shared
 * CustomSettingsPresenter.CustomSettings, so every later reader sees the values from the most
 * recent call. The instance itself holds only a SpatialFilter.
 */
using Planning.Filters;
using Yolo.PlanLibrary.Meta;
using Utils;
using Geometry.Float;
using Yolo.Settings;

namespace Planning.Filters
{
    public class PlanFilter
    {
        public PlanFilter()
        {
        }

        public PlanFilter(int beds, int baths, Country country, double downScaling, double upScaling, int amountPlans)
        {
            CustomSettingsPresenter.CustomSettings.SetBeds(beds);
            CustomSettingsPresenter.CustomSettings.SetBaths(baths);
            CustomSettingsPresenter.CustomSettings.SetCountry(country);
            CustomSettingsPresenter.CustomSettings.MinimalScalingFit = downScaling;
            CustomSettingsPresenter.CustomSettings.MaximalScalingFit = upScaling;
            CustomSettingsPresenter.CustomSettings.AmountPlansFit = amountPlans;
        }

        public SpatialFilter SpatialFilter { get; set; } = new SpatialFilter();
    }
}
