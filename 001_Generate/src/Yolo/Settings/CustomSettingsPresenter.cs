/*
 * Holds one shared settings instance. Load replaces it from a file, falling back to defaults when
 * the file is missing or deserializes to null, and Save writes the current instance back.
 */
using System.IO;

namespace Yolo.Settings
{
    public static class CustomSettingsPresenter
    {
        public static CustomSettings CustomSettings { get; private set; } = new CustomSettings();

        public static void Load(string path)
        {
            CustomSettings = File.Exists(path)
                ? global::Utils.IO.DeserializedObjectFromFilePath<CustomSettings>(path, false) ?? new CustomSettings()
                : new CustomSettings();
        }

        public static void Save(string path)
        {
            File.WriteAllText(path, global::Utils.IO.Serialize(CustomSettings, false));
        }
    }
}
