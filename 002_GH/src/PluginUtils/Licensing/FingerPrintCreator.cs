/*
 * Hashes machine name, user name and email, joined by '|', with SHA-256 into 64 uppercase hex
 * characters; changing any of the three changes the fingerprint.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PluginUtils.Licensing
{
    public static class FingerPrintCreator
    {
        public static string Create(string email)
        {
            string text = Environment.MachineName + "|" + Environment.UserName + "|" + email;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
