// Stands in for the SafeGuard cloud's account service (LoginManager), remote-logging queue (ServiceBus.Queue) and legacy device conversion API.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SafeGuardStandIn
{
    public class CloudAccount
    {
        public string EmailAddress { get; set; } = string.Empty;     // lower case
        public string Password { get; set; } = string.Empty;
        public string UserKey { get; set; } = string.Empty;          // the table storage location of the account's records
    }

    /// <summary>A verification code sent to an address (printed to the console instead of mailed)</summary>
    public record VerificationCode(string Code, DateTime Issued);

    /// <summary>The body of every /login/ call (LoginManager.LoginCredential, plus the codes for /login/add)</summary>
    public record AccountRequest(string? EmailAddress, string? Password, string? VerificationCode, string? SubmittedCode);

    public class PWACaptureDevice
    {
        public bool Active { get; set; }
        public int ID { get; set; }
        public string? Name { get; set; }
        public int CaptureType { get; set; }            // IPCamera 0, Virtual 1, Encoder 2, NVR 3, File 4
        public string? URL { get; set; }
        public int FPS { get; set; }
        public string? DecodeResolution { get; set; }
        public string? DisplayResolution { get; set; }
        public string? RecordResolution { get; set; }
        public bool HideFromLiveDisplay { get; set; }
        public bool MaintainAspectRatio { get; set; }
        public int RecordingOption { get; set; }        // SaveOnMotion 0, SaveContinously 1, SaveNever 2
        public double PreRecordSeconds { get; set; }
        public int PostRecordSeconds { get; set; }
    }

    public class ConvertToContainer
    {
        public int MaximumSupportedCameras { get; set; }
        public byte[]? DeviceList { get; set; }
        public List<PWACaptureDevice>? PWADevices { get; set; }
    }

    public record NVRResult(bool Success, string Message, string Result);

    public partial class CloudService
    {
        public static readonly TimeSpan VERIFICATION_CODE_LIFETIME = TimeSpan.FromMinutes(30);
        public const int QUEUE_CAPACITY = 1000;
        private const string _INVALID_LOGIN = "Invalid email or password";
        private static readonly JsonSerializerOptions _read_options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>Cloud accounts keyed by lower-case email address</summary>
        public ConcurrentDictionary<string, CloudAccount> Accounts { get; } = new ConcurrentDictionary<string, CloudAccount>();

        /// <summary>The last code sent to each lower-case email address</summary>
        public ConcurrentDictionary<string, VerificationCode> VerificationCodes { get; } = new ConcurrentDictionary<string, VerificationCode>();

        /// <summary>Service Bus queues: the messages of each queue name, oldest first</summary>
        public ConcurrentDictionary<string, ConcurrentQueue<string>> Queues { get; } = new ConcurrentDictionary<string, ConcurrentQueue<string>>();

        partial void _MapSetupAccountRoutes(WebApplication app)
        {
            app.MapPost("/login/authorize", (AccountRequest request) => Results.Json(_Authorize(request)));
            app.MapPost("/login/verification", (AccountRequest request) => _SendVerification(request));
            app.MapPost("/login/add", (AccountRequest request) => Results.Text(_AddAccount(request)));
            app.MapPost("/login/reset", (AccountRequest request) => Results.Text(_ResetAccount(request)));
            app.MapPost("/login/delete", (AccountRequest request) => Results.Json(_DeleteAccount(request)));

            app.MapPost("/queue/{name}", async (string name, HttpRequest request) =>
            {
                var queue = Queues.GetOrAdd(name, _ => new ConcurrentQueue<string>());
                queue.Enqueue(await new StreamReader(request.Body).ReadToEndAsync());
                while (queue.Count > QUEUE_CAPACITY && queue.TryDequeue(out _))
                {
                }
                return Results.Ok();
            });
            app.MapGet("/queue/{name}", (string name) => Results.Json(Queues.TryGetValue(name, out var queue) ? queue.ToList() : new List<string>()));

            app.MapPost("/legacyconversion", async (HttpRequest request) =>
            {
                if (request.Query["code"] != "standin")
                {
                    return Results.Unauthorized();
                }
                string body = await new StreamReader(request.Body).ReadToEndAsync();
                string action = request.Query["action"].ToString().ToLowerInvariant();
                return Results.Json(action == "fromlegacy" ? _FromLegacy(body) : action == "tolegacy" || action == "addnew" ? _ToLegacy(body, action == "addnew")
                    : new NVRResult(false, $"Unknown action '{action}'", string.Empty));
            });
        }

        /// <summary>The account's table storage location: the same for an address every time (a reset account keeps its records)</summary>
        public static string UserKeyOf(string email)
        {
            return "user-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..24].ToLowerInvariant();
        }

        #region Accounts

        private static string _Email(AccountRequest request)
        {
            return (request.EmailAddress ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static bool _IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        private object _Authorize(AccountRequest request)
        {
            CloudAccount? account;
            if (Accounts.TryGetValue(_Email(request), out account) && account.Password == request.Password)
            {
                return new { IsAuthorized = true, account.UserKey, Message = string.Empty };
            }
            return new { IsAuthorized = false, UserKey = string.Empty, Message = _INVALID_LOGIN };
        }

        /// <summary>A new random 6-digit code per request: printed to the console and answered as text (the app compares it itself)</summary>
        private IResult _SendVerification(AccountRequest request)
        {
            string email = _Email(request);
            if (!_IsValidEmail(email))
            {
                return Results.BadRequest("eMail Invalid");
            }
            string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            VerificationCodes[email] = new VerificationCode(code, DateTime.Now);
            Console.WriteLine($"Verification code for {email}: {code}");
            return Results.Text(code);
        }

        /// <summary>"" when the account was created, else the reason</summary>
        private string _AddAccount(AccountRequest request)
        {
            string email = _Email(request);
            VerificationCode? sent;
            if (!_IsValidEmail(email))
            {
                return "eMail Invalid";
            }
            if (string.IsNullOrWhiteSpace(request.Password) || request.Password.Length < 6)
            {
                return "Invalid Password";
            }
            if (string.IsNullOrEmpty(request.SubmittedCode) || request.SubmittedCode != request.VerificationCode
                || !VerificationCodes.TryGetValue(email, out sent) || sent.Code != request.VerificationCode)
            {
                return "Invalid Code";
            }
            if (DateTime.Now - sent.Issued > VERIFICATION_CODE_LIFETIME)
            {
                return "Code expired, send a new one";
            }
            if (!Accounts.TryAdd(email, new CloudAccount { EmailAddress = email, Password = request.Password, UserKey = UserKeyOf(email) }))
            {
                return "An account for this email already exists";
            }
            VerificationCodes.TryRemove(email, out _);
            return string.Empty;
        }

        /// <summary>Forgot password: removes the account (not its records) so it can be created again; only while a code sent to the address is valid</summary>
        private string _ResetAccount(AccountRequest request)
        {
            string email = _Email(request);
            VerificationCode? sent;
            if (!VerificationCodes.TryGetValue(email, out sent) || DateTime.Now - sent.Issued > VERIFICATION_CODE_LIFETIME)
            {
                return "No verification code was sent";
            }
            return Accounts.TryRemove(email, out _) ? string.Empty : "No account for this email";
        }

        /// <summary>Removes the account and its table storage records</summary>
        private bool _DeleteAccount(AccountRequest request)
        {
            CloudAccount? account;
            if (!Accounts.TryRemove(_Email(request), out account))
            {
                return false;
            }
            foreach (string key in Tables.Keys.Where(k => k.StartsWith(account.UserKey + "/", StringComparison.Ordinal)))
            {
                Tables.TryRemove(key, out _);
            }
            VerificationCodes.TryRemove(account.EmailAddress, out _);
            return true;
        }

        #endregion

        #region Legacy device conversion

        /// <summary>body = JSON byte[] (base64) of a legacy device list → Result = JSON List&lt;PWACaptureDevice&gt;</summary>
        private static NVRResult _FromLegacy(string body)
        {
            byte[]? bytes;
            try
            {
                bytes = JsonSerializer.Deserialize<byte[]>(body);
            }
            catch (JsonException)
            {
                bytes = null;
            }
            var devices = bytes == null || bytes.Length == 0 ? null : LegacyDevice.Deserialize(bytes);
            if (devices == null)
            {
                return new NVRResult(false, bytes == null || bytes.Length == 0 ? "No legacy device list" : "Invalid legacy device list", string.Empty);
            }
            var pwa_devices = devices.Select(d => new PWACaptureDevice
            {
                Active = d.Enabled, ID = d.DeviceID, Name = d.DeviceName, CaptureType = Array.IndexOf(LegacyDevice.DEVICE_TYPES, d.DeviceType), URL = d.StreamUrl,
                FPS = d.MaxFps, DecodeResolution = d.DecodeSize, DisplayResolution = d.DisplaySize, RecordResolution = d.RecordSize,
                HideFromLiveDisplay = d.HideLive, MaintainAspectRatio = d.KeepAspect, RecordingOption = Array.IndexOf(LegacyDevice.SAVE_MODES, d.SaveMode),
                PreRecordSeconds = d.PreRecordMs / 1000.0, PostRecordSeconds = d.PostRecordSeconds
            }).ToList();
            return new NVRResult(true, $"{pwa_devices.Count} devices", JsonSerializer.Serialize(pwa_devices));
        }

        /// <summary>
        /// body = ConvertToContainer → Result = JSON byte[] of the legacy list with the PWA devices merged in:
        /// tolegacy replaces the devices of the same ID, addnew adds each device at its ID when free, else the first free ID
        /// </summary>
        private static NVRResult _ToLegacy(string body, bool add_new)
        {
            ConvertToContainer? container;
            try
            {
                container = JsonSerializer.Deserialize<ConvertToContainer>(body, _read_options);
            }
            catch (JsonException)
            {
                container = null;
            }
            var devices = container?.DeviceList == null ? null : LegacyDevice.Deserialize(container.DeviceList);
            if (container == null || devices == null)
            {
                return new NVRResult(false, "Invalid legacy device list", string.Empty);
            }
            if (container.PWADevices == null || container.PWADevices.Count == 0)
            {
                return new NVRResult(false, "No devices to convert", string.Empty);
            }
            int maximum = container.MaximumSupportedCameras;
            if (add_new && maximum <= 0)
            {
                return new NVRResult(false, "Maximum supported cameras unknown", string.Empty);
            }

            foreach (var pwa in container.PWADevices)
            {
                bool valid = pwa != null && !string.IsNullOrWhiteSpace(pwa.Name) && pwa.CaptureType >= 0 && pwa.CaptureType < LegacyDevice.DEVICE_TYPES.Length
                    && pwa.RecordingOption >= 0 && pwa.RecordingOption < LegacyDevice.SAVE_MODES.Length && pwa.FPS >= 0 && pwa.PreRecordSeconds >= 0 && pwa.PostRecordSeconds >= 0;
                if (!valid)
                {
                    return new NVRResult(false, $"Invalid device '{pwa?.Name}'", string.Empty);
                }
                var device = new LegacyDevice
                {
                    DeviceID = pwa!.ID, DeviceName = pwa.Name!.Trim(), Enabled = pwa.Active, DeviceType = LegacyDevice.DEVICE_TYPES[pwa.CaptureType], StreamUrl = pwa.URL ?? string.Empty,
                    MaxFps = pwa.FPS, DecodeSize = pwa.DecodeResolution ?? string.Empty, DisplaySize = pwa.DisplayResolution ?? string.Empty,
                    RecordSize = pwa.RecordResolution ?? string.Empty, HideLive = pwa.HideFromLiveDisplay, KeepAspect = pwa.MaintainAspectRatio,
                    SaveMode = LegacyDevice.SAVE_MODES[pwa.RecordingOption], PreRecordMs = (int)Math.Round(pwa.PreRecordSeconds * 1000), PostRecordSeconds = pwa.PostRecordSeconds
                };
                if (add_new)
                {
                    var free = Enumerable.Range(0, maximum).Where(id => !devices.Any(d => d.DeviceID == id)).ToList();
                    if (free.Count == 0)
                    {
                        return new NVRResult(false, $"All {maximum} camera slots are in use", string.Empty);
                    }
                    device.DeviceID = free.Contains(pwa.ID) ? pwa.ID : free[0];
                    devices.Add(device);
                }
                else
                {
                    int index = devices.FindIndex(d => d.DeviceID == pwa.ID);
                    if (index < 0 || (maximum > 0 && pwa.ID >= maximum))
                    {
                        return new NVRResult(false, $"Device {pwa.ID} not found", string.Empty);
                    }
                    devices[index] = device;
                }
            }
            return new NVRResult(true, $"{container.PWADevices.Count} devices {(add_new ? "added" : "converted")}", JsonSerializer.Serialize(LegacyDevice.Serialize(devices)));
        }

        #endregion
    }
}
