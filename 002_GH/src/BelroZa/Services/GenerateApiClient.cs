/*
 * Sends a usage query for an email address to the configured generate endpoint and returns the
 * parsed output. One HttpClient with a 15-second timeout serves every call. GetUsageAsync posts
 * JSON and throws InvalidOperationException when the HTTP status fails, the body can't be parsed,
 * or the output reports not ok. Otherwise it returns the output.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Utils;

namespace BelroZa.Services
{
    internal static class GenerateApiClient
    {
        /// <summary>
        /// Created once during type initialization and reused by every request.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        internal static string Endpoint => Yolo.Settings.HP.GenerateEndpoint;

        /// <summary>
        /// The payload nests the operation and email under a "body" key:
        /// {"body":{"Operation":"GetUsage","EmailAddress":email}}.
        /// </summary>
        internal static async Task<Planning.Generate.Output.Output> GetUsageAsync(string email)
        {
            var body = new Dictionary<string, object>
            {
                { "Operation", "GetUsage" },
                { "EmailAddress", email }
            };

            var postItem = new Dictionary<string, object>
            {
                { "body", body }
            };

            var json = IO.Serialize(postItem, false);
            // ConfigureAwait(false) keeps the continuations off the caller's synchronization
            // context.
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await HttpClient.PostAsync(Endpoint, content).ConfigureAwait(false))
            {
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A failed status reports the server's text when there is any, otherwise the code
                // and reason, for example "Usage request failed: 500 Internal Server Error".
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(responseText)
                        ? "Usage request failed: " + (int)response.StatusCode + " " + response.ReasonPhrase
                        : responseText);
                }

                var output = IO.SafeDeserialize<Planning.Generate.Output.Output>(responseText, true, out var ok);
                if (!ok || output == null)
                {
                    throw new InvalidOperationException("Could not parse the TorbeFen usage response.");
                }

                // A parsed response can still report failure through its ok flag; its feedback
                // becomes the exception message when present.
                if (!output.ok)
                {
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(output.feedback)
                        ? "Could not read TorbeFen usage."
                        : output.feedback);
                }

                return output;
            }
        }

        private static HttpClient CreateHttpClient()
        {
            // This sets the process-wide ServicePointManager protocols, so it affects every
            // connection in the process, not just this client. Requests that exceed the 15-second
            // timeout are cancelled.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }
    }
}
