/*
 * Per-plan parse flag, set by ParseInput, and fit score; Copy clones both value fields.
 */
namespace Yolo.Entities
{
    public class PlanMeta
    {
        public bool ParsedInputToRoomsCorrectly { get; set; }

        public double FitScore { get; set; }

        internal PlanMeta Copy()
        {
            return (PlanMeta)MemberwiseClone();
        }
    }
}
