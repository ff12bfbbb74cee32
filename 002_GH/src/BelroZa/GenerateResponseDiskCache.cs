using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelroZa
{
    // The service's answers per request, one JSON file per key in <app data>/TorbeFen/<name>; the oldest go past capacity.
    public class GenerateResponseDiskCache
    {
        private readonly string name;
        private readonly int capacity;
        private readonly object fileLock = new object();

        public GenerateResponseDiskCache(string name, int capacity)
        {
            this.name = name;
            this.capacity = capacity;
        }

        // Read each time, so the folder follows the app-data folder of the moment.
        private string Folder => Path.Combine(PluginUtils.Utilities.GetAppDataFolder("TorbeFen"), name);

        public string CreateKey(string json, int tries)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json + "\n" + tries)));
        }

        public bool TryGet(string key, out List<string> responses)
        {
            lock (fileLock)
            {
                string path = Path.Combine(Folder, key + ".json");
                responses = File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) : null;
                return responses != null;
            }
        }

        public void Set(string key, List<string> responses)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, key + ".json");
                File.WriteAllText(path, JsonSerializer.Serialize(responses));
                // The file system's clock is coarse; the precise time keeps the order of entries written in a row.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                foreach (FileInfo file in new DirectoryInfo(Folder).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).Skip(capacity))
                    file.Delete();
            }
        }
    }
}
