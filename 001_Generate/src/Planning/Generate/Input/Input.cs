/*
 * Bundles one generation request: geometry, preferences, settings and an email address. DeepCopy
 * copies the geometry, preferences and settings and reuses the email string, which cannot change.
 * Rotate and ReflectYZ transform only the geometry.
 */
using Planning.Generate.Input;

namespace Planning.Generate.Input
{
    public class Input
    {
        public Input(Geometry geometry, Preferences preferences, Settings settings, string emailAddress)
        {
            Geometry = geometry;
            Preferences = preferences;
            Settings = settings;
            EmailAddress = emailAddress;
        }

        public Geometry Geometry { get; set; }
        public Preferences Preferences { get; set; }
        public Settings Settings { get; set; }
        public string EmailAddress { get; set; }

        public Input DeepCopy()
        {
            return new Input(Geometry.DeepCopy(), Preferences.DeepCopy(), Settings.DeepCopy(), EmailAddress);
        }

        public void Rotate(ClipperLib.IntPoint anchor, double angle)
        {
            Geometry.Rotate(anchor, angle);
        }

        public void ReflectYZ()
        {
            Geometry.ReflectYZ();
        }
    }
}
