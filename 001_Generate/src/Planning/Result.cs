/*
 * Pairs the plans found for one input with a feedback text; FindPlansBatch returns an empty plan
 * list with the validation message when an input is rejected.
 */
namespace Planning
{
    using System.Collections.Generic;
    using Yolo.Entities;

    public class Result
    {
        public List<Plan> Plans { get; set; }

        public string Feedback { get; set; }

        public Result(List<Plan> plans, string feedback)
        {
            Plans = plans;
            Feedback = feedback;
        }
    }
}
