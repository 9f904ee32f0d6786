// Stand-in for the SafeGuard cloud SDK: HTTP helpers and the remote configuration lookup.
using System.Text;
using System.Text.Json;
using SafeGuard.Core.Utilities.Logging;

namespace SGAzure.WebAPI
{
    public static class Common
    {
        private static readonly HttpClient _client = new HttpClient();
        private static readonly JsonSerializerOptions _read_options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>Base address of the SafeGuard cloud (the stand-in server), set by Program.cs from wwwroot/appsettings.json</summary>
        public static string CloudAddress { get; set; } = "http://127.0.0.1:5080";

        /// <summary>POST data as JSON; a string is sent verbatim. Returns the raw body when TResult is string, default on any failure.</summary>
        public static Task<TResult?> PostAsJsonAsync<TData, TResult>(string url, TData? data, CancellationToken ct = default, Dictionary<string, string>? headers = null, ILogger? logger = null)
        {
            return SendAsJsonAsync<TData, TResult>(url, HttpMethod.Post, data, headers, logger, ct);
        }

        /// <summary>Same as PostAsJsonAsync with any HTTP method</summary>
        public static async Task<TResult?> SendAsJsonAsync<TData, TResult>(string url, HttpMethod method, TData? data, Dictionary<string, string>? headers, ILogger? logger, CancellationToken ct = default)
        {
            try
            {
                using var request = new HttpRequestMessage(method, url);
                if (data != null)
                {
                    string body = data is string text ? text : JsonSerializer.Serialize(data);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                }
                _AddHeaders(request, headers);

                using var response = await _client.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode)
                {
                    logger?.Write(Loglevel.Debug, "SGAzure.WebAPI.Common", "SendAsJsonAsync", $"{method} {url} : {(int)response.StatusCode}");
                    return default;
                }

                string result = await response.Content.ReadAsStringAsync(ct);
                if (typeof(TResult) == typeof(string))
                {
                    return (TResult)(object)result;
                }
                return JsonSerializer.Deserialize<TResult>(result, _read_options);
            }
            catch (Exception ex)
            {
                logger?.Write(Loglevel.Debug, "SGAzure.WebAPI.Common", "SendAsJsonAsync", $"{method} {url} : {ex.Message}");
                return default;
            }
        }

        /// <summary>GET the body as bytes; empty on failure</summary>
        public static async Task<byte[]> GetByteArrayAsync(string url, Dictionary<string, string> headers)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                _AddHeaders(request, headers);
                using var response = await _client.SendAsync(request);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : new byte[0];
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>Call the cloud at CloudAddress + path</summary>
        internal static Task<TResult?> CloudAsync<TResult>(HttpMethod method, string path, object? data = null)
        {
            return SendAsJsonAsync<object, TResult>(CloudAddress.TrimEnd('/') + path, method, data, null, null);
        }

        /// <summary>Escape one path segment</summary>
        internal static string Segment(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static void _AddHeaders(HttpRequestMessage request, Dictionary<string, string>? headers)
        {
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }
    }

    public static class AzureConfiguration
    {
        /// <summary>GET /config/{name}: the configured value, or defaultValue when unknown or the cloud is not there</summary>
        public static async Task<string> GetOneConfigurationAsync(string name, string defaultValue = "")
        {
            string? value = await Common.CloudAsync<string>(HttpMethod.Get, "/config/" + Common.Segment(name));
            return value ?? defaultValue;
        }
    }
}
