/*
 * Country is indexed by PlanIndexer; Custom decides which plans RemoveCustomPlans drops.
 */
namespace Yolo.PlanLibrary.Meta
{
    public class FloorplanMeta
    {
        public Country Country { get; set; }

        public bool External { get; set; }

        // In-house plans, added from CustomSettings.FilePathCustomLibrary.
        public bool Custom { get; set; }
    }
}
