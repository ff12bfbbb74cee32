/*
 * Successful checks only the shape of the e-mail: one @, no whitespace, and a dot with text on
 * both sides after the @; a null e-mail fails.
 */
using System.Text.RegularExpressions;

namespace PluginUtils.Licensing
{
    public class DataEntry
    {
        public string FullName { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }

        public bool Successful()
        {
            return Email != null && Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }
}
