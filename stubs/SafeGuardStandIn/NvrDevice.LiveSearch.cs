// Stands in for the NVR's live view, frame search, MP4 streaming search and clip bookmarks (RPCs, the binary image stream and the MP4 files).
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace SafeGuardStandIn
{
    /// <summary>A frame search of one app connection id: camera, position and picture size</summary>
    public class SearchSession
    {
        public int CameraID { get; set; }
        public DateTime? Time { get; set; }
        public int Width { get; set; } = 160;
        public int Height { get; set; } = 120;
        public string Resolution => $"{Width}x{Height}";
    }

    public partial class NvrDevice
    {
        public const int SEARCH_OK = 0, SEARCH_END = 1, SEARCH_NOT_STARTED = 2;
        public const int FILE_SECONDS = 60, FILE_FPS = 10;               // one MP4 per recorded minute, as long as recording.mp4
        public static readonly string RecordingPath = Path.Combine(AppContext.BaseDirectory, "recording.mp4");
        private static readonly Regex _file_name = new Regex(@"^cam(\d+)_(\d{8}_\d{4})\.(mp4|data)$", RegexOptions.IgnoreCase);
        private readonly Dictionary<string, SearchSession> _search_sessions = new Dictionary<string, SearchSession>();

        /// <summary>The cloud that stores this NVR's clips (set by StandIn)</summary>
        public CloudService? Cloud { get; set; }

        partial void _AddLiveSearchRpcs()
        {
            Rpcs["Users/GetUser"] = r => _ForSessionUser(r, user => _GetUser(r, user));
            Rpcs["Users/GetAuthorizedDevices"] = r => _ForSessionUser(r, user => _ToJson(CamerasOf(_NamedUser(r, user)).Select(c => c.ID)));
            Rpcs["Search/GetAllCameraIDsFromDatabase"] = r => _ForSessionUser(r, user => _ToJson(CamerasOf(_NamedUser(r, user)).Where(c => c.Recordings.Count > 0).Select(c => c.ID)));
            Rpcs["Search/GetNames"] = r => _ForSessionUser(r, user => _ToJson(CamerasOf(_NamedUser(r, user)).Select(c => new { Key = c.ID, Value = c.Name })));
            Rpcs["Cameras/SetCameraNames"] = r => _ForSessionUser(r, user => _SetCameraNames(r, user));
            Rpcs["Video/GetNextFrame"] = r => _ForSessionUser(r, user => _ToJson(_LiveFrame(user, _ReadInt(r.Get("camera_id")), _ReadInt(r.Get("resolution")))));
            Rpcs["Video/GetSampleImage"] = r => _ForSessionUser(r, user => _ToJson(_LiveFrame(user, _ReadInt(r.Get("camera_id")), _ReadInt(r.Get("resolution")))));
            Rpcs["System/GetSystemInformation"] = r => _ForSessionUser(r, user => _GetSystemInformation());
            Rpcs["Search/GetHoursDS"] = r => _ForSessionUser(r, user => _GetHours(r, user));
            Rpcs["Search/GetMinutesDS"] = r => _ForSessionUser(r, user => _GetMinutes(r, user));
            Rpcs["Search/GetStartImageDS"] = r => _ForSessionUser(r, user => _GetStartImage(r, user));
            Rpcs["Search/PlaySingleForward"] = r => _ForSessionUser(r, user => _PlaySingle(r, user, 1));
            Rpcs["Search/PlaySingleReverse"] = r => _ForSessionUser(r, user => _PlaySingle(r, user, -1));
            Rpcs["Search/SetRemoteViewingResolution"] = r => _ForSessionUser(r, user => _SetSearchResolution(r));
            Rpcs["Search/GetLastSearchImageResolution"] = r => _ForSessionUser(r, user => _SearchSession(r, "connection_id").Resolution);
            Rpcs["WebAPI/GetNextDataFile"] = r => _ForSessionUser(r, user => _GetNextDataFile(r, user));
            Rpcs["BookmarksV2/StartMobileBookmarkDS"] = r => _ForSessionUser(r, user => _StartBookmark(r, user));
        }

        /// <summary>GET /framegrab/WebAPI/GetNextImageStream (also with the query escaped into the path as %3F) and /framegrab/WebAPI/GetFile</summary>
        partial void _MapLiveSearchRoutes(WebApplication app)
        {
            app.MapGet("/framegrab/{**path}", (HttpContext context) =>
            {
                string path = context.Request.Path.Value!.Substring("/framegrab/".Length);
                var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in context.Request.Query.Concat(QueryHelpers.ParseQuery(path.Contains('?') ? path.Substring(path.IndexOf('?')) : "")))
                {
                    query[pair.Key] = pair.Value.ToString();
                }
                string method = path.Split('?')[0].TrimEnd('/');
                if (method.Equals("WebAPI/GetNextImageStream", StringComparison.OrdinalIgnoreCase))
                {
                    return _GetNextImageStream(context.Request.Headers["session_id"].ToString(), query);
                }
                if (method.Equals("WebAPI/GetFile", StringComparison.OrdinalIgnoreCase))
                {
                    return _GetFile(query.GetValueOrDefault("file") ?? string.Empty);
                }
                return Results.NotFound($"{SerialNumber}: no GET {method}");
            });
        }

        #region Live view

        /// <summary>UserInformation of "username": the caller's own, anyone's with the SetupUsers right</summary>
        private object _GetUser(RpcRequest request, NvrUser user)
        {
            var target = Users.FirstOrDefault(u => string.Equals(u.Username, request.GetString("username"), StringComparison.OrdinalIgnoreCase));
            if (target == null || (target != user && !HasAuthority(user, _SETUP_USERS)))
            {
                return target == null ? "User not found" : AuthenticationError("the user may not read other users");
            }
            long last_login = target.LastLoginTime == default ? DateTimeOffset.MinValue.ToUnixTimeMilliseconds() : new DateTimeOffset(target.LastLoginTime).ToUnixTimeMilliseconds();
            return _ToJson(new
            {
                target.Username, target.Password, target.DefaultUser, target.AuthorityLevel, target.Authorization,
                CameraAccess = Cameras.Select(c => new { Key = c.ID, Value = target.CameraAccess.TryGetValue(c.ID, out bool access) ? access : target.AuthorityLevel == 0 }),
                LastLoginTime = $"/Date({last_login})/", LoginTimeout = System.Xml.XmlConvert.ToString(SESSION_TIMEOUT),
            });
        }

        private object _SetCameraNames(RpcRequest request, NvrUser user)
        {
            if (!HasAuthority(user, _SETUP_CAMERAS))
            {
                return "User not authorized to set up cameras";
            }
            var names = request.Get("cameraid_to_names");
            if (names.ValueKind != JsonValueKind.Array)
            {
                return "No camera names given";
            }
            foreach (var entry in names.EnumerateArray())
            {
                var camera = Cameras.FirstOrDefault(c => c.ID == _ReadInt(_ReadProperty(entry, "Key")));
                string name = _ReadProperty(entry, "Value").ValueKind == JsonValueKind.String ? _ReadProperty(entry, "Value").GetString()!.Trim() : string.Empty;
                if (camera == null || name.Length == 0)
                {
                    return $"Invalid camera {_ReadProperty(entry, "Key")} or empty name";
                }
                camera.Name = name;
            }
            return "no error";
        }

        /// <summary>FrameData of the camera now; VideoLoss and no picture for a camera the user may not see</summary>
        private object _LiveFrame(NvrUser user, int camera_id, int resolution)
        {
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == camera_id);
            var size = StandInImage.SizeOf(resolution);
            var data = camera == null ? new List<byte[]>() : new List<byte[]> { StandInImage.Png(camera.ID, DateTime.Now, size.Width, size.Height) };
            return new { PacketID = _PacketID(), Data = data, VideoLoss = camera == null };
        }

        /// <summary>9,8,8,9 | PacketID | VideoLoss | status | length | 9,8,8,9 | picture, ints big-endian (StreamToByteUtilities.ConvertTo)</summary>
        private IResult _GetNextImageStream(string session_id, Dictionary<string, string> query)
        {
            byte[] image = Array.Empty<byte>();
            bool video_loss;
            lock (this)
            {
                var user = SessionUser(new RpcRequest("WebAPI/GetNextImageStream", "", session_id));
                if (user == null)
                {
                    return Results.Text(AuthenticationError("invalid session"), statusCode: 401);
                }
                int camera_id = int.TryParse(query.GetValueOrDefault("cameraid"), out int id) ? id : -1;
                video_loss = !CamerasOf(user).Any(c => c.ID == camera_id);
                if (!video_loss)
                {
                    var size = StandInImage.SizeOf(int.TryParse(query.GetValueOrDefault("resolution"), out int resolution) ? resolution : 0);
                    image = StandInImage.Png(camera_id, DateTime.Now, size.Width, size.Height);
                }
            }
            var frame = new byte[21 + image.Length];
            byte[] marker = { 9, 8, 8, 9 };
            marker.CopyTo(frame, 0);
            marker.CopyTo(frame, 17);
            StandInImage.PutInt(frame, 4, _PacketID());
            frame[8] = (byte)(video_loss ? 1 : 0);
            StandInImage.PutInt(frame, 9, video_loss ? 1 : 0);
            StandInImage.PutInt(frame, 13, image.Length);
            image.CopyTo(frame, 21);
            return Results.Bytes(frame, "application/octet-stream");
        }

        private object _GetSystemInformation()
        {
            string ip = Url.Length > 0 ? new Uri(Url).Host : "127.0.0.1";
            return _ToJson(new
            {
                ID = Cloud?.Devices.GetValueOrDefault(SerialNumber)?.ID ?? 0, Success = true, ErrorMessage = "", SerialNumber, InternalIP = ip, ExternalIP = ip, Port = Port.ToString(), Version,
                LastUpdateTime = DateTimeOffset.Now.ToString("o"), MaximumCamerasSupported = MaximumSupportedCameras, MachineKey = "standin-" + SerialNumber,
                Data = new[] { new { Key = "Cameras", Value = Cameras.Count.ToString() }, new { Key = "Users", Value = Users.Count.ToString() }, new { Key = "Sessions", Value = Sessions.Count.ToString() } },
            });
        }

        #endregion

        #region Frame search

        private object _GetHours(RpcRequest request, NvrUser user)
        {
            DateTime day = ParseNvrTime(request.GetString("date")).Date;
            var cameras = CamerasOf(user).Where(c => c.ID == _ReadInt(request.Get("camera_number")) || _ReadInt(request.Get("camera_number")) < 0);
            return _ToJson(cameras.Select(c => new { Key = c.ID, Value = Enumerable.Range(0, 24).Select(h => c.HasRecording(day.AddHours(h), day.AddHours(h + 1))) }));
        }

        private object _GetMinutes(RpcRequest request, NvrUser user)
        {
            DateTime date = ParseNvrTime(request.GetString("date"));
            DateTime hour = date.Date.AddHours(date.Hour);
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == _ReadInt(request.Get("camera_number")));
            return _ToJson(Enumerable.Range(0, 60).Select(m => camera != null && camera.HasRecording(hour.AddMinutes(m), hour.AddMinutes(m + 1))));
        }

        /// <summary>Start a search: the first recorded second at or after selected_date</summary>
        private object _GetStartImage(RpcRequest request, NvrUser user)
        {
            var session = _SearchSession(request, "conection_id");
            session.CameraID = _ReadInt(request.Get("camera_id"));
            DateTime selected = ParseNvrTime(request.GetString("selected_date"));
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == session.CameraID);
            session.Time = camera == null ? null : _NextRecorded(camera, selected);
            return _SearchImage(request, "conection_id", session, session.Time == null ? SEARCH_END : SEARCH_OK, selected);
        }

        /// <summary>Step 1 s of recorded time (|speed| s when faster) forward or back, jumping over gaps; State 1 at the end</summary>
        private object _PlaySingle(RpcRequest request, NvrUser user, int direction)
        {
            var session = _SearchSession(request, "connection_id");
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == session.CameraID);
            if (session.Time == null || camera == null)
            {
                return _SearchImage(request, "connection_id", session, SEARCH_NOT_STARTED, DateTime.Now);
            }
            DateTime time = session.Time.Value.AddSeconds(direction * Math.Max(1, Math.Abs(_ReadInt(request.Get("speed")))));
            DateTime? next = direction > 0 ? _NextRecorded(camera, time) : _PreviousRecorded(camera, time);
            session.Time = next ?? session.Time;
            return _SearchImage(request, "connection_id", session, next == null ? SEARCH_END : SEARCH_OK, session.Time.Value);
        }

        private object _SetSearchResolution(RpcRequest request)
        {
            string[] parts = request.GetString("resolution").ToLowerInvariant().Split('x');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height) || width < 16 || height < 16)
            {
                return "Invalid resolution " + request.GetString("resolution");
            }
            var session = _SearchSession(request, "connection_id");
            session.Width = Math.Min(width, 1920);
            session.Height = Math.Min(height, 1080);
            return session.Resolution;
        }

        private SearchSession _SearchSession(RpcRequest request, string id_name)
        {
            string key = request.SessionID + "/" + _ReadInt(request.Get(id_name));
            if (!_search_sessions.TryGetValue(key, out var session))
            {
                foreach (string ended in _search_sessions.Keys.Where(k => !Sessions.ContainsKey(k.Split('/')[0])).ToList())
                {
                    _search_sessions.Remove(ended);
                }
                session = _search_sessions[key] = new SearchSession();
            }
            return session;
        }

        private string _SearchImage(RpcRequest request, string id_name, SearchSession session, int state, DateTime shown)
        {
            byte[] data = session.Time == null ? Array.Empty<byte>() : StandInImage.Png(session.CameraID, session.Time.Value, session.Width, session.Height);
            return _ToJson(new { Data = data, ConnectionID = _ReadInt(request.Get(id_name)), State = state, sTime = (session.Time ?? shown).ToString(NVR_TIME_FORMAT, CultureInfo.InvariantCulture) });
        }

        /// <summary>The first whole second at or after time inside a recording</summary>
        private static DateTime? _NextRecorded(NvrCamera camera, DateTime time)
        {
            time = _Round(time, TimeSpan.FromSeconds(1), true);
            if (camera.Recordings.Any(r => r.Start <= time && time < r.End))
            {
                return time;
            }
            return camera.Recordings.Where(r => r.Start > time).OrderBy(r => r.Start).Select(r => (DateTime?)r.Start).FirstOrDefault();
        }

        /// <summary>The last whole second at or before time inside a recording</summary>
        private static DateTime? _PreviousRecorded(NvrCamera camera, DateTime time)
        {
            var recording = camera.Recordings.Where(r => r.Start <= time).OrderByDescending(r => r.Start).FirstOrDefault();
            if (recording == null)
            {
                return null;
            }
            DateTime last = time < recording.End ? time : recording.End.AddTicks(-1);
            return _Round(last, TimeSpan.FromSeconds(1), false);
        }

        #endregion

        #region MP4 streaming search and clips

        /// <summary>The recorded minute (one MP4 file) at/after Start (before it for "reverse"; the one after that with GetNextDataFile)</summary>
        private object _GetNextDataFile(RpcRequest request, NvrUser user)
        {
            var file_request = request.Get("request");
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == _ReadInt(_ReadProperty(file_request, "CameraID")));
            DateTime start = ParseNvrTime(_ReadProperty(file_request, "Start").ToString());
            bool reverse = _ReadProperty(file_request, "Direction").ToString().Equals("reverse", StringComparison.OrdinalIgnoreCase);
            DateTime minute = _Round(start, TimeSpan.FromMinutes(1), false);
            if (_ReadProperty(file_request, "GetNextDataFile").ValueKind == JsonValueKind.True)
            {
                minute = minute.AddMinutes(reverse ? -1 : 1);
            }

            DateTime? found = null;
            foreach (var recording in camera?.Recordings ?? new List<NvrRecording>())
            {
                DateTime first = _Round(recording.Start, TimeSpan.FromMinutes(1), true);
                DateTime last = _Round(recording.End.AddSeconds(-FILE_SECONDS), TimeSpan.FromMinutes(1), false);
                DateTime block = reverse ? (minute < last ? minute : last) : (minute > first ? minute : first);
                if (block >= first && block <= last && (found == null || (reverse ? block > found : block < found)))
                {
                    found = block;
                }
            }
            if (found == null)
            {
                return _ToJson(new { Start = "", End = "", Filename = "", TotalFrames = 0, AttemptToReadPastEnd = true, TimeIndex = new string[0], Position = 0, FPS = FILE_FPS, WebAPIPort = Port });
            }
            return _ToJson(new
            {
                Start = _ToNvrTime(found.Value), End = _ToNvrTime(found.Value.AddSeconds(FILE_SECONDS)), Filename = $"cam{camera!.ID}_{found.Value:yyyyMMdd_HHmm}.data",
                TotalFrames = FILE_SECONDS * FILE_FPS, AttemptToReadPastEnd = false, TimeIndex = Enumerable.Range(0, FILE_SECONDS).Select(s => _ToNvrTime(found.Value.AddSeconds(s))),
                Position = 0, FPS = FILE_FPS, FileRequestWebAPIURL = "http://[host]:[port]/framegrab/WebAPI/GetFile?file=[filename]&position=[position]&fps=[fps]", WebAPIPort = Port,
            });
        }

        /// <summary>The MP4 of a recorded minute named like GetNextDataFile's Filename (no session: the browser's video element fetches it)</summary>
        private IResult _GetFile(string file)
        {
            var match = _file_name.Match(file);
            DateTime minute;
            if (!match.Success || !DateTime.TryParseExact(match.Groups[2].Value, "yyyyMMdd_HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out minute))
            {
                return Results.NotFound("Bad file name " + file);
            }
            lock (this)
            {
                var camera = Cameras.FirstOrDefault(c => c.ID == int.Parse(match.Groups[1].Value));
                if (camera == null || !IsRecordedMinute(camera, minute))
                {
                    return Results.NotFound("No recording " + file);
                }
            }
            return Results.File(RecordingPath, "video/mp4", enableRangeProcessing: true);
        }

        /// <summary>Make a clip in the cloud's clip storage for this NVR; needs the ExportVideo right</summary>
        private object _StartBookmark(RpcRequest request, NvrUser user)
        {
            if (!HasAuthority(user, 8))
            {
                return AuthenticationError("user may not export video");
            }
            var camera = CamerasOf(user).FirstOrDefault(c => c.ID == _ReadInt(request.Get("camera_id")));
            DateTime start = ParseNvrTime(request.GetString("start_date"));
            int minutes = Math.Clamp(_ReadInt(request.Get("duration_minutes")), 1, 240);
            if (camera == null || !camera.HasRecording(start, start.AddMinutes(minutes)))
            {
                return $"No recordings for camera {_ReadInt(request.Get("camera_id"))} from {_ToNvrTime(start)} for {minutes} minutes";
            }
            if (Cloud == null)
            {
                return "Cloud not reachable";
            }
            return "Bookmark started: " + Cloud.AddClip(SerialNumber, camera.ID, camera.Name, start, minutes);
        }

        /// <summary>The whole minute is recorded: it has an MP4 file</summary>
        public static bool IsRecordedMinute(NvrCamera camera, DateTime minute)
        {
            return camera.Recordings.Any(r => r.Start <= minute && r.End >= minute.AddSeconds(FILE_SECONDS));
        }

        #endregion

        #region Helpers

        private object _ForSessionUser(RpcRequest request, Func<NvrUser, object> handler)
        {
            var user = SessionUser(request);
            return user == null ? AuthenticationError("invalid session") : handler(user);
        }

        /// <summary>The user named by "username" when the session user is that user or an administrator, else the session user</summary>
        private NvrUser _NamedUser(RpcRequest request, NvrUser user)
        {
            var named = Users.FirstOrDefault(u => string.Equals(u.Username, request.GetString("username"), StringComparison.OrdinalIgnoreCase));
            return named != null && user.AuthorityLevel == 0 ? named : user;
        }

        /// <summary>time rounded down (or up) to a whole unit</summary>
        private static DateTime _Round(DateTime time, TimeSpan unit, bool up)
        {
            return new DateTime((time.Ticks + (up ? unit.Ticks - 1 : 0)) / unit.Ticks * unit.Ticks, time.Kind);
        }

        private static int _PacketID()
        {
            return (int)(DateTime.Now.TimeOfDay.TotalMilliseconds / 100);
        }

        private static string _ToNvrTime(DateTime time)
        {
            return time.ToString(NVR_TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>The result as a JSON string holding JSON, read by the app's ParseResult</summary>
        private static string _ToJson(object value)
        {
            return JsonSerializer.Serialize(value);
        }

        private static JsonElement _ReadProperty(JsonElement element, string name)
        {
            return element.ValueKind != JsonValueKind.Object ? default : element.EnumerateObject().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static int _ReadInt(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int number) ? number : int.TryParse(element.ToString(), out number) ? number : 0;
        }

        #endregion
    }
}
