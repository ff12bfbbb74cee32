/*
 * Holds user settings for fitting and generating plans, with helpers that turn a single bed, bath
 * or country choice into the flag arrays and booleans stored here. SetBeds and SetBaths rebuild
 * their arrays so that only the chosen count is set, and out-of-range choices leave them empty.
 * SetCountry sets exactly one country flag, and ResetGenerateFilters sets every minimum area and
 * dimension back to zero.
 */
using Yolo.PlanLibrary.Meta;

namespace Yolo.Settings
{
    public class CustomSettings
    {
        public string EmailAddress { get; set; }
        public int LicenseType { get; set; }
        public string FilePathCustomLibrary { get; set; } = "";
        public bool FilterOnPrivateLibrary { get; set; }
        public bool Revit { get; set; }

        public int SelectedWallWidthInterior { get; set; } = 100;
        public int SelectedWallWidthExterior { get; set; } = 200;
        public double MinimalScalingFit { get; set; } = 0.98;
        public double MaximalScalingFit { get; set; } = 1.05;
        public int AmountPlansFit { get; set; } = 3;

        // Index = bed count / bath count - 1. No flag set means any count (FindPlans only filters when one is set).
        public bool[] BedsAllowed { get; set; } = new bool[0];
        public bool[] BathsAllowed { get; set; } = new bool[0];

        // No country selected means plans of every country.
        public bool SelectedCountryNL { get; set; }
        public bool SelectedCountryDE { get; set; }
        public bool SelectedCountryUK { get; set; }
        public bool SelectedCountryOther { get; set; }

        // m²; 0 = no minimum.
        public double MinimalAreaLivingRoom { get; set; }
        public double MinimalAreaBedroom { get; set; }
        public double MinimalAreaBathroom { get; set; }
        public double MinimalAreaWC { get; set; }
        public double MinimalAreaStorage { get; set; }

        // metres; 0 = no minimum.
        public double MinimalDimensionLivingRoom { get; set; }
        public double MinimalDimensionBedroom { get; set; }
        public double MinimalDimensionBathroom { get; set; }
        public double MinimalDimensionWC { get; set; }
        public double MinimalDimensionStorage { get; set; }

        public bool[] AllowBeds()
        {
            // This returns the stored array itself rather than a copy, so a caller that writes
            // into it changes the settings.
            return BedsAllowed;
        }

        public bool[] AllowBaths()
        {
            return BathsAllowed;
        }

        public void SetBeds(int beds)
        {
            // SetBeds(2) gives [false, false, true] and SetBeds(0) gives [true]; a negative count
            // gives an empty array.
            BedsAllowed = new bool[beds < 0 ? 0 : beds + 1];
            if (beds >= 0)
                BedsAllowed[beds] = true;
        }

        // There is no index for 0 baths, so 0 (like -1) allows any.
        public void SetBaths(int baths)
        {
            // SetBaths(2) gives [false, true], with the single flag at index 1.
            BathsAllowed = new bool[baths < 1 ? 0 : baths];
            if (baths >= 1)
                BathsAllowed[baths - 1] = true;
        }

        public void SetCountry(Country country)
        {
            SelectedCountryNL = country == Country.NL;
            SelectedCountryDE = country == Country.DE;
            SelectedCountryUK = country == Country.UK;
            // Other is set exactly when the choice is none of the three, so one flag is always on
            // after this call; aliases with the same value, such as Netherlands_and_Belgium,
            // compare equal to NL.
            SelectedCountryOther = !(SelectedCountryNL || SelectedCountryDE || SelectedCountryUK);
        }

        public void ResetGenerateFilters()
        {
            MinimalAreaLivingRoom = MinimalAreaBedroom = MinimalAreaBathroom = MinimalAreaWC = MinimalAreaStorage = 0;
            MinimalDimensionLivingRoom = MinimalDimensionBedroom = MinimalDimensionBathroom = MinimalDimensionWC = MinimalDimensionStorage = 0;
        }
    }
}
