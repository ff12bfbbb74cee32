using System;

namespace SharedLicensing
{
    // The license record, stored as JSON at Utilities.GetLicensePath.
    public class Input
    {
        public Input(string email, string fingerprint, DateTime start, DateTime lastUse, string fullName, bool verified, bool educational, string product, int licenseType)
        {
            Email = email;
            Fingerprint = fingerprint;
            Start = start;
            LastUse = lastUse;
            FullName = fullName;
            Verified = verified;
            Educational = educational;
            Product = product;
            LicenseType = licenseType;
        }

        public string Email { get; }
        public string Fingerprint { get; }
        public DateTime Start { get; set; }
        public DateTime LastUse { get; }
        public string FullName { get; }
        // Flags kept for the license shop; no check reads them.
        public bool Verified { get; }
        public bool Educational { get; }
        public string Product { get; }
        // 0 = trial, else paid.
        public int LicenseType { get; }
    }
}
