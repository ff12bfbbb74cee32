/*
 * Immutable result of a license check: pass or fail, the license type, and a message, which Check
 * leaves empty on success.
 */
namespace PluginUtils
{
    public class CheckResult
    {
        public CheckResult(bool ok, int licenseType, string feedBack)
        {
            Ok = ok;
            LicenseType = licenseType;
            FeedBack = feedBack;
        }

        public bool Ok { get; }
        // 0 = trial
        public int LicenseType { get; }
        public string FeedBack { get; }
    }
}
