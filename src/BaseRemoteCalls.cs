/*
 * Builds request URIs for remote "framegrab" RPC calls to a recorder and sends them, either
 * posting JSON and parsing the "<method>Result" property of the reply, or downloading raw bytes.
 * It also defines the data types exchanged with the recorder. Per-connection state lives in an
 * injected ISectionableCache, in sections named from ConnectionInformation.GetKey() plus a method
 * or ConnectionCacheKeysEnum name: session id, version, resolved host, port, scheme and URI, last
 * activity time and optional response copies. A typical call runs PostRPCEx, then the optional
 * cache lookup, then PostRPC and GetConnectionUriAsync, then ParseResult. GetConnectionUriAsync
 * picks one of three routes: a relay for "@gateway" hosts, a device lookup for bare serial
 * numbers, or a direct host and port. The scheme is held in a static field, so UseHttps on any
 * instance affects all of them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using SGAzure.AzureTable;
using SGAzure.DeviceUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp
{
    public class BaseRemoteCalls
    {
        /// <summary>
        /// Settings for one capture device. Every value-typed member has an explicit default, so an
        /// object built without assignments is an inactive IPCamera with zero FPS and zero pre- and
        /// post-record seconds.
        /// </summary>
        public class PWACaptureDevice
        {
            public bool Active { get; set; } = false;
            public int ID { get; set; } = 0;
            public string Name { get; set; }
            public PWACaptureType CaptureType { get; set; } = PWACaptureType.IPCamera;
            public string URL { get; set; }
            public int FPS { get; set; } = 0;
            public string DecodeResolution { get; set; }
            public string DisplayResolution { get; set; }
            public string RecordResolution { get; set; }
            public bool HideFromLiveDisplay { get; set; } = false;
            public bool MaintainAspectRatio { get; set; } = false;
            public ImageSaveType RecordingOption { get; set; }
            public double PreRecordSeconds { get; set; } = 0;
            public int PostRecordSeconds { get; set; } = 0;
        }
        /// <summary>
        /// Groups a camera limit, a raw byte form of a device list and the typed PWACaptureDevice
        /// list in one object.
        /// </summary>
        public class ConvertToContainer
        {
            public int MaximumSupportedCameras { get; set; }
            public byte[] DeviceList { get; set; }
            public List<PWACaptureDevice> PWADevices { get; set; }
        }
        /// <summary>
        /// Member names, not numbers, matter here: ToString() of these members forms cache section
        /// and key names, such as "&lt;key&gt;.SessionID". Renaming a member orphans entries
        /// already cached under the old name.
        /// </summary>
        public enum ConnectionCacheKeysEnum
        {
            UseGateway = 0,
            SessionID = 1,
            LastActivity = 2,
            Host = 3,
            Port = 4,
            Version = 5,
            URI = 6,
            HttpScheme = 7
        };
        /// <summary>
        /// All = 127 is the OR of the six one-bit members 1, 2, 4, 8, 16, 32 and 64. LiveView is 0,
        /// so it occupies no bit of its own.
        /// </summary>
        [Flags]
        public enum UserAuthority
        {
            LiveView = 0,
            SearchView = 1,
            SetupCameras = 2,
            SetupUsers = 4,
            ExportVideo = 8,
            Shutdown = 16,
            PTZControl = 32,
            RemoteAccess = 64,
            All = 127
        }

        public enum UserLevel
        {
            Administrator,
            Standard,
            Disabled
        }
        public enum PWACaptureType
        {
            IPCamera = 0,
            Virtual = 1,
            Encoder = 2,
            NVR = 3,
            File = 4,

        }
        /// <summary>
        /// Holds login details and camera access. CameraAccess pairs an integer with a bool flag.
        /// </summary>
        public class UserInformation
        {
            private string _Username;
            private string _Password;
            private bool _DefaultUser;
            private int _AuthorityLevel;
            private int _Authorization;
            private List<KeyValuePair<int, bool>> _CameraAccess;

            private DateTime _LastLoginTime;
            private string _LoginTimeout;

            private string _SessionID;

            public string Username { get { return _Username; } set { _Username = value; } }
            public string Password { get { return _Password; } set { _Password = value; } }
            public bool DefaultUser { get { return _DefaultUser; } set { _DefaultUser = value; } }
            public int AuthorityLevel { get { return _AuthorityLevel; } set { _AuthorityLevel = value; } }
            public int Authorization { get { return _Authorization; } set { _Authorization = value; } }
            public List<KeyValuePair<int, bool>> CameraAccess { get { return _CameraAccess; } set { _CameraAccess = value; } }

            public DateTime LastLoginTime { get { return _LastLoginTime; } set { _LastLoginTime = value; } }
            public string LoginTimeout { get { return _LoginTimeout; } set { _LoginTimeout = value; } }

            public string SessionID { get { return _SessionID; } set { _SessionID = value; } }

            /// <summary>
            /// CameraAccess starts empty rather than null, and the timeout starts at ten minutes.
            /// Through SetTimeout, LoginTimeout then holds the xs:duration text "PT10M".
            /// </summary>
            public UserInformation()
            {
                CameraAccess = new List<KeyValuePair<int, bool>>();
                SetTimeout(new TimeSpan(0, 10, 0));
            }
            /// <summary>
            /// Returns the login timeout as a TimeSpan object
            /// </summary>
            public TimeSpan GetTimeout()
            {
                // Parses the xs:duration text kept in _LoginTimeout. If LoginTimeout was assigned
                // text that is not a duration, this throws FormatException instead of returning a
                // default.
                return System.Xml.XmlConvert.ToTimeSpan(_LoginTimeout);
            }
            public void SetTimeout(TimeSpan timespan)
            {
                // Stores the timespan as xs:duration text, so the string property and GetTimeout
                // stay convertible in both directions; for example, 90 seconds becomes "PT1M30S".
                _LoginTimeout = System.Xml.XmlConvert.ToString(timespan);
            }
            public override string ToString()
            {
                return _Username;
            }
        }
        /// <summary>
        /// One image returned by a search. Its timestamp arrives as text in sTime and is exposed as
        /// a DateTime in Time.
        /// </summary>
        public class SearchImage
        {
            private byte[] _Data;
            private DateTime _Time;
            private int _ConnectionID;
            private int _State;
            private string _sTime;

            public byte[] Data { get { return _Data; } set { _Data = value; } }
            /// <summary>
            /// The setter discards its value. Time changes only when a non-blank sTime is assigned.
            /// </summary>
            public DateTime Time { get { return _Time; } set { } }
            public int ConnectionID { get { return _ConnectionID; } set { _ConnectionID = value; } }
            public int State { get { return _State; } set { _State = value; } }
            public string sTime
            {
                get { return _sTime; }
                // Assigning sTime also updates Time. Null or whitespace leaves Time at its
                // previous value, while text that does not match date_format makes ParseExact
                // throw FormatException.
                set
                {
                    _sTime = value;
                    if (!string.IsNullOrWhiteSpace(_sTime))
                    {
                        // date_format uses spaces between year, month and day, then a 24-hour time
                        // with three millisecond digits, parsed with the invariant culture.
                        _Time = DateTime.ParseExact(sTime, date_format, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            public SearchImage()
            {
            }

        }
        public class CameraFrameData
        {
            public byte[] Data { get; set; }
            public bool VideoLoss { get; set; } = false;
        }

        /// <summary>
        /// One packet of frame data, made of a list of byte arrays plus a video-loss flag.
        /// </summary>
        public class FrameData
        {
            private int _PacketID;

            private List<byte[]> _Data;

            private bool _VideoLoss;

            public int PacketID { get { return _PacketID; } set { _PacketID = value; } }
            public List<byte[]> Data { get { return _Data; } set { _Data = value; } }
            public bool VideoLoss { get { return _VideoLoss; } set { _VideoLoss = value; } }

            /// <summary>
            /// The constructor gives Data an empty list, so callers can Add without a null check.
            /// </summary>
            public FrameData()
            {
                _Data = new List<byte[]>();
                _VideoLoss = false;
            }
        }
        public class ConnectionInformation
        {
            public string ID { get; set; } = null;
            public string SiteName { get; set; } = null;
            public List<string> Sites { get; set; } = new List<string>();
            public string Host { get; set; } = null;
            public string Username { get; set; } = null;
            public string Password { get; set; } = null;
            public int Port { get; set; } = 0;
            public int CamerasPerRow { get; set; } = 0;
            public int ImageQuality { get; set; } = 0;
            public int ImageQualitySingleView { get; set; } = 4;
            public bool ImageTransitionSmoothing { get; set; } = false;
            public string SerialNumber { get; set; } = null;
            public bool Connected { get; set; } = false;
            public DateTime? Search { get; set; } = null;
            /// <summary>
            /// -1 is the initial value.
            /// </summary>
            private int _StartCameraID = -1;
            public int StartCameraID
            {
                get
                {
                    return _StartCameraID;
                }
                set
                {
                    _StartCameraID = value;
                }
            }

            public bool IsSerialNumber()
            {
                return IsSerialNumber(Host);
            }
            /// <summary>
            /// A host counts as a bare serial number when it is non-blank and contains neither '.'
            /// nor '@'. For example, "AB12CD" passes, while "ab12@gateway" and "nvr.local" do not.
            /// </summary>
            public bool IsSerialNumber(string host)
            {
                bool isserialnumber_only = false;
                if (!string.IsNullOrWhiteSpace(host))
                {
                    isserialnumber_only = (!host.Contains(".")) && (!host.Contains("@"));
                }
                return isserialnumber_only;
            }

            public bool IsGateway(string host, out string serialnumber)
            {
                string gateway_suffix = "@gateway";
                serialnumber = string.Empty;
                bool isgateway = false;
                if (!string.IsNullOrWhiteSpace(host))
                {
                    isgateway = (!host.Contains(".")) && (host.ToLower().EndsWith(gateway_suffix));
                    if (isgateway)
                    {
                        serialnumber = host.ToLower().Replace(gateway_suffix, string.Empty);
                    }
                }
                return isgateway;
            }
            public bool IsGateway(out string serialnumber)
            {
                return IsGateway(Host, out serialnumber);
            }
            public bool IsGateway()
            {
                string serialnumber;
                return IsGateway(Host, out serialnumber);
            }
            /// <summary>
            /// Assigns a new GUID on first use, which changes ID itself. Every cache section for
            /// this connection is prefixed with this value, so an object with a different or empty
            /// ID does not see another object's session, host info or cached responses.
            /// </summary>
            public string GetKey()
            {
                if (string.IsNullOrEmpty(ID))
                {
                    ID = Guid.NewGuid().ToString();
                }
                return ID;
            }

            public override string ToString()
            {
                // This text appears in log messages and in OperationTimer descriptions.
                return "Host : " + Host + " , Port : " + Port.ToString();
            }

        }
        /// <summary>
        /// Describes a data file returned to the caller. The constructor-free defaults are FPS 10
        /// and WebAPIPort 80, and every string starts empty rather than null.
        /// </summary>
        public class GetDatafileResult
        {
            private string _Start = string.Empty;
            private string _End = string.Empty;
            private string _Filename = string.Empty;
            private int _TotalFrames;
            private bool _AttemptToReadPastEnd;
            private List<string> _TimeIndex = new List<string>();
            private int _Position;
            private int _FPS = 10;
            private string _FFMPEGPath = string.Empty;
            private string _TranscodingWorkPath = string.Empty;
            private string _FileRequestWebAPIURL = string.Empty;
            private int _WebAPIPort = 80;
            public string Start { get { return _Start; } set { _Start = value; } }
            public string End { get { return _End; } set { _End = value; } }
            public string Filename { get { return _Filename; } set { _Filename = value; } }
            public int TotalFrames { get { return _TotalFrames; } set { _TotalFrames = value; } }
            public bool AttemptToReadPastEnd { get { return _AttemptToReadPastEnd; } set { _AttemptToReadPastEnd = value; } }
            public List<string> TimeIndex { get { return _TimeIndex; } set { _TimeIndex = value; } }
            public int Position { get { return _Position; } set { _Position = value; } }
            public int FPS { get { return _FPS; } set { _FPS = value; } }
            public string FFMPEGPath { get { return _FFMPEGPath; } set { _FFMPEGPath = value; } }
            public string TranscodingWorkPath { get { return _TranscodingWorkPath; } set { _TranscodingWorkPath = value; } }
            public string FileRequestWebAPIURL { get { return _FileRequestWebAPIURL; } set { _FileRequestWebAPIURL = value; } }
            public int WebAPIPort { get { return _WebAPIPort; } set { _WebAPIPort = value; } }
            public GetDatafileResult()
            {
                TimeIndex = new List<string>();
            }
        }

        public enum ImageSaveType
        {
            SaveOnMotion = 0,
            SaveContinously = 1,
            SaveNever = 2
        }

        /// <summary>
        /// ConvertToNVRDirection sends these names lowercased, for example SingleReverse becomes
        /// "singlereverse".
        /// </summary>
        public enum PlayDirection
        {
            Forward,
            Reverse,
            Stop,
            SingleForward,
            SingleReverse
        }

        /// <summary>
        /// Input class for getting Datafile FileRequestWebAPIURL
        /// </summary>

        public class GetDataFileRequest
        {
            private int _CameraID;
            private string _Start = string.Empty;
            private string _Direction = string.Empty;
            private bool _GetNextDataFile = false;
            public int CameraID { get { return _CameraID; } set { _CameraID = value; } }
            public string Start { get { return _Start; } set { _Start = value; } }
            public string Direction { get { return _Direction; } set { _Direction = value; } }
            public bool GetNextDataFile { get { return _GetNextDataFile; } set { _GetNextDataFile = value; } }
            public GetDataFileRequest()
            {
            }
        }

        /// <summary>
        /// Outcome of one RPC, filled by ParseResult. Connected is true only if the reply text was
        /// non-blank. Authorized is true only if that reply lacked the authentication error marker.
        /// Result stays default when the expected "&lt;method&gt;Result" property is missing or
        /// could not be converted.
        /// </summary>
        public class RPCResult<T>
        {
            public bool Connected { get; set; } = false;
            public bool Authorized { get; set; } = false;
            public T? Result { get; set; } = default(T?);
        }

        /// <summary>
        /// ConvertToNVRStringTime
        /// </summary>
        public static string ConvertToNVRStringTime(DateTime date_time)
        {
            // Formats with date_format, the same pattern SearchImage.sTime parses. No culture
            // argument is passed, so the current culture supplies the ':' time separator.
            return date_time.ToString(date_format);
        }
        /// <summary>
        /// ConvertToNVRDirection
        /// </summary>
        public static string ConvertToNVRDirection(PlayDirection direction)
        {
            // "F" yields the member name, for example PlayDirection.Forward becomes "forward".
            return direction.ToString("F").ToLower();
        }

        /// <summary>
        /// ConvertFromNVRStringTime
        /// </summary>
        public static DateTime ConvertFromNVRStringTime(string date_time)
        {
            // Uses general culture-based parsing, not date_format. When parsing fails, TryParse
            // leaves DateTime.MinValue, so callers get that value instead of an exception.
            DateTime dtime = new DateTime();
            DateTime.TryParse(date_time, out dtime);
            return dtime;
        }
        public static string ParseRPCWebMethod(string url)
        {
            string webmethod = string.Empty;

            if (!string.IsNullOrEmpty(url))
            {
                string[] parts = url.ToLower().Split(["framegrab/", "?"], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    webmethod = parts[1];
                }
            }
            return webmethod;
        }

        /// <summary>
        /// Holds the runtime type name, which is used as the class tag in log entries.
        /// </summary>
        private string _CLASS = string.Empty;
        private ILogger? _logger;

        /// <summary>
        /// Static, so one scheme value is shared by every instance. It decides the service path and
        /// whether the port is forced to 443.
        /// </summary>
        private static string _api_scheme = "http";
        private ISectionableCache _cache;
        public BaseRemoteCalls(ILogger? logger, ISectionableCache cache)
        {
            _CLASS = GetType().Name;
            _logger = logger;
            _cache = cache;
        }

        /// <summary>
        /// Switching to https changes later URIs to "/framegrabsecure/" and port 443 for the
        /// serial-number and direct routes.
        /// </summary>
        public void UseHttps(bool enable = true)
        {
            _api_scheme = enable ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        }

        /// <summary>
        /// _AppendQueryString
        /// </summary>
        private string _AppendQueryString(string uri_string, string query_string)
        {
            // An empty query returns the input untouched. Otherwise one trailing '/' or '\' is
            // removed before "?query" is added, so "/framegrab/cam/" with "id=2" becomes
            // "/framegrab/cam?id=2".
            if (!string.IsNullOrEmpty(query_string))
            {
                if (uri_string.EndsWith(@"\") || uri_string.EndsWith(@"/"))
                {
                    uri_string = uri_string.Remove(uri_string.Length - 1);
                }

                uri_string = uri_string + "?" + query_string;
            }
            return uri_string;

        }


        /// <summary>
        /// GetConnectionUriAsync
        /// </summary>
        public async Task<(Uri?, string)> GetConnectionUriAsync(ConnectionInformation connection, string web_rpc_method, string query_string = "")
        {
            // Resolves where a call goes and returns the URI with a relay authorization string,
            // which stays empty outside the gateway route. The URI is null when no route could be
            // resolved, and callers must check for that.
            _logger?.Write(Loglevel.Verbose, _CLASS, "GetConnectionUriAsync", connection.ToString() + ", webmethod : " + web_rpc_method);

            Uri? uri = null;
            string service_name = @"/framegrab/";
            // Https calls go to a separate "/framegrabsecure/" service path instead of
            // "/framegrab/".
            if (_api_scheme == Uri.UriSchemeHttps)
            {
                service_name = @"/framegrabsecure/";
            }
            string servicebus_authorization = string.Empty;
            string KEY_SERVICEBUSAUTH = "ServiceBusAuthorization";
            string KEY_RESOURCEURI = "resourceuri_proxy";

            string serial_number;
            // Gateway route: the relay service supplies both the target URI and an authorization
            // token. The method name is passed on unchanged, including any trailing '~'.
            if (connection.IsGateway(connection.Host, out serial_number))
            {
                _logger?.Write(Loglevel.Verbose, _CLASS, "GetConnectionUriAsync", connection.ToString() + ", Gateway connection attempt");
                // The extracted serial number is written back onto the connection object.
                connection.SerialNumber = serial_number;
                var relay_info = await SGAzure.ServiceBus.Relay.GetHttpRelayInfo(serial_number, web_rpc_method);
                servicebus_authorization = (relay_info.ContainsKey(KEY_SERVICEBUSAUTH)) ? relay_info[KEY_SERVICEBUSAUTH] : string.Empty;
                string host_uri = relay_info.ContainsKey(KEY_RESOURCEURI) ? relay_info[KEY_RESOURCEURI] : string.Empty;
                host_uri = _AppendQueryString(host_uri, query_string);



                // A URI is produced only when both the token and the resource URI came back.
                // Otherwise uri stays null and the caller sends nothing.
                if (!string.IsNullOrEmpty(servicebus_authorization) && relay_info.ContainsKey(KEY_RESOURCEURI))
                {
                    uri = new Uri(host_uri);
                    // Caches the relay host, scheme, port and full URI for thirty days under this
                    // connection's key.
                    _SetHostInfo(connection, uri.Host, uri.Scheme, uri.Port, host_uri);
                }


            }
            else if (connection.IsSerialNumber())
            {
                // A trailing '~' marks an asynchronous method name, and it is stripped before
                // building the path.
                if (web_rpc_method.EndsWith('~'))
                {
                    web_rpc_method = web_rpc_method.Substring(0, web_rpc_method.Length - 1);
                }
                _logger?.Write(Loglevel.Verbose, _CLASS, "GetConnectionUriAsync", connection.ToString() + ", Serialnumber connection attempt");
                connection.SerialNumber = connection.Host;
                string host, scheme;
                int port;
                string url;
                // Cached host info from an earlier lookup skips the device query. GetHostInfo
                // succeeds only with a non-empty host and a non-zero port.
                if (!GetHostInfo(connection, out host, out scheme, out port, out url))
                {
                    // Looks up the device's address and port by serial number. A result whose IP
                    // text contains the not-found marker, or whose port is not an integer, leaves
                    // uri null.
                    BasicDeviceInformation? device = await SGAzure.DeviceUtilities.Monitor.GetBasicDeviceAsync(connection.Host);
                    if (!device.IP.Contains("Serial Number Not Found") && int.TryParse(device.Port, out port))
                    {
                        // Under https the device's reported port is replaced by 443.
                        if (_api_scheme == Uri.UriSchemeHttps) { port = 443; }
                        UriBuilder host_uri = new UriBuilder();
                        string method = service_name + web_rpc_method;
                        method = _AppendQueryString(method, query_string);
                        host_uri = new UriBuilder(_api_scheme, device.IP, port, method);
                        uri = host_uri.Uri;
                        // Caching here makes the next call for this connection take the cached
                        // branch below.
                        _SetHostInfo(connection, uri.Host, uri.Scheme, uri.Port, uri.ToString());
                        connection.Port = port;

                    }
                }
                else
                {
                    UriBuilder host_uri = new UriBuilder();
                    string method = service_name + web_rpc_method;
                    method = _AppendQueryString(method, query_string);
                    // Scheme and port come from the cache here, not from _api_scheme, so a scheme
                    // switch made after caching does not change this route until the thirty-day
                    // entries expire or are cleared.
                    host_uri = new UriBuilder(scheme, host, port, method);
                    uri = host_uri.Uri;
                    connection.Port = port;
                }

            }

            else
            {

                _logger?.Write(Loglevel.Verbose, _CLASS, "GetConnectionUriAsync", connection.ToString() + ", Direct connection attempt");
                // Direct route: Host and Port of the connection are used as given, except that
                // https forces port 443.
                if (web_rpc_method.EndsWith('~'))
                {
                    web_rpc_method = web_rpc_method.Substring(0, web_rpc_method.Length - 1);
                }

                UriBuilder host_uri = new UriBuilder();
                int port = connection.Port;
                if (_api_scheme == Uri.UriSchemeHttps) { port = 443; }

                string method = service_name + web_rpc_method;
                method = _AppendQueryString(method, query_string);
                host_uri = new UriBuilder(_api_scheme, connection.Host, port, method);


                uri = host_uri.Uri;
                // Host info is re-cached on every direct call, refreshing its thirty-day expiry.
                _SetHostInfo(connection, uri.Host, uri.Scheme, uri.Port, uri.ToString());
            }

            return (uri, servicebus_authorization);
        }
        /// <summary>
        /// PostRPC
        /// </summary>
        public async Task<string?> PostRPC<T>(ConnectionInformation connection, string web_rpc_method, T? data, CancellationToken ct)
        {
            // Sends data as JSON to the resolved URI and returns the raw reply text. When no URI
            // could be resolved, nothing is sent and the empty string comes back, which
            // ParseResult reports as not connected.
            _logger?.Write(Loglevel.Verbose, _CLASS, "PostRPC", "webmethod : " + web_rpc_method);
            var op = new OperationTimer().Start(_logger, _CLASS, "PostRPC", $"rpc : {web_rpc_method}, connection : {connection}");
            string? result = string.Empty;
            (Uri? uri, string authorization) post_location = await GetConnectionUriAsync(connection, web_rpc_method);
            Uri? uri = post_location.uri;
            if (uri != null)
            {

                Dictionary<string, string> headers = new Dictionary<string, string>();
                // The session id is sent only once SetSessionID has stored one for this
                // connection. Before that, requests go out without it.
                if (!string.IsNullOrWhiteSpace(_GetSessionID(connection)))
                {
                    headers["session_id"] = _GetSessionID(connection);
                }
                if (connection.IsGateway())
                {
                    // Gateway requests also carry the relay token returned with the URI.
                    headers["ServiceBusAuthorization"] = post_location.authorization;
                }
                result = await SGAzure.WebAPI.Common.PostAsJsonAsync<T, string>(uri.ToString(), data, ct, headers, _logger);
            }
            op.Stop();
            return result;
        }

        /// <summary>
        /// _IsAuthenticationError
        /// </summary>
        private bool _IsAuthenticationError(string? data)
        {
            // Detects a failed login by the "Authentication Error:" substring anywhere in the
            // reply. Null or blank text counts as no error.
            bool result = false;
            if (!string.IsNullOrWhiteSpace(data))
            {
                result = data.Contains("Authentication Error:"); // nvr class AuthenticateUser outputs this
            }
            return result;
        }
        /// <summary>
        /// ParseResult
        /// </summary>
        public RPCResult<T> ParseResult<T>(string web_rpc_method, string data)
        {
            // Checks run in a fixed order: blank reply, then the authentication marker, then JSON
            // parsing. Each failure leaves the later flags false and Result default.
            RPCResult<T> result = new RPCResult<T>();
            if (!string.IsNullOrWhiteSpace(data))
            {
                result.Connected = true;
                if (!_IsAuthenticationError(data))
                {
                    result.Authorized = true;
                    // Strips a trailing '~' so the property name matches. For example,
                    // "camera/GetList~" becomes "camera/GetList", and the code then reads
                    // "GetListResult".
                    if (web_rpc_method.EndsWith('~'))
                    {//Asynchronous web method calls are denoted by the trailing tilde character.
                        web_rpc_method = web_rpc_method.Substring(0, web_rpc_method.Length - 1);
                    }
                    var web_method_part = web_rpc_method.Split('/');
                    // A method name without '/' yields one part, so no JSON is read and Result
                    // stays default even though Connected and Authorized are true.
                    if (web_method_part.Length >= 2)
                    {
                        try
                        {
                            // The reply must be a JSON object. Any other text throws here and is
                            // only logged.
                            JObject json = JObject.Parse(data);
                            JToken? json_result = json.GetValue(web_method_part[web_method_part.Length - 1] + "Result");
                            if (json_result != null)
                            {
                                if (typeof(T) == typeof(string))
                                {
                                    // For a JSON string value, ToString gives the bare text. For
                                    // an object or array it gives the JSON text.
                                    result.Result = (T?)(object?)json_result.ToString();
                                }
                                else if (typeof(T) == typeof(bool))
                                {
                                    try
                                    {
                                        bool bool_result;
                                        // Accepts "True" or "False" in any letter case. Other text
                                        // leaves Result as default(bool), which is false.
                                        if (bool.TryParse(json_result.ToString(), out bool_result))
                                        {
                                            result.Result = (T?)(object?)bool_result;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    // Every other type goes through Newtonsoft with the Microsoft
                                    // date settings, so dates in the reply are read and normalized
                                    // to UTC.
                                    result.Result = JsonConvert.DeserializeObject<T>(json_result.ToString() ?? "", _SetMicrosftDateFormatSettings());
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            string message = ex.Message;
                            // Parsing and conversion errors are logged at Info level, not thrown,
                            // so callers see a result with Connected and Authorized true but a
                            // default Result.
                            _logger?.Write(Loglevel.Info, _CLASS, "ParseResult", web_rpc_method + " : " + message);
                        }
                    }
                }
            }
            return result;
        }




        /// <summary>
        /// IsConnected
        /// </summary>
        public bool IsConnected(ConnectionInformation connection)
        {
            // Treats a session as live if an id is cached and the last activity was at most nine
            // minutes ago. The LastActivity entry itself expires after nine minutes; once it is
            // gone the read returns DateTime.MinValue, the gap becomes very large and this returns
            // false. For example, activity 8.5 minutes ago gives true, and 9.5 minutes ago gives
            // false.
            if (!string.IsNullOrEmpty(_GetSessionID(connection)))
            {//a session is active
                TimeSpan inactivity_time = _GetLastActivity(connection);
                return (inactivity_time.TotalMinutes <= 9);// nvr class expires the session after 10 minutes of inactivity;
            }
            return false;
        }
        /// <summary>
        /// _RegisterActivity
        /// </summary>
        private void _RegisterActivity(ConnectionInformation connection)
        {
            // Stores local time in section "<key>.LastActivity" with a nine-minute lifetime.
            // PostRPCEx calls this before every request, whether or not the request succeeds.
            string key = $"{connection.GetKey()}.{ConnectionCacheKeysEnum.LastActivity}";
            _cache.Write(key, ConnectionCacheKeysEnum.LastActivity.ToString(), DateTime.Now, TimeSpan.FromMinutes(9));

        }
        /// <summary>
        /// _GetLastActivity
        /// </summary>
        private TimeSpan _GetLastActivity(ConnectionInformation connection)
        {

            string key = $"{connection.GetKey()}.{ConnectionCacheKeysEnum.LastActivity}";

            DateTime tnow = DateTime.Now;
            // A missing entry reads as default(DateTime), which makes the returned span very
            // large.
            DateTime t_last = _cache.Read<DateTime>(key, ConnectionCacheKeysEnum.LastActivity.ToString(), default(DateTime));

            return tnow.Subtract(t_last);
        }
        /// <summary>
        /// _TryGetFromCache
        /// </summary>
        private bool _TryGetFromCache<T>(ConnectionInformation connection, string web_rpc_method, T data, out string cached_result)
        {
            // Section names combine the connection key and the method, while keys combine the
            // method and the JSON form of data. The same method with different arguments therefore
            // has separate entries in one section. For example, a string argument "SessionID"
            // gives the key SessionID."SessionID".
            bool from_cache = false;
            cached_result = string.Empty;
            string data_as_string = System.Text.Json.JsonSerializer.Serialize(data);
            string section = connection.GetKey() + "." + web_rpc_method;
            string key = web_rpc_method + "." + data_as_string;

            // The section is checked first, and a missing section leaves cached_result empty and
            // the result false.
            if (_cache.Exists(section))
            {
                from_cache = _cache.Read<string>(section, key, out cached_result);
            }

            _logger?.Write(Loglevel.Verbose, _CLASS, "_TryGetFromCache", $"TryCache, method: {web_rpc_method}, from cache: {from_cache}");
            return from_cache;
        }
        /// <summary>
        /// _AddToCache
        /// </summary>
        private void _AddToCache<T>(ConnectionInformation connection, string web_rpc_method, T? data, string result_data, TimeSpan? timeout = null)
        {
            string data_as_string = System.Text.Json.JsonSerializer.Serialize(data);

            string section = connection.GetKey() + "." + web_rpc_method;
            string key = web_rpc_method + "." + data_as_string;

            // Entries expire after five minutes unless a timeout is given. The session, version
            // and host entries pass thirty days.
            _cache.Write(section, key, result_data, (timeout == null) ? TimeSpan.FromMinutes(5) : (TimeSpan)timeout);
        }

        /// <summary>
        /// ResetResponseCache
        /// </summary>
        public void ResetResponseCache(ConnectionInformation connection, string web_rpc_method_startswith = "")
        {

            // Finds every section that belongs to this connection by its key prefix.
            string section_start = connection.GetKey() ?? "";
            List<string> section_keys = _cache.GetSections().Where(s => s.StartsWith(section_start)).ToList();
            foreach (var section_key in section_keys)
            {
                if (string.IsNullOrEmpty(section_key))
                {
                    _logger?.Write(Loglevel.Verbose, _CLASS, "ResetResponseCache", "Clearing section : " + section_key);
                    _cache.Clear(section_key);
                }
                else
                {
                    // The part after the first '.' is the method name. An empty
                    // web_rpc_method_startswith matches every section of the connection, including
                    // session id, version, host info and last activity, not just cached responses.
                    var section_key_parts = section_key.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    if (section_key_parts.Length > 1)
                    {
                        if (section_key_parts[1].StartsWith(web_rpc_method_startswith))
                        {
                            _logger?.Write(Loglevel.Verbose, _CLASS, "ResetResponseCache", "Clearing section : " + section_key);
                            _cache.Clear(section_key);
                        }
                    }
                }

            }

        }

        /// <summary>
        /// PostRPCEx
        /// </summary>
        public async Task<RPCResult<U?>> PostRPCEx<T, U>(ConnectionInformation connection, string web_rpc_method, T? data, CancellationToken ct, bool use_respponse_caching = false)
        {
            // The order of steps is: register activity, optionally read the response cache, call
            // the recorder if nothing was cached, optionally write the reply back, then parse. The
            // typo in use_respponse_caching is part of the parameter name as it stands.
            _logger?.Write(Loglevel.Verbose, _CLASS, "PostRPCEx", "webmethod : " + web_rpc_method);
            _RegisterActivity(connection);




            string? result = string.Empty;
            string cached_result;
            if (use_respponse_caching && _TryGetFromCache(connection, web_rpc_method, data, out cached_result))
            {
                result = cached_result;
            }

            // An empty cached value counts as a miss and falls through to a live call.
            if (string.IsNullOrEmpty(result))
            {
                result = await PostRPC(connection, web_rpc_method, data, ct);
            }
            // Any non-empty reply is cached, including an authentication error reply. A cache hit
            // is written back too, which restarts its five-minute lifetime.
            if (use_respponse_caching && !string.IsNullOrEmpty(result))
            {
                _AddToCache(connection, web_rpc_method, data, result);
            }
            return ParseResult<U>(web_rpc_method, result);
        }
        /// <summary>
        /// _GetSessionID
        /// </summary>
        public string _GetSessionID(ConnectionInformation connection)
        {
            // Reads the entry written by SetSessionID, and returns empty when none is cached or it
            // has expired.
            string session_id;
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.SessionID.ToString(), ConnectionCacheKeysEnum.SessionID.ToString(), out session_id)) session_id = string.Empty;
            return session_id;
        }
        /// <summary>
        /// SetSessionID
        /// </summary>
        public void SetSessionID(ConnectionInformation connection, string sessionid)
        {

            // The session id is cached for thirty days, but IsConnected still treats it as stale
            // after nine idle minutes.
            _AddToCache(connection, ConnectionCacheKeysEnum.SessionID.ToString(), ConnectionCacheKeysEnum.SessionID.ToString(), sessionid, TimeSpan.FromDays(30));
        }
        /// <summary>
        /// SetVersion
        /// </summary>
        public void SetVersion(ConnectionInformation connection, string version)
        {

            _AddToCache(connection, ConnectionCacheKeysEnum.Version.ToString(), ConnectionCacheKeysEnum.Version.ToString(), version, TimeSpan.FromDays(30));
        }
        /// <summary>
        /// GetVersion
        /// </summary>
        public string GetVersion(ConnectionInformation connection)
        {

            string version;
            // "-1" stands for an unknown version when nothing is cached.
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.Version.ToString(), ConnectionCacheKeysEnum.Version.ToString(), out version)) version = "-1";
            return version;
        }

        /// <summary>
        /// _SetHostInfo
        /// </summary>
        private void _SetHostInfo(ConnectionInformation connection, string host, string scheme, int port, string uri)
        {

            // Each of the four values is a separate thirty-day entry. GetHostInfo tests only host
            // and port, so those two decide whether the cached route is used.
            _AddToCache(connection, ConnectionCacheKeysEnum.Host.ToString(), ConnectionCacheKeysEnum.Host.ToString(), host, TimeSpan.FromDays(30));
            _AddToCache(connection, ConnectionCacheKeysEnum.Port.ToString(), ConnectionCacheKeysEnum.Port.ToString(), port.ToString(), TimeSpan.FromDays(30));
            _AddToCache(connection, ConnectionCacheKeysEnum.HttpScheme.ToString(), ConnectionCacheKeysEnum.HttpScheme.ToString(), scheme, TimeSpan.FromDays(30));
            _AddToCache(connection, ConnectionCacheKeysEnum.URI.ToString(), ConnectionCacheKeysEnum.URI.ToString(), uri, TimeSpan.FromDays(30));
        }

        /// <summary>
        /// GetHostInfo
        /// </summary>
        public bool GetHostInfo(ConnectionInformation connection, out string host, out string scheme, out int port, out string uri)
        {
            // Missing entries fall back to an empty host, the http scheme, an empty URI and port
            // 0. Success needs a non-empty host and a non-zero port, so a cached port that is not
            // numeric counts as a miss.
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.Host.ToString(), ConnectionCacheKeysEnum.Host.ToString(), out host)) host = string.Empty;
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.HttpScheme.ToString(), ConnectionCacheKeysEnum.HttpScheme.ToString(), out scheme)) scheme = Uri.UriSchemeHttp;
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.URI.ToString(), ConnectionCacheKeysEnum.URI.ToString(), out uri)) uri = string.Empty;
            string strport;
            if (!_TryGetFromCache(connection, ConnectionCacheKeysEnum.Port.ToString(), ConnectionCacheKeysEnum.Port.ToString(), out strport)) strport = "0";
            if (!int.TryParse(strport, out port)) port = 0;
            return (!string.IsNullOrEmpty(host) && (port != 0));

        }

        /// <summary>
        /// _SetMicrosftDateFormatSettings
        /// </summary>
        private JsonSerializerSettings _SetMicrosftDateFormatSettings()
        {
            // Newtonsoft settings for reply deserialization: dates use the Microsoft
            // "\/Date(...)\/" style, and DateTime values are converted to UTC.
            return new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat, DateTimeZoneHandling = DateTimeZoneHandling.Utc };
        }
        /// <summary>
        /// GetByteArrayAsync
        /// </summary>
        public async Task<byte[]> GetByteArrayAsync(ConnectionInformation connection, string web_method, string query_string)
        {
            // Downloads raw bytes from the resolved URI with the same session and relay headers as
            // PostRPC. It returns an empty array on any failure, including when no URI could be
            // resolved, because ToString on a null URI throws inside the try block.
            _logger?.Write(Loglevel.Verbose, _CLASS, "GetByteArrayAsync", "webmethod : " + web_method + ", query : " + query_string);
            var op = new OperationTimer().Start(_logger, _CLASS, "GetByteArrayAsync", $"rpc : {web_method}, connection : {connection}");
            (Uri? uri, string authorization) connection_uri = await GetConnectionUriAsync(connection, web_method, query_string);
            byte[] data = new byte[0];

            try
            {
                string uri = connection_uri.uri.ToString();
                Dictionary<string, string> headers = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(_GetSessionID(connection)))
                {
                    headers["session_id"] = _GetSessionID(connection);
                }
                if (connection.IsGateway())
                {
                    headers["ServiceBusAuthorization"] = connection_uri.authorization;
                }
                data = await SGAzure.WebAPI.Common.GetByteArrayAsync(uri, headers);

            }
            catch (Exception) { }
            op.Stop();
            return data;
        }



        /// <summary>
        /// Shared pattern for recorder timestamps, used by ConvertToNVRStringTime and
        /// SearchImage.sTime.
        /// </summary>
        static string date_format = "yyyy MM dd HH:mm:ss.fff";


    }
}
