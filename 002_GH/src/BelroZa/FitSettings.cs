/*
 * Holds option values: interior and exterior wall widths, down- and up-scaling factors, a
 * threshold score, an option count and a unit system. Each has a default, or the constructor sets
 * all of them at once.
 */
using Yolo.Entities.Semantic;

namespace BelroZa
{
    internal class FitSettings
    {
        internal int WallWidthInterior { get; set; } = 100;
        internal int WallWithExterior { get; set; } = 200;
        internal double DownScaling { get; set; } = 0.98;
        internal double UpScaling { get; set; } = 1.05;
        /// <summary>
        /// Has no initializer, so it defaults to 0.
        /// </summary>
        internal double ThresholdScore { get; set; }
        internal int AmountOptions { get; set; } = 3;
        /// <summary>
        /// Stored as the integer value of Rhino's UnitSystem enum, with meters as the default.
        /// </summary>
        internal int UnitSystem { get; set; } = (int)Rhino.UnitSystem.Meters;

        public FitSettings() { }

        public FitSettings(int wallWidthInterior, int wallWithExterior, double downScaling, double upScaling, double thresholdScore, int amountOptions, int unitSystem)
        {
            WallWidthInterior = wallWidthInterior;
            WallWithExterior = wallWithExterior;
            DownScaling = downScaling;
            UpScaling = upScaling;
            ThresholdScore = thresholdScore;
            AmountOptions = amountOptions;
            UnitSystem = unitSystem;
        }
    }
}
