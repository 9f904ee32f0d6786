// Stand-in for the SafeGuard cloud SDK: per-user configuration records (location = user id, name = key).
using SafeGuard.Core.Utilities.Logging;
using SGAzure.WebAPI;

namespace SGAzure
{
    public static class TableStorage
    {
        public class Record
        {
            public string Data { get; set; } = string.Empty;
        }

        /// <summary>GET /table/{location}/{name}: the record, or null when missing</summary>
        public static async Task<Record?> GetRecordAsync(string location, string name, ILogger logger)
        {
            return await Common.SendAsJsonAsync<object, Record>(_Url(location, name), HttpMethod.Get, null, null, logger);
        }

        /// <summary>PUT /table/{location}/{name} with the JSON text as the body (upsert)</summary>
        public static async Task<bool> SaveRecordAsync(string location, string name, string json)
        {
            return await Common.SendAsJsonAsync<string, string>(_Url(location, name), HttpMethod.Put, json ?? string.Empty, null, null) != null;
        }

        /// <summary>DELETE /table/{location}/{name}</summary>
        public static async Task<bool> DeleteRecordAsync(string location, string name)
        {
            return await Common.SendAsJsonAsync<object, string>(_Url(location, name), HttpMethod.Delete, null, null, null) != null;
        }

        private static string _Url(string location, string name)
        {
            return Common.CloudAddress.TrimEnd('/') + "/table/" + Common.Segment(location) + "/" + Common.Segment(name);
        }
    }
}
