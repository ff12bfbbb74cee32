/*
 * Tests for licence activation and checking, the fit-settings and dimensional-filter components,
 * and custom-settings persistence, driven through the shown Host helpers and file reads.
 * NewAppData points XDG_CONFIG_HOME at a new temp folder, and the tests re-read the licence path
 * after each call because it is expected to move with that variable. Tests that call it start with
 * no licence on disk. Licence fabricates licence records that are written with Check.SaveLicense
 * and then judged by CheckNow.
 */
using System;
using System.IO;
using System.Linq;
using BelroZa.Components;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using PluginUtils;
using PluginUtils.Licensing;
using SharedLicensing;
using Xunit;
using Yolo.PlanFiltering;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;

namespace BelroZa.Tests
{
    public class SettingsAndLicenceTests
    {
        private const string Email = "test@example.com";

        private static string NewAppData()
        {
            string folder = Directory.CreateTempSubdirectory("torbefen-").FullName;
            // The variable is set for the whole process, so each later Utilities path lookup in
            // the test is expected to resolve under the new folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Utilities.EnsureAppDataFolderExistence("TorbeFen");
            return folder;
        }

        /// <summary>
        /// The argument 5 pairs with LicenceRules, where a trial started six days back must read as
        /// expired.
        /// </summary>
        private static CheckResult CheckNow() => new Check("TorbeFen").CheckLicense(5);

        /// <summary>
        /// Both date fields take the same start. The fingerprint defaults to the one derived from
        /// Email, so only an explicit value makes the licence belong to another machine. Type 0 is
        /// checked as trial and type 1 as paid.
        /// </summary>
        private static Input Licence(DateTime start, int type, string fingerprint = null) =>
            new Input(Email, fingerprint ?? FingerPrintCreator.Create(Email), start, start, "Test User", false, false, "TorbeFen", type);

        [Fact]
        public void ActivateWritesTrialOnceAndRejectsBadEmail()
        {
            Host.Activate(Email);
            CheckResult result = CheckNow();
            Assert.True(result.Ok, result.FeedBack);
            Assert.Equal(0, result.LicenseType);
            string licencePath = Utilities.GetLicensePath("TorbeFen"), settingsPath = Utilities.GetCustomSettingsPath("TorbeFen");
            Assert.Contains(Email, File.ReadAllText(settingsPath));

            string licence = File.ReadAllText(licencePath), settings = File.ReadAllText(settingsPath);
            // A second activation with a different email must raise no error and leave both files
            // byte-for-byte unchanged.
            GH_Component again = Host.Run(new ActivateComponent(), "Other", "Other", "other@example.com");
            Assert.Empty(again.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Equal(licence, File.ReadAllText(licencePath));
            Assert.Equal(settings, File.ReadAllText(settingsPath));

            // A fresh folder ensures the malformed email is judged with no licence present, so the
            // missing file proves that nothing was written.
            NewAppData();
            GH_Component bad = Host.Run(new ActivateComponent(), "Test User", "Test Company", "not-an-email");
            Assert.Contains("Email is not in the right format", bad.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.False(File.Exists(Utilities.GetLicensePath("TorbeFen")));
        }

        [Fact]
        public void LicenceRules()
        {
            NewAppData();
            string path = Utilities.GetLicensePath("TorbeFen");
            Assert.Contains("No license found", CheckNow().FeedBack);
            Assert.False(CheckNow().Ok);

            // A foreign fingerprint must fail, and the feedback must name the cause.
            Check.SaveLicense(path, Licence(DateTime.Now, 0, "another machine"));
            Assert.False(CheckNow().Ok);
            Assert.Contains("another machine", CheckNow().FeedBack);

            NewAppData();
            DateTime start = DateTime.Now.AddDays(-6);
            // The path is re-read because NewAppData moved the folder.
            Check.SaveLicense(path = Utilities.GetLicensePath("TorbeFen"), Licence(start, 0));
            Assert.Contains("trial expired", CheckNow().FeedBack);

            // Re-activating keeps the first start date, so the trial stays expired.
            Host.Run(new ActivateComponent(), "Test User", "Test Company", Email);
            Assert.False(CheckNow().Ok);
            Assert.Equal(start, JsonConvert.DeserializeObject<Input>(File.ReadAllText(path)).Start);

            // A paid licence 106 days old still passes, so the age limit is asserted for the trial
            // type only.
            Check.SaveLicense(path, Licence(start.AddDays(-100), 1));
            CheckResult paid = CheckNow();
            Assert.True(paid.Ok, paid.FeedBack);
            Assert.Equal(1, paid.LicenseType);
        }

        [Fact]
        public void FitSettingsDefaultsAndCaps()
        {
            Host.Activate();
            var component = new FitSettingsComponent();
            // Input 6 is the unit parameter, which must list Meters as 4 and must not offer Unset.
            var units = ((Grasshopper.Kernel.Parameters.Param_Integer)component.Params.Input[6]).NamedValues;
            Assert.Contains(new System.Collections.Generic.KeyValuePair<string, int>("Meters", 4), units);
            Assert.DoesNotContain(units, v => v.Key == "Unset");
            var defaults = (FitSettings)Host.Out(Host.Run(component), 0).Single();
            Assert.Equal(new object[] { 100, 200, 0.98, 1.05, 0.0, 3, (int)Rhino.UnitSystem.Meters },
                new object[] { defaults.WallWidthInterior, defaults.WallWithExterior, defaults.DownScaling, defaults.UpScaling, defaults.ThresholdScore, defaults.AmountOptions, defaults.UnitSystem });

            // Inputs are positional, and null keeps the default. An interior wall of 10 is raised
            // to 20, upscaling of 2.0 is lowered to 1.2, and 50 options are capped at 20.
            var capped = (FitSettings)Host.Out(Host.Run(new FitSettingsComponent(), 10, null, null, 2.0, null, 50), 0).Single();
            Assert.Equal((20, 1.2, 20), (capped.WallWidthInterior, capped.UpScaling, capped.AmountOptions));
        }

        [Theory]
        [InlineData("Bed", 10.0, 20.0, 2500.0, null)]
        [InlineData(" ", null, null, null, "Provide a room function.")]
        [InlineData("Bed", -1.0, null, null, "Min Area must be a non-negative number.")]
        [InlineData("Bed", 30.0, 20.0, null, "Min Area cannot be larger than Max Area.")]
        public void DimensionalFilterJob(string function, double? minArea, double? maxArea, double? minDim, string error)
        {
            Host.Activate();
            GH_Component c = Host.Run(new DimensionalFilterComponent(), function, minArea, maxArea, minDim);
            // An error case must report the message and produce no output.
            if (error != null)
            {
                Assert.Contains(error, c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
                Assert.Empty(Host.Out(c, 0));
                return;
            }
            var filter = (DimensionalFilter)Host.Out(c, 0).Single();
            // A function of "Bed" comes back lowercased as "bed".
            Assert.Equal(("bed", 10.0, 20.0, 2500.0), (filter.RoomFunction, filter.MinArea, filter.MaxArea, filter.MinDimension));
            Assert.True(filter.HasConstraints);
        }

        [Fact]
        public void CustomSettingsRoundTripAndSelection()
        {
            // The settings file lives in the temp folder, so the test never touches the standard
            // settings path.
            string path = Path.Combine(NewAppData(), "settings.json");
            CustomSettingsPresenter.Load(path);
            CustomSettings s = CustomSettingsPresenter.CustomSettings;
            Assert.Equal(0, s.MinimalAreaBedroom);
            s.EmailAddress = Email;
            s.MinimalAreaBedroom = 9;
            s.SetBeds(2);
            s.SetBaths(1);
            s.SetCountry(Country.Germany);
            // The snapshot is taken before saving, so the reload is compared with the serialised
            // form rather than by reference.
            string json = global::Utils.IO.Serialize(s, false);
            CustomSettingsPresenter.Save(path);
            CustomSettingsPresenter.Load(path);
            // Load replaces the instance, so s is now detached and the remaining checks run on the
            // old object.
            Assert.NotSame(s, CustomSettingsPresenter.CustomSettings);
            Assert.Equal(json, global::Utils.IO.Serialize(CustomSettingsPresenter.CustomSettings, false));
            Assert.Equal(9, CustomSettingsPresenter.CustomSettings.MinimalAreaBedroom);

            // SetBeds(2) gives three flags with only index 2 set, and SetBaths(1) gives a single
            // flag. A value of -1 empties both lists.
            Assert.Equal(new[] { false, false, true }, s.AllowBeds());
            Assert.Equal(new[] { true }, s.AllowBaths());
            Assert.True(s.SelectedCountryDE && !s.SelectedCountryNL && !s.SelectedCountryUK && !s.SelectedCountryOther);
            s.SetBeds(-1);
            s.SetBaths(-1);
            // USA has no dedicated flag, so it is expected to select Other.
            s.SetCountry(Country.USA);
            Assert.Empty(s.AllowBeds());
            Assert.Empty(s.AllowBaths());
            Assert.True(s.SelectedCountryOther && !s.SelectedCountryDE);
            s.ResetGenerateFilters();
            Assert.Equal(0, s.MinimalAreaBedroom);
        }
    }
}
