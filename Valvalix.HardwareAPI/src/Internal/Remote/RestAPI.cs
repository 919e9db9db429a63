/*
 * Fetches device names from a remote name service over HTTP. GetDeviceName calls Get, which builds
 * a service/argument/endpoint URI against the current host, sends it with one shared HttpClient
 * and turns the JSON body into a GetResponse wrapper. Find does the same for a whole content type
 * and returns a FindResponse. Any reply other than 200 becomes a RestAPIResponseException that
 * carries the response.
 */
using Valvalix.HardwareAPI.Internal.Remote.EntryTypes;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;

namespace Valvalix.HardwareAPI.Internal.Remote
{
    static class RestAPI
    {
        /// <summary>
        /// This one client is created in the static constructor and reused for every request.
        /// </summary>
        private static readonly HttpClient s_HttpClient;
        private const string HOST = "https://api.devices.example";

        /// <summary>
        /// The setting VALVALIX_NAME_SERVICE, when given, points the requests at another address.
        /// </summary>
        private static string host => Environment.GetEnvironmentVariable("VALVALIX_NAME_SERVICE") ?? HOST;

        static RestAPI()
        {
            s_HttpClient = new HttpClient();
        }

        /// <summary>
        /// arg0 is turned into text by string interpolation, so the id 5 gives devices/5/name and a
        /// Guid gives its hyphenated form.
        /// </summary>
        private async static Task<GetResponse<T>> Get<T>(string service, object arg0, string endpoint, QueryString queryString = default)
        {
            // With the default query string, the URI ends at the endpoint segment, for example
            // HOST/devices/5/name.
            string uri = $"{host}/{service}/{arg0}/{endpoint}{queryString}";
            HttpResponseMessage responseMessage = await s_HttpClient.GetAsync(uri);

            // Only 200 counts as success; any other status, including other 2xx codes, throws with
            // the response attached.
            if (responseMessage.StatusCode == HttpStatusCode.OK)
            {
                string json = await responseMessage.Content.ReadAsStringAsync();
                // The body is read in full before the response is disposed, because
                // deserialization works from the string alone.
                responseMessage.Dispose();
                return JsonConvert.DeserializeObject<GetResponse<T>>(json);
            }

            // The response is passed to the exception without being disposed, so callers can still
            // read its status and content.
            throw new RestAPIResponseException(responseMessage);
        }

        /// <summary>
        /// Queries a whole content type rather than one item, for example host/devices followed by
        /// the query string.
        /// </summary>
        private async static Task<FindResponse<T>> Find<T>(string contentType, QueryString queryString = default)
        {
            string uri = $"{host}/{contentType}{queryString}";
            HttpResponseMessage responseMessage = await s_HttpClient.GetAsync(uri);

            if (responseMessage.StatusCode == HttpStatusCode.OK)
            {
                string json = await responseMessage.Content.ReadAsStringAsync();
                responseMessage.Dispose();
                return JsonConvert.DeserializeObject<FindResponse<T>>(json);
            }

            throw new RestAPIResponseException(responseMessage);
        }

        public static async Task<string> GetDeviceName(int id)
        {
            GetResponse<DeviceEntry> response = await Get<DeviceEntry>("devices", id, "name");
            // Blank names are reported as null; a null data object would throw here.
            if (!string.IsNullOrWhiteSpace(response.data.device_name))
            {
                return response.data.device_name;
            }

            return null;
        }

        /// <summary>
        /// Works like the int overload, but keys the lookup by the extended id.
        /// </summary>
        public static async Task<string> GetDeviceName(Guid extendedId)
        {
            GetResponse<DeviceEntry> response = await Get<DeviceEntry>("devices", extendedId, "name");
            if (!string.IsNullOrWhiteSpace(response.data.device_name))
            {
                return response.data.device_name;
            }

            return null;
        }
    }

    /// <summary>
    /// The message property holds the HTTP response itself rather than a text description.
    /// </summary>
    class RestAPIResponseException : Exception
    {
        public HttpResponseMessage message { get; }

        internal RestAPIResponseException(HttpResponseMessage message)
        {
            this.message = message;
        }
    }
}
