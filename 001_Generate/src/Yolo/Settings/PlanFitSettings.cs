namespace Yolo.Settings
{
    public static class PlanFitSettings
    {
        // Library plans may be this fraction smaller or larger than the input in x and y.
        public const double percentageSizingDeviation = 0.2;

        /// <summary>
        /// Static and settable, so a change applies to every later fit.
        /// </summary>
        public static double MaxAspectRatioMultiplication { get; set; } = 1.5;
    }
}
