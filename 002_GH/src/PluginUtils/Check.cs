/*
 * Decides whether a product may run from its stored license record, and writes such records.
 * CheckLicense reads the JSON record at the product's app-data license path. It fails, in this
 * order, if the file is missing, if the stored fingerprint differs from one recomputed for the
 * stored email on this machine and account, or if a trial has run past the given number of days.
 * Otherwise it passes with the stored license type.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using PluginUtils.Licensing;
using SharedLicensing;

namespace PluginUtils
{
    public class Check
    {
        private readonly string product;

        public Check(string product)
        {
            this.product = product;
        }

        public CheckResult CheckLicense(int days)
        {
            string path = Utilities.GetLicensePath(product);
            if (!File.Exists(path))
                return new CheckResult(false, 0, "No license found for " + product + ": activate it first.");

            Input license = Read(path);
            if (license.Fingerprint != FingerPrintCreator.Create(license.Email))
                return new CheckResult(false, license.LicenseType, "The license was made on another machine.");
            // Only type 0 ages out. Example with days = 30: a start 30.5 days ago gives TotalDays
            // 30.5 > 30, so the check fails.
            if (license.LicenseType == 0 && (DateTime.Now - license.Start).TotalDays > days)
                return new CheckResult(false, 0, "The trial expired (it lasts " + days + " days).");
            return new CheckResult(true, license.LicenseType, "");
        }

        // Saving over a trial of the same fingerprint keeps its first start date, so re-activating does not renew a trial.
        public static void SaveLicense(string path, Input input)
        {
            if (File.Exists(path))
            {
                Input old = Read(path);
                if (old.LicenseType == 0 && old.Fingerprint == input.Fingerprint)
                    input.Start = old.Start;
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(input, Formatting.Indented));
        }

        private static Input Read(string path)
        {
            return JsonConvert.DeserializeObject<Input>(File.ReadAllText(path));
        }
    }
}
