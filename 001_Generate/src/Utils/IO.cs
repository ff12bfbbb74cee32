/*
 * JSON helpers over Newtonsoft.Json. With typeNames, TypeNameHandling.Auto writes $type where the
 * runtime type differs from the declared one, so reading needs the same flag.
 */
using System.IO;
using Newtonsoft.Json;

namespace Utils
{
    public static class IO
    {
        private static JsonSerializerSettings Settings(bool typeNames)
        {
            return new JsonSerializerSettings { TypeNameHandling = typeNames ? TypeNameHandling.Auto : TypeNameHandling.None };
        }

        public static string Serialize(object value, bool typeNames)
        {
            return JsonConvert.SerializeObject(value, Settings(typeNames));
        }

        public static T SafeDeserialize<T>(string json, bool typeNames, out bool ok)
        {
            try
            {
                T result = JsonConvert.DeserializeObject<T>(json, Settings(typeNames));
                // A JSON null literal also gives ok false.
                ok = result != null;
                return result;
            }
            catch (JsonException)
            {
                // Only JsonException is caught; other failures propagate from the call.
                ok = false;
                return default;
            }
        }

        public static T DeserializedObjectFromFilePath<T>(string path, bool typeNames)
        {
            // File and parse errors are not caught here.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings(typeNames));
        }
    }
}
