// Stand-in for the Forge client SDK (Autodesk.Forge): a small working replacement written for this project that really sends the HTTP GETs and parses the JSON; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Autodesk.Forge.Client;
using Autodesk.Forge.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Forge.Client
{
    // Where the APIs are and which token they send.
    public class Configuration
    {
        public const string DefaultBasePath = "https://developer.api.autodesk.com";
        private static readonly Configuration s_default = new Configuration();

        public Configuration()
        {
            BasePath = DefaultBasePath;
        }

        public static Configuration Default { get { return s_default; } }

        public string BasePath { get; set; }
        public string AccessToken { get; set; }
    }

    public class ApiResponse<T>
    {
        public ApiResponse(int statusCode, IDictionary<string, string> headers, T data)
        {
            StatusCode = statusCode;
            Headers = headers;
            Data = data;
        }

        public int StatusCode { get; private set; }
        public IDictionary<string, string> Headers { get; private set; }
        public T Data { get; private set; }
    }

    // A failed call; ErrorCode is the HTTP status (0 when no response came back).
    public class ApiException : Exception
    {
        public ApiException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ApiException(int errorCode, string message, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    // Sends the GETs and turns the answers into ApiResponse<dynamic> holding a DynamicJsonResponse.
    internal static class ApiClient
    {
        private static readonly HttpClient s_http = new HttpClient();

        public static string Segment(string name, string value)
        {
            if (value == null)
            {
                throw new ApiException(400, "Missing required parameter '" + name + "'");
            }
            return Uri.EscapeDataString(value);
        }

        public static async Task<ApiResponse<dynamic>> GetAsync(Configuration configuration, string path)
        {
            string url = (configuration.BasePath ?? string.Empty).TrimEnd('/') + path;
            HttpResponseMessage response;
            string body;
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrEmpty(configuration.AccessToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", configuration.AccessToken);
                }
                try
                {
                    response = await s_http.SendAsync(request).ConfigureAwait(false);
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new ApiException(0, "Error calling " + url + ": " + ex.Message, ex);
                }
            }
            int status = (int)response.StatusCode;
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
            {
                headers[h.Key] = string.Join(",", h.Value);
            }
            response.Dispose();
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(status, "Error calling " + url + ": " + status + " " + body);
            }
            JObject json;
            try
            {
                json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            }
            catch (JsonException ex)
            {
                throw new ApiException(status, "Error calling " + url + ": the answer is not a JSON object", ex);
            }
            return new ApiResponse<dynamic>(status, headers, new DynamicJsonResponse(json));
        }
    }
}

namespace Autodesk.Forge
{
    public interface IItemsApi
    {
        Configuration Configuration { get; set; }

        Task<ApiResponse<dynamic>> GetItemVersionsAsyncWithHttpInfo(string projectId, string itemId, List<string> filterType = null, List<string> filterId = null, List<string> filterExtensionType = null, List<int?> filterVersionNumber = null, int? pageNumber = null, int? pageLimit = null);
    }

    // GET {BasePath}/data/v1/projects/{projectId}/items/{itemId}/versions
    public class ItemsApi : IItemsApi
    {
        public ItemsApi(Configuration configuration = null)
        {
            Configuration = configuration ?? Configuration.Default;
        }

        public Configuration Configuration { get; set; }

        /// <summary>
        /// The Forge SDK sends these filter and page arguments as query parameters; this stub
        /// ignores them all.
        /// </summary>
        public Task<ApiResponse<dynamic>> GetItemVersionsAsyncWithHttpInfo(string projectId, string itemId, List<string> filterType = null, List<string> filterId = null, List<string> filterExtensionType = null, List<int?> filterVersionNumber = null, int? pageNumber = null, int? pageLimit = null)
        {
            // The filters and pages are not sent: the add-in asks for every version.
            string path = "/data/v1/projects/" + ApiClient.Segment("projectId", projectId) + "/items/" + ApiClient.Segment("itemId", itemId) + "/versions";
            return ApiClient.GetAsync(Configuration, path);
        }
    }

    public interface IDerivativesApi
    {
        Configuration Configuration { get; set; }

        Task<ApiResponse<dynamic>> GetManifestAsyncWithHttpInfo(string urn);
    }

    // GET {BasePath}/modelderivative/v2/designdata/{urn}/manifest
    public class DerivativesApi : IDerivativesApi
    {
        public DerivativesApi(Configuration configuration = null)
        {
            Configuration = configuration ?? Configuration.Default;
        }

        public Configuration Configuration { get; set; }

        public Task<ApiResponse<dynamic>> GetManifestAsyncWithHttpInfo(string urn)
        {
            string path = "/modelderivative/v2/designdata/" + ApiClient.Segment("urn", urn) + "/manifest";
            return ApiClient.GetAsync(Configuration, path);
        }
    }
}

namespace Autodesk.Forge.Model
{
    // A JSON answer.
    public class DynamicJsonResponse
    {
        private readonly JObject m_json;

        public DynamicJsonResponse(JObject json)
        {
            m_json = json ?? new JObject();
        }

        public T ToObject<T>()
        {
            return m_json.ToObject<T>();
        }

        public override string ToString()
        {
            return m_json.ToString(Formatting.None);
        }
    }

    public class Versions
    {
        public List<Version> Data { get; set; }
    }

    public class Version
    {
        public string Id { get; set; }
        public VersionAttributes Attributes { get; set; }
        public VersionRelationships Relationships { get; set; }
    }

    public class VersionAttributes
    {
        public int? VersionNumber { get; set; }
        public VersionExtension Extension { get; set; }
    }

    // Data stays a JObject, so ToString() gives JSON text.
    public class VersionExtension
    {
        public string Type { get; set; }
        public object Data { get; set; }
    }

    public class VersionRelationships
    {
        public VersionDerivatives Derivatives { get; set; }
    }

    public class VersionDerivatives
    {
        public VersionDerivativesData Data { get; set; }
    }

    public class VersionDerivativesData
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }
}
