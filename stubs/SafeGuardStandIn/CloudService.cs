// Stands in for the SafeGuard cloud: configuration, device monitor, table storage and the NVR vitals API.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SafeGuardStandIn
{
    public class BasicConnection
    {
        public string ConnectionID { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;       // the site's host: IP, hostname, serial number or SERIAL@gateway
        public string encUser { get; set; } = string.Empty;
        public string encPass { get; set; } = string.Empty;
        public int Port { get; set; }
    }

    public class VitalsResponse
    {
        public string ConnectionID { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool Connectable { get; set; }
        public bool GatewayConnectionAvailable { get; set; }
        public bool InvalidLogin { get; set; }
        public string Version { get; set; } = "0";
        public string RequestErrorMessage { get; set; } = string.Empty;
        public int RecordedDays { get; set; }
    }

    /// <summary>A device-monitor entry (serial number -> address)</summary>
    public record MonitoredDevice(int ID, string SerialNumber, string IP, int Port, string Version);

    public partial class CloudService
    {
        public const string ENCRYPT_KEY_TEXT = "CALLENEX-Digital-vitals";
        private static readonly HttpClient _nvr_client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public int Port { get; set; }
        public string Url { get; set; } = string.Empty;

        /// <summary>Configuration values; "{cloud}" is replaced by Url</summary>
        public Dictionary<string, string> Configuration { get; } = new Dictionary<string, string>
        {
            ["GET_NVR_VITALS_API"] = "{cloud}/vitals?code=standin",
            ["NVR_VIDEOCLIP_SHARE_URL"] = "{cloud}/clipshare",
            ["NVR_LEGACYCONVERSION_API_GETDEVICES"] = "{cloud}/legacyconversion?code=standin",
        };

        public Dictionary<string, MonitoredDevice> Devices { get; } = new Dictionary<string, MonitoredDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Table storage records keyed "location/name"</summary>
        public ConcurrentDictionary<string, string> Tables { get; } = new ConcurrentDictionary<string, string>();

        // The routes of each area live in their own file.
        partial void _MapLiveSearchRoutes(WebApplication app);
        partial void _MapSetupAccountRoutes(WebApplication app);

        public void MapRoutes(WebApplication app)
        {
            _MapLiveSearchRoutes(app);
            _MapSetupAccountRoutes(app);
            app.MapGet("/config/{name}", (string name) =>
            {
                string? value;
                return Configuration.TryGetValue(name, out value) ? Results.Text(value.Replace("{cloud}", Url)) : Results.NotFound();
            });

            app.MapGet("/monitor/basic/{serial}", (string serial) =>
            {
                var device = Devices.GetValueOrDefault(serial);
                return Results.Json(device == null ? new { IP = "Serial Number Not Found", Port = "" } : new { device.IP, Port = device.Port.ToString() });
            });

            app.MapGet("/monitor/verbose/{serial}", (string serial) =>
            {
                var device = Devices.GetValueOrDefault(serial);
                if (device == null)
                {
                    return Results.Json(new { Success = false, SerialNumber = serial, ErrorMessage = "Serial Number Not Found" });
                }
                return Results.Json(new
                {
                    device.ID, Success = true, ErrorMessage = "", device.SerialNumber, InternalIP = device.IP, ExternalIP = device.IP,
                    Port = device.Port.ToString(), device.Version, LastUpdateTime = DateTimeOffset.Now.ToString("o"),
                    MachineKey = "standin-" + device.SerialNumber, Data = new Dictionary<string, string>()
                });
            });

            app.MapGet("/table/{location}/{name}", (string location, string name) =>
            {
                string? data;
                return Tables.TryGetValue(location + "/" + name, out data) ? Results.Json(new { Data = data }) : Results.NotFound();
            });

            app.MapPut("/table/{location}/{name}", async (string location, string name, HttpRequest request) =>
            {
                Tables[location + "/" + name] = await new StreamReader(request.Body).ReadToEndAsync();
                return Results.Ok();
            });

            app.MapDelete("/table/{location}/{name}", (string location, string name) =>
            {
                return Tables.TryRemove(location + "/" + name, out _) ? Results.Ok() : Results.NotFound();
            });

            app.MapPost("/vitals", async (List<BasicConnection> connections) =>
            {
                var results = await Task.WhenAll(connections.Select(_CheckVitalsAsync));
                return Results.Json(results.ToList());
            });
        }

        /// <summary>Decrypt the browser's EncryptAsync output: base64(iv[12] || ciphertext || tag[16]), AES-GCM, key = SHA-256(ENCRYPT_KEY_TEXT). Null when invalid.</summary>
        public static string? Decrypt(string encrypted)
        {
            try
            {
                byte[] all = Convert.FromBase64String(encrypted);
                byte[] cipher = all[12..^16];
                byte[] plain = new byte[cipher.Length];
                using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(ENCRYPT_KEY_TEXT)), 16);
                aes.Decrypt(all[..12], cipher, all[^16..], plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>http://ip:port of the connection's NVR, as the app resolves it: no '.' means a serial number (or SERIAL@gateway)</summary>
        private string? _ResolveAddress(BasicConnection connection)
        {
            string host = connection.SerialNumber ?? string.Empty;
            if (!host.Contains('.'))
            {
                var device = Devices.GetValueOrDefault(host.EndsWith("@gateway", StringComparison.OrdinalIgnoreCase) ? host[..^"@gateway".Length] : host);
                return device == null ? null : $"http://{device.IP}:{device.Port}";
            }
            return $"http://{host}:{(connection.Port > 0 ? connection.Port : 80)}";
        }

        private async Task<VitalsResponse> _CheckVitalsAsync(BasicConnection connection)
        {
            var vitals = new VitalsResponse { ConnectionID = connection.ConnectionID, SerialNumber = connection.SerialNumber };
            string? username = Decrypt(connection.encUser);
            string? password = Decrypt(connection.encPass);
            string? address = _ResolveAddress(connection);
            if (username == null || password == null)
            {
                vitals.InvalidLogin = true;
                vitals.RequestErrorMessage = "Credentials could not be decrypted";
                return vitals;
            }
            if (address == null)
            {
                vitals.RequestErrorMessage = "Serial Number Not Found";
                return vitals;
            }

            JsonElement? login = await _PostRpcAsync(address, "Users/IsAuthorizedRemoteView", new { username, password }, null);
            if (login == null)
            {
                vitals.RequestErrorMessage = "No Connection";
                return vitals;
            }
            vitals.Connectable = true;
            string[] login_values = login.Value.ToString().Split(',');
            if (login.Value.ToString().Contains("Authentication Error:") || login_values.Length < 2)
            {
                vitals.InvalidLogin = true;
                vitals.RequestErrorMessage = "Invalid Login";
                return vitals;
            }

            JsonElement? version = await _PostRpcAsync(address, "System/GetVersion", "", login_values[1]);
            vitals.Version = string.IsNullOrEmpty(version?.ToString()) ? "0" : version.Value.ToString();

            var date = DateTime.Now.ToString(NvrDevice.NVR_TIME_FORMAT);
            JsonElement? days = await _PostRpcAsync(address, "Search/GetDaysDS", new { username, date }, login_values[1]);
            if (days?.ValueKind == JsonValueKind.Array)
            {
                vitals.RecordedDays = days.Value.EnumerateArray().Count(d => d.ValueKind == JsonValueKind.True);
            }
            return vitals;
        }

        /// <summary>POST an RPC to an NVR: the "<Method>Result" value, or null when the NVR did not answer</summary>
        private static async Task<JsonElement?> _PostRpcAsync(string address, string method, object data, string? session_id)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{address}/framegrab/{method}");
                request.Content = new StringContent(data as string ?? JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                if (session_id != null)
                {
                    request.Headers.Add("session_id", session_id);
                }
                using var response = await _nvr_client.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                JsonElement result;
                string key = method.Substring(method.LastIndexOf('/') + 1) + "Result";
                return document.RootElement.TryGetProperty(key, out result) ? result.Clone() : document.RootElement.Clone();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
