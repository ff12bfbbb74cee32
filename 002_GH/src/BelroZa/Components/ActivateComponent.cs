/*
 * Registers a Grasshopper component that activates the plugin's license from a full name, company
 * and email, and has no outputs. SolveInstance reads the three inputs and does nothing more when
 * the existing license check already passes. Otherwise it validates the entries, saves a license
 * built from the email's fingerprint, checks it again, and writes the email and resulting license
 * type to the custom settings file. Any exception in that sequence goes to the error logger rather
 * than onto the component.
 */
using System;
using System.Drawing;

using Grasshopper.Kernel;

using PluginUtils.ErrorLogging;
using PluginUtils.Licensing;
using PPlugin = PluginUtils.Properties;

using SharedLicensing;
using PluginUtils;

namespace BelroZa.Components
{
    public class ActivateComponent : GH_Component
    {
        public ActivateComponent() : base("Activate", "Activate License", "Activate TorbeFen License", "TorbeFen", "License")
        { }

        public override Guid ComponentGuid => new Guid("979BBFC7-AA22-49F1-A68D-0DB1F1BB3AD9");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Full Name", "Full Name", "Full Name", GH_ParamAccess.item);
            pManager.AddTextParameter("Company", "Company", "Company", GH_ParamAccess.item);
            pManager.AddTextParameter("Email address", "Email address", "Email address", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        { }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // GetData's return value is ignored, so an unconnected input leaves its variable null.
            string full_name = null;
            DA.GetData(0, ref full_name);
            string company = null;
            DA.GetData(1, ref company);
            string email_address = null;
            DA.GetData(2, ref email_address);

            try
            {
                Utilities.EnsureAppDataFolderExistence("TorbeFen");

                Check check = new Check("TorbeFen");
                // An already valid license ends the solve here, so a re-run neither rewrites the
                // license nor touches the saved settings.
                CheckResult checkResult = check.CheckLicense(5);
                if (checkResult.Ok)
                    return;

                // Trailing spaces and line breaks, such as those left by pasted text, are stripped
                // before validation, so the same cleaned email reaches the fingerprint, the
                // license and the settings.
                email_address = email_address.TrimEnd(' ', '\r', '\n');

                DataEntry entry = new DataEntry
                {
                    FullName = full_name,
                    Company = company,
                    Email = email_address
                };
                // A failed entry check is reported as an email format error, and nothing is
                // written in that case.
                if (!entry.Successful())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Email is not in the right format");
                    return;
                }

                string VMBB = FingerPrintCreator.Create(entry.Email);
                Input input = new Input(entry.Email, VMBB, DateTime.Now, DateTime.Now, entry.FullName, false, false, "TorbeFen", 0);
                Check.SaveLicense(Utilities.GetLicensePath("TorbeFen"), input);

                // A new Check reads back the license just saved; a failure is reported, but the
                // settings below are still written with this result's license type.
                CheckResult result = new Check("TorbeFen").CheckLicense(5);
                if (!result.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.FeedBack);
                }

                Yolo.Settings.CustomSettingsPresenter.CustomSettings.EmailAddress = email_address;
                Yolo.Settings.CustomSettingsPresenter.CustomSettings.LicenseType = result.LicenseType;
                Yolo.Settings.CustomSettingsPresenter.Save(Utilities.GetCustomSettingsPath("TorbeFen"));

            }
            catch(Exception ex)
            {
                Logger.LogError(ex, "TorbeFen", PluginInfo.version);
            }

        }
        protected override Bitmap Icon
        {
            get
            {
                return PPlugin.Resources.activate_ultimate_final;
            }
        }
    }
}
