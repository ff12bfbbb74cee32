/*
 * Holds the model directory and the generation endpoint; an environment variable, when set,
 * replaces the built-in endpoint.
 */
using System;

namespace Yolo.Settings
{
    public static class HP
    {
        public static string modelDirectory;

        public static string GenerateEndpoint =>
            Environment.GetEnvironmentVariable("TORBEFEN_GENERATE_ENDPOINT") ?? "https://generation-service.example/deploystage/myresource/";
    }
}
