// Stands in for one SafeGuard NVR: its users, cameras, recordings and sessions, and its /framegrab/ RPCs.
using System.Globalization;
using System.Text.Json;

namespace SafeGuardStandIn
{
    public class NvrUser
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int AuthorityLevel { get; set; }                 // UserLevel: Administrator 0, Standard 1, Disabled 2
        public int Authorization { get; set; }                  // UserAuthority flags, All = 127
        public Dictionary<int, bool> CameraAccess { get; set; } = new Dictionary<int, bool>();
        public bool DefaultUser { get; set; }                   // the NVR's default user (cannot be removed)
        public DateTime LastLoginTime { get; set; }             // local time of the last Users/IsAuthorizedRemoteView; default when never
    }

    public record NvrRecording(DateTime Start, DateTime End);

    public class NvrCamera
    {
        public int ID { get; set; }
        public string Name { get; set; } = string.Empty;
        public List<NvrRecording> Recordings { get; } = new List<NvrRecording>();

        public bool HasRecording(DateTime start, DateTime end)
        {
            return Recordings.Any(r => r.Start < end && r.End > start);
        }
    }

    public class NvrSession
    {
        public string Username { get; set; } = string.Empty;
        public DateTime LastUsed { get; set; }
    }

    /// <summary>One RPC call: the method ("Service/Method"), the JSON body and the session_id header</summary>
    public class RpcRequest
    {
        public RpcRequest(string method, string body, string session_id)
        {
            Method = method;
            SessionID = session_id;
            Body = _Parse(body);
            if (Body.ValueKind == JsonValueKind.String)
            {
                Body = _Parse(Body.GetString());      // a JSON string that holds JSON (pre-serialized data)
            }
        }

        public string Method { get; }
        public string SessionID { get; }
        public JsonElement Body { get; }

        /// <summary>A top level property of the body (case-insensitive); default when missing</summary>
        public JsonElement Get(string name)
        {
            return Body.ValueKind != JsonValueKind.Object ? default : Body.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public string GetString(string name)
        {
            JsonElement value = Get(name);
            return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ValueKind == JsonValueKind.Undefined ? string.Empty : value.GetRawText();
        }

        private static JsonElement _Parse(string? text)
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement;
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }

    public partial class NvrDevice
    {
        public const string NVR_TIME_FORMAT = "yyyy MM dd HH:mm:ss.fff";
        public static readonly TimeSpan SESSION_TIMEOUT = TimeSpan.FromMinutes(10);

        public NvrDevice(string serial_number)
        {
            SerialNumber = serial_number;
            Users.Add(new NvrUser { Username = "admin", Password = "admin", AuthorityLevel = 0, Authorization = 127, DefaultUser = true });
            Users.Add(new NvrUser { Username = "user", Password = "user", AuthorityLevel = 1, Authorization = 1 | 8 | 64 });

            DateTime now = DateTime.Now, minute = _Round(now, TimeSpan.FromMinutes(1), false);
            for (int id = 0; id < 4; id++)
            {
                var camera = new NvrCamera { ID = id, Name = $"Camera {id + 1}" };
                for (DateTime end = minute; end > now.AddDays(-10); end = end.AddHours(-5 - id))   // the last 10 days up to now: spans of 4 hours from whole minutes, gaps of 1 (Camera 1) to 4 hours (Camera 4)
                {
                    camera.Recordings.Insert(0, new NvrRecording(end.AddHours(-4), end == minute ? now : end));
                }
                Cameras.Add(camera);
                foreach (var user in Users)
                {
                    user.CameraAccess[id] = true;
                }
            }

            Rpcs["Users/IsAuthorizedRemoteView"] = _IsAuthorizedRemoteView;
            Rpcs["System/GetVersion"] = r => Version;
            Rpcs["Search/GetDaysDS"] = _GetDaysDS;
            _AddLiveSearchRpcs();
            _AddSetupRpcs();
        }

        // The RPCs of each area live in their own file.
        partial void _AddLiveSearchRpcs();
        partial void _AddSetupRpcs();
        partial void _MapLiveSearchRoutes(WebApplication app);

        public string SerialNumber { get; }
        public int Port { get; set; }
        public string Url { get; set; } = string.Empty;
        public string Version { get; set; } = "10.240";
        public List<NvrUser> Users { get; } = new List<NvrUser>();
        public List<NvrCamera> Cameras { get; } = new List<NvrCamera>();
        public Dictionary<string, NvrSession> Sessions { get; } = new Dictionary<string, NvrSession>();

        /// <summary>
        /// RPC handlers keyed "Service/Method" (no trailing '/'); the return value becomes "<Method>Result".
        /// Handlers run under lock(this).
        /// </summary>
        public Dictionary<string, Func<RpcRequest, object>> Rpcs { get; } = new Dictionary<string, Func<RpcRequest, object>>(StringComparer.OrdinalIgnoreCase);

        public void MapRoutes(WebApplication app)
        {
            app.MapPost("/framegrab/{**path}", (Func<HttpContext, Task<IResult>>)HandleRpcAsync);
            _MapLiveSearchRoutes(app);
        }

        /// <summary>POST /framegrab/Service/Method answers {"MethodResult": value}; "System/RestartCapture/" answers {"Result": value}</summary>
        public async Task<IResult> HandleRpcAsync(HttpContext context)
        {
            string method = context.Request.Path.Value!.Substring("/framegrab/".Length);
            Func<RpcRequest, object>? handler;
            if (!Rpcs.TryGetValue(method.TrimEnd('/'), out handler))
            {
                return Results.NotFound($"{SerialNumber}: no RPC {method}");
            }

            string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var request = new RpcRequest(method.TrimEnd('/'), body, context.Request.Headers["session_id"].ToString());
            object result;
            lock (this)
            {
                result = handler(request);
            }
            string key = method.Substring(method.LastIndexOf('/') + 1) + "Result";
            return Results.Json(new Dictionary<string, object> { [key] = result });
        }

        public static string AuthenticationError(string reason)
        {
            return "Authentication Error: " + reason;
        }

        /// <summary>The user of the request's session_id, or null (answer AuthenticationError then). Refreshes the session.</summary>
        public NvrUser? SessionUser(RpcRequest request)
        {
            NvrSession? session;
            if (string.IsNullOrEmpty(request.SessionID) || !Sessions.TryGetValue(request.SessionID, out session))
            {
                return null;
            }
            if (DateTime.Now - session.LastUsed > SESSION_TIMEOUT)
            {
                Sessions.Remove(request.SessionID);
                return null;
            }
            session.LastUsed = DateTime.Now;
            return Users.FirstOrDefault(u => u.Username == session.Username);
        }

        /// <summary>NVR time "yyyy MM dd HH:mm:ss.fff" (other DateTime forms accepted); DateTime.Now when missing</summary>
        public static DateTime ParseNvrTime(string text)
        {
            DateTime time;
            bool ok = DateTime.TryParseExact(text, NVR_TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out time) || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
            return ok ? time : DateTime.Now;
        }

        public IEnumerable<NvrCamera> CamerasOf(NvrUser user)
        {
            return Cameras.Where(c => user.AuthorityLevel == 0 || (user.CameraAccess.TryGetValue(c.ID, out bool access) && access));
        }

        private object _IsAuthorizedRemoteView(RpcRequest request)
        {
            string username = request.GetString("username");
            string password = request.GetString("password");
            var user = Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && u.Password == password && u.AuthorityLevel != 2);
            if (user == null)
            {
                return AuthenticationError("invalid username or password");
            }
            string session_id = Guid.NewGuid().ToString("N");
            Sessions[session_id] = new NvrSession { Username = user.Username, LastUsed = DateTime.Now };
            user.LastLoginTime = DateTime.Now;
            return "Authorized," + session_id;
        }

        /// <summary>One bool per day of the month of "date" (day 1 at index 0): any camera of the user recorded that day</summary>
        private object _GetDaysDS(RpcRequest request)
        {
            var user = SessionUser(request);
            if (user == null)
            {
                return AuthenticationError("invalid session");
            }
            DateTime date = ParseNvrTime(request.GetString("date"));
            var cameras = CamerasOf(user).ToList();
            var days = new bool[DateTime.DaysInMonth(date.Year, date.Month)];
            for (int i = 0; i < days.Length; i++)
            {
                DateTime day = new DateTime(date.Year, date.Month, i + 1);
                days[i] = cameras.Any(c => c.HasRecording(day, day.AddDays(1)));
            }
            return days;
        }
    }
}
