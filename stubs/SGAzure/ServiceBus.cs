// Stand-in for the SafeGuard cloud SDK: the relay for "SERIAL@gateway" hosts and the remote-logging queue.
using SafeGuard.Core.Utilities.Logging;
using SGAzure.WebAPI;

namespace SGAzure.ServiceBus
{
    public static class Relay
    {
        /// <summary>GET /relay/{serial}?method=...: always holds "resourceuri_proxy" and "ServiceBusAuthorization" (empty when unavailable)</summary>
        public static async Task<Dictionary<string, string>> GetHttpRelayInfo(string serial_number, string web_rpc_method)
        {
            var info = await Common.CloudAsync<Dictionary<string, string>>(HttpMethod.Get, "/relay/" + Common.Segment(serial_number) + "?method=" + Uri.EscapeDataString(web_rpc_method ?? string.Empty));
            info ??= new Dictionary<string, string>();
            info.TryAdd("resourceuri_proxy", string.Empty);
            info.TryAdd("ServiceBusAuthorization", string.Empty);
            return info;
        }
    }

    public class Queue
    {
        private readonly TimeSpan _message_expiration;
        private readonly ILogger _logger;

        public Queue(TimeSpan messageExpiration, ILogger logger)
        {
            _message_expiration = messageExpiration;
            _logger = logger;
        }

        /// <summary>POST /queue/{name}?expires=seconds with the message as the body</summary>
        public async Task EnqueueAsync(string queueName, string message)
        {
            string url = Common.CloudAddress.TrimEnd('/') + "/queue/" + Common.Segment(queueName) + "?expires=" + (int)_message_expiration.TotalSeconds;
            await Common.PostAsJsonAsync<string, string>(url, message ?? string.Empty, default, null, _logger);
        }
    }
}
