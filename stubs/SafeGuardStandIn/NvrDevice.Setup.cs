// Stands in for the NVR's setup RPCs: its users (Users/*), its capture devices (Cameras/*) and restarts (System/Restart*).
using System.Text.Json;
using System.Xml;

namespace SafeGuardStandIn
{
    /// <summary>
    /// One capture device of the NVR's legacy device list. The list travels as UTF-8 JSON bytes of a LegacyDeviceList
    /// (the stand-in's own format); the NVR and the cloud conversion API both read and write it through this class.
    /// </summary>
    public class LegacyDevice
    {
        public const string FORMAT = "SafeGuardStandIn.LegacyDevices/1";
        public static readonly string[] DEVICE_TYPES = { "IPCamera", "Virtual", "Encoder", "NVR", "File" };    // PWACaptureType order
        public static readonly string[] SAVE_MODES = { "Motion", "Continuous", "Never" };                      // ImageSaveType order

        public int DeviceID { get; set; }
        public string DeviceName { get; set; } = string.Empty;
        public bool Enabled { get; set; } = true;
        public string DeviceType { get; set; } = DEVICE_TYPES[0];
        public string StreamUrl { get; set; } = string.Empty;
        public int MaxFps { get; set; } = 10;
        public string DecodeSize { get; set; } = string.Empty;       // "" = as the camera sends it
        public string DisplaySize { get; set; } = string.Empty;      // "" = the decode size
        public string RecordSize { get; set; } = string.Empty;       // "" = the decode size
        public bool HideLive { get; set; }
        public bool KeepAspect { get; set; } = true;
        public string SaveMode { get; set; } = SAVE_MODES[0];
        public int PreRecordMs { get; set; } = 1000;
        public int PostRecordSeconds { get; set; } = 10;

        public static byte[] Serialize(IEnumerable<LegacyDevice> devices)
        {
            return JsonSerializer.SerializeToUtf8Bytes(new LegacyDeviceList { Format = FORMAT, Devices = devices.OrderBy(d => d.DeviceID).ToList() });
        }

        /// <summary>The devices of a legacy device list; null when the bytes are not a valid list</summary>
        public static List<LegacyDevice>? Deserialize(byte[] bytes)
        {
            try
            {
                var list = JsonSerializer.Deserialize<LegacyDeviceList>(bytes);
                var devices = list?.Format == FORMAT ? list.Devices : null;
                bool valid = devices != null && devices.All(d => d != null && d.DeviceID >= 0 && DEVICE_TYPES.Contains(d.DeviceType) && SAVE_MODES.Contains(d.SaveMode))
                    && devices.Select(d => d.DeviceID).Distinct().Count() == devices.Count;
                return valid ? devices : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public class LegacyDeviceList
    {
        public string Format { get; set; } = string.Empty;
        public List<LegacyDevice>? Devices { get; set; }
    }

    /// <summary>A System/* restart or shutdown the NVR was asked for (Kind = the method name, e.g. "RestartCapture")</summary>
    public record NvrRestart(string Kind, DateTime Time, List<int> DeviceIDs);

    public partial class NvrDevice
    {
        // UserAuthority flags
        private const int _SETUP_CAMERAS = 2;
        private const int _SETUP_USERS = 4;
        private const int _SHUTDOWN = 16;

        public int MaximumSupportedCameras { get; set; } = 8;
        public List<LegacyDevice> CaptureDevices { get; } = new List<LegacyDevice>();
        public List<NvrRestart> Restarts { get; } = new List<NvrRestart>();
        public bool CaptureRunning { get; set; } = true;

        partial void _AddSetupRpcs()
        {
            foreach (var camera in Cameras)
            {
                CaptureDevices.Add(new LegacyDevice
                {
                    DeviceID = camera.ID, DeviceName = camera.Name, StreamUrl = $"rtsp://127.0.0.1/cam{camera.ID}", MaxFps = 10,
                    DecodeSize = "1280x720", DisplaySize = "640x480", SaveMode = "Continuous"
                });
            }

            Rpcs["Users/GetUsers"] = _GetUsers;
            Rpcs["Users/AddUser"] = _AddUser;
            Rpcs["Users/UpdateUser"] = _UpdateUser;
            Rpcs["Users/RemoveUser"] = _RemoveUser;
            Rpcs["Cameras/LoadDevices"] = _LoadDevices;
            Rpcs["Cameras/SaveDevices"] = _SaveDevices;
            Rpcs["Cameras/GetMaximumSupportedCameras"] = r => SessionUser(r) == null ? AuthenticationError("invalid session") : MaximumSupportedCameras;
            foreach (string kind in new[] { "RestartCapture", "StopCapture", "RestartApplication", "RestartMachine", "ShutDownApplication" })
            {
                Rpcs["System/" + kind] = r => _Restart(r, kind);
            }
        }

        /// <summary>The user is enabled and is an administrator or holds every flag of authority</summary>
        public static bool HasAuthority(NvrUser user, int authority)
        {
            return user.AuthorityLevel == 0 || (user.AuthorityLevel != 2 && (user.Authorization & authority) == authority);
        }

        public NvrUser? FindUser(string username)
        {
            return Users.FirstOrDefault(u => u.Username == username) ?? Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        #region Users

        /// <summary>List&lt;UserInformation&gt; as JSON (all users with SetupUsers authority, else the caller only)</summary>
        private object _GetUsers(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null)
            {
                return AuthenticationError("invalid session");
            }
            var users = HasAuthority(user, _SETUP_USERS) ? Users : new List<NvrUser> { user };
            var list = users.Select(u => new
            {
                u.Username, u.Password, u.DefaultUser, u.AuthorityLevel, u.Authorization,
                CameraAccess = u.CameraAccess.Keys.Union(Cameras.Select(c => c.ID)).Order()
                    .Select(id => new { Key = id, Value = u.CameraAccess.TryGetValue(id, out bool access) ? access : u.AuthorityLevel == 0 }),
                LastLoginTime = _MicrosoftDate(u.LastLoginTime),
                LoginTimeout = XmlConvert.ToString(SESSION_TIMEOUT)
            });
            // WCF writes dates as "\/Date(ms)\/" ("\/" is an escaped '/', so this leaves every other value as it was)
            return JsonSerializer.Serialize(list).Replace("\"/Date(", "\"\\/Date(").Replace(")/\"", ")\\/\"");
        }

        /// <summary>{"user": UserInformation} → bool; false when the name is taken or the user is invalid</summary>
        private object _AddUser(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null || !HasAuthority(user, _SETUP_USERS))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not set up users");
            }
            var added = _ReadUser(request.Get("user"));
            if (added == null || FindUser(added.Username) != null)
            {
                return false;
            }
            if (added.AuthorityLevel == 0 && user.AuthorityLevel != 0)
            {
                return AuthenticationError("only an administrator may add an administrator");
            }
            _SetDefaultUser(added);
            Users.Add(added);
            return true;
        }

        /// <summary>{"find_username", "user": UserInformation} → bool; renames keep the user's sessions</summary>
        private object _UpdateUser(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null || !HasAuthority(user, _SETUP_USERS))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not set up users");
            }
            var target = FindUser(request.GetString("find_username"));
            var changed = _ReadUser(request.Get("user"));
            if (target == null || changed == null)
            {
                return false;
            }
            var same_name = FindUser(changed.Username);
            if (same_name != null && same_name != target)
            {
                return false;
            }
            if ((target.AuthorityLevel == 0 || changed.AuthorityLevel == 0) && user.AuthorityLevel != 0)
            {
                return AuthenticationError("only an administrator may change an administrator");
            }
            if (target.AuthorityLevel == 0 && changed.AuthorityLevel != 0 && !Users.Any(u => u != target && u.AuthorityLevel == 0))
            {
                return false;       // the last administrator stays one
            }

            foreach (var session in Sessions.Values.Where(s => s.Username == target.Username))
            {
                session.Username = changed.Username;
            }
            target.Username = changed.Username;
            target.Password = changed.Password;
            target.AuthorityLevel = changed.AuthorityLevel;
            target.Authorization = changed.Authorization;
            target.CameraAccess = changed.CameraAccess;
            target.DefaultUser = changed.DefaultUser;
            _SetDefaultUser(target);
            return true;
        }

        /// <summary>{"username"} → bool; the default user and the last administrator are not removed</summary>
        private object _RemoveUser(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null || !HasAuthority(user, _SETUP_USERS))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not set up users");
            }
            var target = FindUser(request.GetString("username"));
            if (target == null || target.DefaultUser || (target.AuthorityLevel == 0 && !Users.Any(u => u != target && u.AuthorityLevel == 0)))
            {
                return false;
            }
            if (target.AuthorityLevel == 0 && user.AuthorityLevel != 0)
            {
                return AuthenticationError("only an administrator may remove an administrator");
            }
            Users.Remove(target);
            foreach (var session_id in Sessions.Where(s => s.Value.Username == target.Username).Select(s => s.Key).ToList())
            {
                Sessions.Remove(session_id);
            }
            return true;
        }

        /// <summary>A user from a UserInformation object; null when it has no name or password or a bad level</summary>
        private static NvrUser? _ReadUser(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var user = new NvrUser
            {
                Username = _UserField(element, "Username").ValueKind == JsonValueKind.String ? _UserField(element, "Username").GetString()!.Trim() : string.Empty,
                Password = _UserField(element, "Password").ValueKind == JsonValueKind.String ? _UserField(element, "Password").GetString()! : string.Empty,
                DefaultUser = _UserField(element, "DefaultUser").ValueKind == JsonValueKind.True,
                AuthorityLevel = _UserInt(_UserField(element, "AuthorityLevel")),
                Authorization = _UserInt(_UserField(element, "Authorization")) & 127
            };
            JsonElement access = _UserField(element, "CameraAccess");
            if (access.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in access.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object))
                {
                    user.CameraAccess[_UserInt(_UserField(item, "Key"))] = _UserField(item, "Value").ValueKind == JsonValueKind.True;
                }
            }
            bool valid = user.Username.Length > 0 && user.Password.Length > 0 && user.AuthorityLevel >= 0 && user.AuthorityLevel <= 2;
            return valid ? user : null;
        }

        /// <summary>Only one default user: a user that became the default takes it from the others</summary>
        private void _SetDefaultUser(NvrUser user)
        {
            if (user.DefaultUser)
            {
                foreach (var other in Users.Where(u => u != user))
                {
                    other.DefaultUser = false;
                }
            }
        }

        private static JsonElement _UserField(JsonElement element, string name)
        {
            return element.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static int _UserInt(JsonElement element)
        {
            int value;
            return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value) ? value : -1;
        }

        private static string _MicrosoftDate(DateTime time)
        {
            // Writes only the UTC milliseconds, unlike WCF's JSON serializer, which also appends
            // the local offset (as in /Date(ms+0100)/) for a DateTime that is not UTC.
            // LastLoginTime is local time, so a reader that relies on that offset gets none here.
            long ms = time == default ? DateTimeOffset.MinValue.ToUnixTimeMilliseconds() : new DateTimeOffset(time).ToUnixTimeMilliseconds();
            return $"/Date({ms})/";
        }

        #endregion

        #region Devices

        /// <summary>"" → the legacy device list as a JSON string holding a quoted base64 string (what the app reads as byte[])</summary>
        private object _LoadDevices(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null || !HasAuthority(user, _SETUP_CAMERAS))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not set up cameras");
            }
            return JsonSerializer.Serialize(LegacyDevice.Serialize(CaptureDevices));
        }

        /// <summary>
        /// {"serialized_devices":[byte ints]} → a message. Cameras follow the devices (names; a new device ID adds a camera).
        /// The app counts any authorized answer as success, so an invalid list fails the HTTP call instead.
        /// </summary>
        private object _SaveDevices(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null || !HasAuthority(user, _SETUP_CAMERAS))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not set up cameras");
            }
            JsonElement data = request.Get("serialized_devices");
            byte[]? bytes = null;
            if (data.ValueKind == JsonValueKind.Array && data.EnumerateArray().All(b => b.ValueKind == JsonValueKind.Number && b.TryGetByte(out _)))
            {
                bytes = data.EnumerateArray().Select(b => b.GetByte()).ToArray();
            }
            else if (data.ValueKind == JsonValueKind.String && data.TryGetBytesFromBase64(out byte[]? base64))
            {
                bytes = base64;
            }
            var devices = bytes == null ? null : LegacyDevice.Deserialize(bytes);
            if (devices == null || devices.Any(d => d.DeviceID >= MaximumSupportedCameras))
            {
                throw new BadHttpRequestException($"{SerialNumber}: invalid device list");
            }

            CaptureDevices.Clear();
            CaptureDevices.AddRange(devices.OrderBy(d => d.DeviceID));
            foreach (var device in CaptureDevices)
            {
                var camera = Cameras.FirstOrDefault(c => c.ID == device.DeviceID);
                if (camera == null)
                {
                    camera = new NvrCamera { ID = device.DeviceID };
                    Cameras.Insert(Cameras.Count(c => c.ID < device.DeviceID), camera);
                }
                camera.Name = device.DeviceName;
            }
            return $"Saved {CaptureDevices.Count} devices";
        }

        /// <summary>System/RestartCapture/ etc. → a message (key "Result"); recorded in Restarts</summary>
        private object _Restart(RpcRequest request, string kind)
        {
            var user = SessionUser(request);
            bool capture = kind == "RestartCapture" || kind == "StopCapture";
            if (user == null || !(HasAuthority(user, _SHUTDOWN) || (capture && HasAuthority(user, _SETUP_CAMERAS))))
            {
                return AuthenticationError(user == null ? "invalid session" : "the user may not restart the NVR");
            }
            JsonElement ids = request.Get("device_ids_to_restart");
            var device_ids = ids.ValueKind == JsonValueKind.Array ? ids.EnumerateArray().Select(_UserInt).Where(id => id >= 0).ToList() : new List<int>();
            Restarts.Add(new NvrRestart(kind, DateTime.Now, device_ids));
            CaptureRunning = kind != "StopCapture" && kind != "ShutDownApplication";
            string devices = capture ? $" ({(device_ids.Count == 0 ? "all" : string.Join(",", device_ids))} devices)" : string.Empty;
            return $"{kind}{devices} at {DateTime.Now.ToString(NVR_TIME_FORMAT)}";
        }

        #endregion
    }
}
