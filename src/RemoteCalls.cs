/*
 * Wraps JSON RPC calls to a digital NVR. Most methods fill a small parameter object, post it
 * through BaseRemoteCalls to a named endpoint, and turn a null or failed reply into a default such
 * as an empty list, an empty string or false. State tied to a connection is kept in
 * BaseRemoteCalls: Login stores the session ID, GetVersion caches the version that chooses between
 * streaming and older frame calls, and successful user and camera-name writes reset cached
 * responses. Serial-number and gateway connections are resolved through the device monitor.
 * GetPWADevices caches legacy device bytes for five minutes so SavePWADevices can convert them
 * back and save them.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SGAzure.WebAPI;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using System.Net.Http;

namespace SafeGuardWebApp
{
    /// <summary>
    /// Container class for JSON RPC(RemotePC) calls to the digital NVRs
    /// </summary>
    public class RemoteCalls
    {
        #region Data Members

        /// <summary>
        /// Handles REST calls
        /// </summary>
        private BaseRemoteCalls _BaseRemoteCalls;

        /// <summary>
        /// Caches the host URL to the NVR for faster access, Method here to get current cached host in class.
        /// </summary>
        private String _cached_host = string.Empty;
        private String _cached_port = string.Empty;

        #endregion

        /// <summary>
        /// The methods here send their NVR requests through the given instance, passing the
        /// connection each time. They also use it for the session ID, the cached version, host
        /// information and response-cache resets.
        /// </summary>
        public RemoteCalls(BaseRemoteCalls baseRemoteCalls)
        {
            _BaseRemoteCalls = baseRemoteCalls;
        }

        /// <summary>
        /// Form a secure connection with the DVR
        /// </summary>
        /// <param name="enable"></param>
        public void UseHttps(bool enable = true)
        {
            // Only forwards the flag; how later requests use it is decided inside BaseRemoteCalls.
            _BaseRemoteCalls.UseHttps(enable);
        }

        /// <summary>
        /// Determine if the request was a failure due to authentication error reported by the NVR
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool _IsAuthenticationError(string data)
        {
            // Null, empty or whitespace text is never an authentication error. Otherwise the check
            // is a case-sensitive search for the "Authentication Error:" marker anywhere in the
            // reply. StartBookmark combines this check with the call's authorized flag.
            bool is_error = false;

            if (string.IsNullOrWhiteSpace(data) == false)
            {
                is_error = data.Contains("Authentication Error:");
            }

            return is_error;
        }

        /// <summary>
        /// Check if the login result says authorized
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool IsAuthorized(string result)
        {
            // Exact, case-sensitive match against the text Login returns after it strips the
            // session ID, so "authorized" or "Authorized " would not pass.
            return result == "Authorized";
        }

        /// <summary>
        /// Check if the login result is a network error
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool IsNetworkError(string result)
        {
            // Null or empty text counts as a network error, as does any text containing "network
            // error" in any letter case, such as the "Network Error" that Login substitutes when
            // an unconnected call returned nothing. IsCancelled also accepts empty text, so an
            // empty result satisfies both checks.
            return string.IsNullOrEmpty(result) || result.ToLower().Contains("network error");
        }

        /// <summary>
        /// Check if the login result is a cancelled connection
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool IsCancelled(string result)
        {
            // Matches the "Connection Cancelled" text from Login through the lower-case
            // comparison; null or empty text also counts as cancelled.
            return string.IsNullOrEmpty(result) || result.ToLower().Contains("cancelled");
        }

        /// <summary>
        /// Login to the device
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<string> Login(BaseRemoteCalls.ConnectionInformation connection, CancellationToken ct)
        {
            var result = string.Empty;

            // The credentials go in the RPC body as username and password. The session ID from a
            // successful reply is stored back into BaseRemoteCalls for later calls on this
            // connection.
            RemoteCalls.LoginParams login_params = new LoginParams();
            login_params.username = connection.Username;
            login_params.password = connection.Password;

            _BaseRemoteCalls.ResetResponseCache(connection, "");
            var rpc_result = await _BaseRemoteCalls.PostRPCEx<LoginParams, string>(connection, "Users/IsAuthorizedRemoteView", login_params, ct, false);

            // The reply is reduced to one status string. A connected but refused call gives "Not
            // Authorized", and an authorized one gives the text before the first comma. An
            // unconnected call gives "Connection Cancelled" if the token was cancelled, or
            // "Network Error" if nothing came back. In any other case the raw reply text is
            // returned.
            if (rpc_result.Connected)
            {
                if (!rpc_result.Authorized)
                {
                    rpc_result.Result = "Not Authorized";
                }
                else
                {
                    // An authorized reply is comma-separated with the session ID second:
                    // "Authorized,s1" stores session "s1" and returns "Authorized". A reply
                    // without a comma is returned unchanged and no session ID is stored. Fields
                    // after the second are dropped.
                    var values = rpc_result.Result.Split(',');

                    if (values.Length > 1)
                    {
                        _BaseRemoteCalls.SetSessionID(connection, values[1]);
                        rpc_result.Result = values[0];
                    }
                }
            }
            else if (ct.IsCancellationRequested)
            {
                rpc_result.Result = "Connection Cancelled";
            }
            else if (string.IsNullOrEmpty(rpc_result.Result))
            {
                rpc_result.Result = "Network Error";
            }

            return rpc_result.Result;
        }

        /// <summary>
        /// Resolve the direct host and port of a device given by serial number or gateway
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<string> GetDirectConnection(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Only serial-number and gateway connections are touched; a plain host connection
            // passes through unchanged and gets an empty result.
            var serial_number = string.Empty;
            var result = string.Empty;

            // Handle serial number

            if (connection.IsSerialNumber() == true || connection.IsGateway(out serial_number) == true)
               
            {
                // When IsSerialNumber is true the || short-circuits, so IsGateway never fills
                // serial_number and the host itself must be taken as the serial number.
                if (connection.IsSerialNumber() == true)
                {
                    serial_number = connection.Host;
                }

                // The serial number is recorded on the connection for both kinds, even when the
                // monitor lookup below finds nothing.
                connection.SerialNumber = serial_number;
             
                // Lets check the device monitor to see if we know how to connect directly

                var device = SGAzure.DeviceUtilities.Monitor.GetBasicDevice(serial_number);

                // The monitor reports an unknown serial through this text inside the IP field, and
                // this branch tests for it.
                if (device.IP.Contains("Serial Number Not Found") == false)
                {
                    // Only serial-number connections get their host and port rewritten to the
                    // monitor's values. Gateway connections keep their host and only gain the
                    // serial number.
                    if (connection.IsSerialNumber() == true)
                    {
                        connection.Host = device.IP;

                        int port = 0;
                        // A port that is not an integer or not positive leaves the existing port
                        // in place: "0" or "" keeps it, while "8080" replaces it.
                        if (int.TryParse(device.Port, out port) == true)
                        {
                            if (port > 0)
                            {
                                connection.Port = port;
                            }
                        }
                    }
                }
                else
                {
                    result = "Serial Number Not Found";
                }
            }
           
            
            // Empty means resolved or nothing to resolve; the only failure text is "Serial Number
            // Not Found".
            return result;
        }

        /// <summary>
        /// Check the version string if valid
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public bool IsVersionValid(string version)
        {
            // Only the exact string "0" is rejected, which is what GetVersion returns when no
            // version text came back. Any other string passes, including one that is not a number.
            return version != "0";
        }

        /// <summary>
        /// Get the NVR's version
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<string> GetVersion(BaseRemoteCalls.ConnectionInformation connection)
        {
            // BaseRemoteCalls answers "-1" when it holds no version for this connection, and that
            // triggers a System/GetVersion request. Any other value is returned without a network
            // call.
            string version = _BaseRemoteCalls.GetVersion(connection);

            if (version == "-1")
            {
                var result = await _BaseRemoteCalls.PostRPCEx<string, string>(connection, "System/GetVersion", string.Empty, CancellationToken.None, false);
                // A connected, non-empty reply becomes the version. An empty reply yields "0" and
                // is not cached, so the next call asks the NVR again. A non-empty reply is cached
                // with SetVersion.
                if (result.Connected == true && string.IsNullOrEmpty(result.Result) == false)
                {
                    version = result.Result;
                }

                if (string.IsNullOrEmpty(result.Result))
                {
                    version = "0";
                }
                else
                {
                    _BaseRemoteCalls.SetVersion(connection, version);
                }
            }

            return version;
        }

        /// <summary>
        /// See if we can connect to or have connected to
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public async Task<bool> CanConnect(string host, string port)
        {
            // False is returned without any request when the host is null or empty or the port is
            // not an integer.
            bool success = false;

            if (string.IsNullOrEmpty(host) == false)
            {
                int port_number = 0;

                if (int.TryParse(port, out port_number) == true)
                {
                    // A throwaway connection carries the probe; its credentials are placeholder
                    // text, and only the version is requested with it.
                    BaseRemoteCalls.ConnectionInformation info = new BaseRemoteCalls.ConnectionInformation();
                    info.Host = host;
                    info.Password = "not used for version";
                    info.Username = "not used for version";
                    info.Port = port_number;

                    // The first probe goes to the host as given. A version of "0" means no version
                    // text came back.
                    var version = await GetVersion(info);
                    success = IsVersionValid(version);

                    if (success == false)
                    {
                        // try gateway for a serial number
                        info.Host = host + "@gateway";
                        // Retries with "@gateway" appended to the host: "SN123" becomes
                        // "SN123@gateway", and success then depends on this second version probe
                        // alone.
                        version = await GetVersion(info);

                        if (IsVersionValid(version) == true)
                        {
                            info.Host = info.Host;
                            success = true;
                        }

                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Get an image from the NVR at the camera/mode/resolution/last_packet_id
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="camera_id"></param>
        /// <param name="last_packet_id"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.CameraFrameData> GetImageData(BaseRemoteCalls.ConnectionInformation connection, int camera_id, int last_packet_id, int resolution)
        {
            // Mode is fixed at 1. The parameters are serialized to a JSON string here and posted
            // as a string body.
            GetImageDataParams image_params = new GetImageDataParams();
            image_params.camera_id = camera_id;
            image_params.last_packet_id = last_packet_id;
            image_params.mode = 1;
            image_params.resolution = resolution;

            string parameters = Newtonsoft.Json.JsonConvert.SerializeObject(image_params);
            BaseRemoteCalls.FrameData frame_data = new BaseRemoteCalls.FrameData();

            // The call cannot be cancelled; it waits for the NVR with CancellationToken.None.
            frame_data = (await _BaseRemoteCalls.PostRPCEx<string, BaseRemoteCalls.FrameData>(connection, "Video/GetNextFrame", parameters, System.Threading.CancellationToken.None, false)).Result;

            BaseRemoteCalls.CameraFrameData fdData = new BaseRemoteCalls.CameraFrameData();

            // A null frame returns a CameraFrameData with its defaults untouched. Otherwise only
            // the first buffer is used, and an empty buffer list gives an empty byte array.
            if (frame_data != null)
            {
                fdData.VideoLoss = frame_data.VideoLoss;

                if (frame_data.Data.Count > 0)
                {
                    last_packet_id = frame_data.PacketID;
                    fdData.Data = frame_data.Data[0];
                }
                else
                    fdData.Data = new byte[0];
            }
            return fdData;
        }





        /// <summary>
        /// Get the authorized device IDs
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<List<int>> GetAuthorizedDevices(BaseRemoteCalls.ConnectionInformation connection, ISafeGuardConfiguration configuration_storage = null)
        {
            // The username goes in the request body, and _GetDisplayDevices then narrows the NVR's
            // list. A null reply becomes an empty list and skips that narrowing.
            GetAuthorizedDevicesParams device_params = new GetAuthorizedDevicesParams();
            device_params.username = connection.Username;

            var parameters = Newtonsoft.Json.JsonConvert.SerializeObject(device_params);
            var authorized_devices = (await _BaseRemoteCalls.PostRPCEx<String, List<int>>(connection, "Users/GetAuthorizedDevices", parameters, System.Threading.CancellationToken.None, true)).Result;

            if (authorized_devices == null)
            {
                authorized_devices = new List<int>();
            }
            else
            {
                authorized_devices = await _GetDisplayDevices(connection, authorized_devices, configuration_storage);
            }

            return authorized_devices;
        }

        /// <summary>
        /// Get the display devices
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="authorized_devices"></param>
        /// <returns></returns>
        private async Task<List<int>> _GetDisplayDevices(BaseRemoteCalls.ConnectionInformation connection, List<int> authorized_devices, ISafeGuardConfiguration configuration_storage)
        {
            // Without configuration storage the authorized list is returned unchanged.
            if (configuration_storage != null)
            {
                var key = connection.GetKey();
                // The site key comes from the connection, and the authorized list is passed as the
                // third argument to GetSiteData.
                var display_cameras = await configuration_storage.GetSiteData<List<int>>(key, SitedDataEnumeration.DisplayCameras, authorized_devices);

                // If no display cameras are available, then default to all

                if (display_cameras.Count == 0)
                {
                    // An empty saved selection means every authorized camera is shown.
                    display_cameras = authorized_devices;
                }

                // These cameras all have to be authorized

                display_cameras = display_cameras.Where(d => authorized_devices.Contains(d)).ToList();
                // The saved selection is intersected with the authorized list, keeping the saved
                // order. With authorized [1,2,3], a saved [3,5] gives [3] and a saved [] gives
                // [1,2,3]. A saved [5] gives [], which is not replaced by the full list because
                // the fallback runs before the filter.
                return display_cameras;
            }

            return authorized_devices;
        }

        /// <summary>
        /// Get the authorized device IDs from database
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="configuration_storage"></param>
        /// <returns></returns>
        public async Task<List<int>> GetAuthorizedDevicesFromDatabase(BaseRemoteCalls.ConnectionInformation connection, ISafeGuardConfiguration configuration_storage = null)
        {
            // Same flow as GetAuthorizedDevices, but the IDs come from
            // Search/GetAllCameraIDsFromDatabase; they are still filtered through the saved
            // display selection.
            GetAuthorizedDevicesParams device_params = new GetAuthorizedDevicesParams();
            device_params.username = connection.Username;

            var parameters = Newtonsoft.Json.JsonConvert.SerializeObject(device_params);
            var authorized_devices = (await _BaseRemoteCalls.PostRPCEx<String, List<int>>(connection, "Search/GetAllCameraIDsFromDatabase", parameters, System.Threading.CancellationToken.None, true)).Result;

            if (authorized_devices == null)
            {
                authorized_devices = new List<int>();
            }
            else
            {
                authorized_devices = await _GetDisplayDevices(connection, authorized_devices, configuration_storage);
            }


            return authorized_devices;
        }

        /// <summary>
        ///Get the camera frame
        /// </summary>
        /// <param name="camera_id"></param>
        /// <param name="last_packet_id"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.CameraFrameData> GetImageDataStream(BaseRemoteCalls.ConnectionInformation connection, int camera_id, int last_packet_id, int resolution)
        {
            // The NVR version picks the transport. Above 10.236, frames come as raw bytes from
            // WebAPI/GetNextImageStream; otherwise they come through the JSON Video/GetNextFrame
            // call in GetImageData.
            BaseRemoteCalls.CameraFrameData fdData = new BaseRemoteCalls.CameraFrameData();

            // get the version info

            var version_number = double.Parse(await GetVersion(connection), System.Globalization.CultureInfo.InvariantCulture);

            // The version is parsed with the invariant culture. "10.237" is 10.237, which is above
            // 10.236, so it streams; "10.3" also streams, while "10.236" or "0" falls back. A
            // version string that is not a number makes double.Parse throw before either branch
            // runs.
            if (version_number > 10.236)
            {
                // The stream endpoint takes query-string parameters instead of a JSON body, with
                // mode fixed at 1 as in GetImageData.
                var parameters_string = $"mode=1&cameraid={camera_id.ToString()}&lastpacketid={last_packet_id.ToString()}&resolution={resolution.ToString()}";

                var response = await _BaseRemoteCalls.GetByteArrayAsync(connection, "WebAPI/GetNextImageStream", parameters_string);
                // StreamToByteUtilities decodes the byte response into the same FrameData shape
                // the JSON call returns, and the first buffer becomes the image.
                BaseRemoteCalls.FrameData frame_data = StreamToByteUtilities.ConvertTo(response);

                fdData.Data = frame_data.Data[0];
                last_packet_id = frame_data.PacketID;
                fdData.VideoLoss = frame_data.VideoLoss;
            }
            
            else
            {
                // Use old method
                fdData = await GetImageData(connection, camera_id, last_packet_id, resolution);
            }

            return fdData;
        }

        /// <summary>
        /// Get the current names of the cameras. Note: names are not persistent 
        /// between power cycles unless you invoke SetCameraNames().
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, string>> GetCameraNames(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Names come from Search/GetNames as key-value pairs. A repeated camera ID keeps the
            // last name, and a null reply gives an empty dictionary.
            Dictionary<int, string> device_names = new Dictionary<int, string>();
            GetAuthorizedDevicesParams device_params = new GetAuthorizedDevicesParams();
            device_params.username = connection.Username;

            var names = (await _BaseRemoteCalls.PostRPCEx<GetAuthorizedDevicesParams, List<KeyValuePair<int, string>>>(connection, "Search/GetNames", device_params, System.Threading.CancellationToken.None, true)).Result;

            if (names != null)
            {
                foreach (var entry in names)
                    device_names[entry.Key] = entry.Value;
            }

            return device_names;
        }

        /// <summary>
        /// Get the current name of the camera. Note: names are not persistent 
        /// between power cycles unless you invoke SetCameraName().
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="cameraid"></param>
        /// <param name="default_name"></param>
        /// <returns></returns>
        public async Task<string> GetCameraName(BaseRemoteCalls.ConnectionInformation connection, int cameraid, string default_name)
        {
            // Every call fetches the whole name list. default_name is returned when the camera ID
            // is not in it.
            string name = default_name;
            var cameras = await GetCameraNames(connection);

            if (cameras.ContainsKey(cameraid))
            {
                name = cameras[cameraid];
            }

            return name;
        }

        /// <summary>
        /// Get the days available for searching for the month on the Date passed in
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<bool[]> GetDays(BaseRemoteCalls.ConnectionInformation connection, DateTime date)
        {
            // The date is converted to the NVR's string format by ConvertToNVRStringTime before it
            // is sent.
            GetDaysParam days_search_params = new GetDaysParam();
            days_search_params.username = connection.Username;
            days_search_params.date = BaseRemoteCalls.ConvertToNVRStringTime(date);

            var days = (await _BaseRemoteCalls.PostRPCEx<GetDaysParam, bool[]>(connection, "Search/GetDaysDS", days_search_params, System.Threading.CancellationToken.None, true)).Result;

            // With no reply the caller gets 32 false entries, which covers indexes 1 to 31.
            bool[] array = new bool[32];
            if (days != null)
            {
                array = days;

                // A non-empty reply is shifted by one so the index equals the day of the month: a
                // 30-entry reply for days 1 to 30 becomes 31 entries with index 0 false. An empty
                // reply stays empty instead of becoming 32 entries.
                if (array.Length != 0)
                {
                    // 1 base align the array
                    var list = new List<bool>(array);
                    list.Insert(0, false);
                    array = list.ToArray();
                }
            }
            return array;
        }

        /// <summary>
        /// Get the hours available for searching for the day on the Date passed in.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="camera_id"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<Dictionary<int, bool[]>> GetHours(BaseRemoteCalls.ConnectionInformation connection, int camera_id, DateTime date)
        {
            // The request carries the username, camera and NVR-format date. Each pair in the reply
            // becomes a dictionary entry keyed by its integer key; a later duplicate overwrites an
            // earlier one, and null gives an empty dictionary.
            GetHoursParam hours_search_params = new GetHoursParam();
            hours_search_params.username = connection.Username;
            hours_search_params.date = BaseRemoteCalls.ConvertToNVRStringTime(date);
            hours_search_params.camera_number = camera_id;

            var hours = (await _BaseRemoteCalls.PostRPCEx<GetHoursParam, List<KeyValuePair<int, bool[]>>>(connection, "Search/GetHoursDS", hours_search_params, System.Threading.CancellationToken.None, true)).Result;

            Dictionary<int, bool[]> dict = new Dictionary<int, bool[]>();

            if (hours != null)
            {
                foreach (var entry in hours)
                    dict[entry.Key] = entry.Value;
            }

            return dict;
        }

        /// <summary>
        /// Get the minutes available for searching for the hour given for the date given for the camera given
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="camera_id"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public async Task<bool[]> GetMinutes(BaseRemoteCalls.ConnectionInformation connection, int camera_id, DateTime date)
        {
            // Unlike GetDays, the minute array is returned exactly as the NVR sent it, with no
            // index shift; null becomes an empty array.
            GetMinutesParam mins_search_params = new GetMinutesParam();
            mins_search_params.username = connection.Username;
            mins_search_params.camera_number = camera_id;
            mins_search_params.date = BaseRemoteCalls.ConvertToNVRStringTime(date);

            var mins = (await _BaseRemoteCalls.PostRPCEx<GetMinutesParam, bool[]>(connection, "Search/GetMinutesDS", mins_search_params, System.Threading.CancellationToken.None, true)).Result;

            bool[] dict = new bool[0];
            if (mins != null)
            {
                dict = mins;
                
            }

            return dict;
        }

        /// <summary>
        /// Get a sample image from the NVR to test the connection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="camera_id"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public async Task<byte[]> GetSampleImage(BaseRemoteCalls.ConnectionInformation connection, int camera_id, int resolution)
        {
            GetSampleImageParams sample_image_params = new GetSampleImageParams();
            sample_image_params.camera_id = camera_id;
            sample_image_params.resolution = resolution;

            var frame_data_result = (await _BaseRemoteCalls.PostRPCEx<GetSampleImageParams, BaseRemoteCalls.FrameData>(connection, "Video/GetSampleImage", sample_image_params, System.Threading.CancellationToken.None, true));

            // A null result becomes an empty FrameData, and a missing or empty buffer list leaves
            // an empty byte array, so a failed call gives zero bytes.
            var frame_data = frame_data_result.Result != null ? frame_data_result.Result : new BaseRemoteCalls.FrameData();
            byte[] image_bytes = new byte[0];

            if (frame_data.Data != null && frame_data.Data.Count > 0)
            {
                image_bytes = frame_data.Data[0];
            }

            return image_bytes;
        }

        /// <summary>
        /// Get the start image based on the start time.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="date"></param>
        /// <param name="camera_id"></param>
        /// <param name="connection_id"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.SearchImage> GetStartImage(BaseRemoteCalls.ConnectionInformation connection, int connection_id, int camera_id, DateTime date)
        {
            // The camera, the search connection ID and the NVR-format date go to
            // Search/GetStartImageDS.
            GetSearchImageDataParams search_params = new GetSearchImageDataParams();
            search_params.camera_id = camera_id;
            search_params.conection_id = connection_id;
            search_params.selected_date = BaseRemoteCalls.ConvertToNVRStringTime(date);

            var fdData = new BaseRemoteCalls.SearchImage();
            var search_image = (await _BaseRemoteCalls.PostRPCEx<GetSearchImageDataParams, BaseRemoteCalls.SearchImage>(connection, "Search/GetStartImageDS", search_params, System.Threading.CancellationToken.None, false));

            // When the call object exists, its Result replaces the default SearchImage, even if
            // that Result is null.
            if (search_image != null)
            {
                fdData = search_image.Result;
            }

            return fdData;
        }

        /// <summary>
        /// Move Next one frame forward for CameraID and send Play message with Speed from SearchConnection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="connection_id"></param>
        /// <param name="speed"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.SearchImage> PlayeSingleForward(BaseRemoteCalls.ConnectionInformation connection, int connection_id, int speed, int retries = 2)
        {
            // The loop retries only when the call object is null. Each null costs one retry and
            // waits 50 ms if any retries remain. Any non-null reply subtracts all remaining
            // retries and ends the loop. With the default of 2, two nulls in a row return the
            // empty SearchImage after one 50 ms pause.
            PlayeSingleDataParams play_data_params = new PlayeSingleDataParams();
            play_data_params.connection_id = connection_id;
            play_data_params.speed = speed;

            var fdData = new BaseRemoteCalls.SearchImage();

            do
            {
                var result = (await _BaseRemoteCalls.PostRPCEx<PlayeSingleDataParams, BaseRemoteCalls.SearchImage>(connection, "Search/PlaySingleForward", play_data_params, System.Threading.CancellationToken.None, false));

                // Subtracting retries from itself zeroes the counter, which is how a reply stops
                // the loop. A retries argument of 0 or less still makes one attempt, because the
                // loop is do-while.
                retries -= ((result == null) ? 1 : retries);
                
                if ((result == null) && (retries > 0))
                {
                    await Task.Delay(50);
                }
                else
                {
                    if (result != null)
                    {
                        fdData = result.Result;
                    }
                }
            }
            while (retries > 0);
            return fdData;
        }

        /// <summary>
        /// Move Next one frame reverse for CameraID and send Play message with Speed from SearchConnection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="connection_id"></param>
        /// <param name="speed"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.SearchImage> PlayeSingleReverse(BaseRemoteCalls.ConnectionInformation connection, int connection_id, int speed, int retries = 2)
        {
            // Same retry rules as PlayeSingleForward, posting to Search/PlaySingleReverse.
            PlayeSingleDataParams play_data_params = new PlayeSingleDataParams();
            play_data_params.connection_id = connection_id;
            play_data_params.speed = speed;

            var fdData = new BaseRemoteCalls.SearchImage();
            do
            {
                var result = (await _BaseRemoteCalls.PostRPCEx<PlayeSingleDataParams, BaseRemoteCalls.SearchImage>(connection, "Search/PlaySingleReverse", play_data_params, System.Threading.CancellationToken.None, false));
                retries -= ((result == null) ? 1 : retries);

                if ((result == null) && (retries > 0))
                {
                    await Task.Delay(50);
                }
                else
                {
                    if (result != null)
                    {
                        fdData = result.Result;
                    }
                }
            }
            while (retries > 0);

            return fdData;
        }

        /// <summary>
        /// Sets the resolution for the given connection
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="connection_id"></param>
        /// <param name="resolution"></param>
        /// <returns></returns>
        public async Task SetSearchResolution(BaseRemoteCalls.ConnectionInformation connection, int connection_id, string resolution)
        {
            SetSearchResolutionParams set_resolution = new SetSearchResolutionParams();
            set_resolution.connection_id = connection_id;
            set_resolution.resolution = resolution;

            // The reply is not read, so callers get no indication of whether the resolution was
            // applied.
            await _BaseRemoteCalls.PostRPCEx<SetSearchResolutionParams, string>(connection, "Search/SetRemoteViewingResolution", set_resolution, System.Threading.CancellationToken.None, false);
        }

        /// <summary>
        /// Get the data information to play the file in the browser. Web API Search Required. 
        /// NONSTANDARD call to the RTS124 since the remote search sets state
        /// in the server rather than being stateless. Therefore, we need a way to prime the 
        /// search to the right spot, play in a certain direction, etc. and this function is the
        /// only way to be stateless.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.GetDatafileResult> GetNextDataFile(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.GetDataFileRequest request)
        {
            // A missing call object or a null Result gives a default GetDatafileResult. A real
            // result goes through AddHeadersToUrlForServiceWorker, which changes the URL only for
            // gateway connections.
            GetNextDataFileParams parameters = new GetNextDataFileParams();
            parameters.request = request;

            var dr = new BaseRemoteCalls.GetDatafileResult();
            var webapi = (await _BaseRemoteCalls.PostRPCEx<GetNextDataFileParams, BaseRemoteCalls.GetDatafileResult>(connection, "WebAPI/GetNextDataFile", parameters, System.Threading.CancellationToken.None, true));

            if (webapi != null && webapi.Result != null)
            {
                dr = await AddHeadersToUrlForServiceWorker(connection, webapi.Result);
            }
            return dr;
        }

        /// <summary>
        /// Adds information injto the url so the service worker can 
        /// act as a proxy web_parameters=session_id!a_session_id
        /// To 
        /// web_parameters=session_id!a_session_id&session_id=a_session_id&ServiceBusAthorization=a_service_bus_token
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private async Task<BaseRemoteCalls.GetDatafileResult> AddHeadersToUrlForServiceWorker(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.GetDatafileResult dr)
        {
            // Non-gateway results come back unchanged.
            var result = dr;

            if (connection.IsGateway() == true)
            {

                // ParseRPCWebMethod extracts the web method from the file URL, and
                // GetConnectionUriAsync builds the connection URI for it. Only the second item of
                // the returned tuple is used.
                var webapi_command = BaseRemoteCalls.ParseRPCWebMethod(dr.FileRequestWebAPIURL);
                var session_id = _BaseRemoteCalls._GetSessionID(connection);

                var url_command = await _BaseRemoteCalls.GetConnectionUriAsync(connection, webapi_command, "");
                // '&' and '=' would split the query string this value is appended to, so each
                // special character becomes a bracket token: "a=b&c d%" becomes
                // "a[sb_eq]b[sb_and]c[sb_sp]d[sb_pe]". The tokens contain none of the replaced
                // characters, so the order of the Replace calls does not matter.
                var service_bus_authorization_command = url_command.Item2.Replace("&", "[sb_and]").Replace("=", "[sb_eq]").Replace(" ", "[sb_sp]").Replace("%", "[sb_pe]");

                // The headers parameter lists session_id and ServiceBusAuthorization separated by
                // "!", and each of the two is then supplied as its own query parameter.
                result.FileRequestWebAPIURL = $"{result.FileRequestWebAPIURL}&headers=session_id!ServiceBusAuthorization&session_id={session_id}&ServiceBusAuthorization={service_bus_authorization_command}";
            }

            return result;
        }

        /// <summary>
        /// Test if we have connected to the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<bool> IsConnected(BaseRemoteCalls.ConnectionInformation connection)
        {
            // BaseRemoteCalls reports only that it connected. A version is then fetched, cached
            // with SetVersion, and read again for the check. The result stays true only if that
            // version parses as an integer greater than zero, so "0" gives false.
            bool connected = _BaseRemoteCalls.IsConnected(connection);

            if (connected == true) // if true this just says we connected to the appservice
            {
                int version = 0;
                _BaseRemoteCalls.SetVersion(connection, await GetVersion(connection));
                connected = int.TryParse(await GetVersion(connection), out version) ? version > 0 : false;
            }

            return connected;
        }

        /// <summary>
        /// parameter for SetCameraNames
        /// </summary>
        private class SetCameraNamesParams
        {
            /// <summary>
            /// Lower-case property names are serialized as written and form the JSON keys of the
            /// request body, so renaming one changes the key sent.
            /// </summary>
            public string username { get; set; }
            public List<KeyValuePair<int, string>> cameraid_to_names { get; set; }
        }

        /// <summary>
        /// Set the name of the camera
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="cameraid_to_names"></param>
        /// <returns></returns>
        public async Task<string> SetCameraNames(BaseRemoteCalls.ConnectionInformation connection, Dictionary<int, string> cameraid_to_names)
        {                     
            // The dictionary entries are copied into a list of pairs to match the
            // SetCameraNamesParams shape.
            var camera_name_params = new SetCameraNamesParams();
            camera_name_params.username = connection.Username;

            camera_name_params.cameraid_to_names = new List<KeyValuePair<int, string>>();

            foreach (var entry in cameraid_to_names)
                camera_name_params.cameraid_to_names.Add(entry);

            var result = (await _BaseRemoteCalls.PostRPCEx<SetCameraNamesParams, string>(connection, "Cameras/SetCameraNames", camera_name_params, System.Threading.CancellationToken.None, false));
            // A null call object is reported as "User Not Authorized"; otherwise the NVR's reply
            // text is taken as the error.
            string error = "User Not Authorized";

            if (result != null)
                error = result.Result;

            // Only the exact reply "no error" counts as success. In that case the cached
            // Search/GetNames response is reset so GetCameraNames fetches the new names, and the
            // caller receives an empty string. Any other text, including a null Result, is
            // returned as the error.
            if (error == "no error")
                _BaseRemoteCalls.ResetResponseCache(connection, "Search/GetNames");

            if (error == "no error")
                error = string.Empty;

            return error;
        }

        /// <summary>
        /// Get the last image search resolution and restore it to the system
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="connection_id"></param>
        /// <returns></returns>
        public async Task<string> GetLastImageSearchResolution(BaseRemoteCalls.ConnectionInformation connection, int connection_id)
        {
            // The result stays empty unless the call connected and the NVR returned a non-empty
            // resolution.
            string resolution = string.Empty;

            LastImageSearchResolutionParams search_resolution = new LastImageSearchResolutionParams();
            search_resolution.connection_id = connection_id;

            var result = await _BaseRemoteCalls.PostRPCEx<LastImageSearchResolutionParams, string>(connection, "Search/GetLastSearchImageResolution", search_resolution, System.Threading.CancellationToken.None, false);

            if (result.Connected == true && string.IsNullOrEmpty(result.Result) == false)
            {
                resolution = result.Result;
            }

            return resolution;
        }

        /// <summary>
        /// Get the current host info - this is set by IsConnected above.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="host"></param>
        /// <param name="scheme"></param>
        /// <param name="port"></param>
        /// <param name="uri"></param>
        /// <returns></returns>
        public bool GetCachedHost(BaseRemoteCalls.ConnectionInformation connection, out string host, out string scheme, out int port, out string uri)
        {
            // Returns whatever BaseRemoteCalls holds for the connection. When this is false,
            // BuildURL uses the connection's own host and the port returned with the file instead.
            return _BaseRemoteCalls.GetHostInfo(connection, out host, out scheme, out port, out uri);
        }

        /// <summary>
        /// Return if we have streaming search capability
        /// </summary>
        /// <returns></returns>
        public async Task<bool> HasStreamingSearchAbility(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Uses the same invariant-culture numeric reading as GetImageDataStream, with an
            // inclusive 10.237 threshold: "10.237" and "11" pass, while "10.236" and "0" do not.
            var minimum_version = 10.237d;
            var version_number = Convert.ToDouble(await GetVersion(connection), System.Globalization.CultureInfo.InvariantCulture);

            return version_number >= minimum_version;
        }

        /// <summary>
        /// Gets the next data file image
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="cameraid"></param>
        /// <returns></returns>
        public async Task<(BaseRemoteCalls.GetDatafileResult, string)> GetNextDataFileWithStreamUrl(BaseRemoteCalls.ConnectionInformation connection, int cameraid, DateTime date)
        {
            // The request asks for the file at date, playing forward, with GetNextDataFile set to
            // false. The result is returned together with a playable URL built from its template.
            var request = new BaseRemoteCalls.GetDataFileRequest();
            request.CameraID = cameraid;
            request.Direction = BaseRemoteCalls.ConvertToNVRDirection(BaseRemoteCalls.PlayDirection.Forward);
            request.Start = BaseRemoteCalls.ConvertToNVRStringTime(date);
            request.GetNextDataFile = false;

            // Assume failed and return empty string
            var file_result = await GetNextDataFile(connection, request);
            var file_url = string.Empty;

            if (file_result != null)
            {
                // BuildURL is called without padding, so the position is inserted as a bare
                // number.
                file_url = BuildURL(connection, file_result.FileRequestWebAPIURL, file_result.WebAPIPort, file_result.Filename, file_result.FPS, file_result.Position, false);
            }

            return (file_result, file_url);
        }

        /// <summary>
        /// Build the URL replacing the host and port
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        private string BuildURL(BaseRemoteCalls.ConnectionInformation connection, string url_template, int port, string filename, int fps, int position, bool add_padding)
        {
            // The template's placeholders are filled in order. The filename has .data replaced by
            // .mp4 and is then URL-encoded, the position gets an optional "p" suffix, and then the
            // fps is filled. For example, "cam 1.data" at position 42 with padding gives
            // "cam+1.mp4" and "42p".
            StringBuilder builder = new StringBuilder(url_template);
            builder.Replace("[filename]", System.Web.HttpUtility.UrlEncode(filename.Replace(".data", ".mp4")));
            builder.Replace("[position]", position.ToString() + (add_padding ? "p" : string.Empty));
            builder.Replace("[fps]", fps.ToString());

            string host;
            string scheme;
            int webAPIPort;
            string uri;

            // Cached host information takes priority over the connection's own values.
            if (GetCachedHost(connection, out host, out scheme, out webAPIPort, out uri))
            {
                // use the cached host and port
                builder.Replace("[host]", host);
                builder.Replace("[port]", webAPIPort.ToString());
            }
            else
            {
                builder.Replace("[host]", connection.Host);
                builder.Replace("[port]", port.ToString());
            }

            // The scheme from GetCachedHost is applied in both branches, so the cached setting
            // decides whether the URL uses HTTPS.
            UriBuilder webAPIUrl = new UriBuilder(builder.ToString());
            webAPIUrl.Scheme = scheme; // change to https if needed

            // For gateway connections with a cached URI, the scheme, host and path come from that
            // URI, with one trailing slash trimmed: a path of "/nvr/" becomes "/nvr". The
            // template's port and query string are kept.
            if (connection.IsGateway() == true && string.IsNullOrEmpty(uri) == false)
            {
                UriBuilder uriBuilder = new UriBuilder(uri);

                webAPIUrl.Scheme = uriBuilder.Scheme;
                webAPIUrl.Host = uriBuilder.Host;
                webAPIUrl.Path = uriBuilder.Path.EndsWith("/") ? uriBuilder.Path.Substring(0, uriBuilder.Path.Length - 1) : uriBuilder.Path;
            }

            return webAPIUrl.ToString();
        }

        /// <summary>
        /// Get the device status. For serial number and gateway connections this reads
        /// what the device monitor has stored, otherwise it asks the NVR directly.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<SGAzure.AzureTable.DeviceInformation> GetMonitorInformation(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Serial-number connections use the host as the serial number and gateway connections
            // take it from IsGateway. Other connections clear it so the NVR is asked directly.
            string serial_number = connection.Host;

            if (connection.IsSerialNumber() == true)
            {
                // Do nothing
            }
            else if (connection.IsGateway(out serial_number) == true)
            {
                // Do nothing
            }
            else
            {
                serial_number = string.Empty;
            }

            SGAzure.AzureTable.DeviceInformation monitor_information = null;

            if (string.IsNullOrEmpty(serial_number) == false)
            {
                // A null answer from the monitor is returned as null. A found device gets a
                // "Source" entry in its Data, with Data created first if it was null.
                monitor_information = await SGAzure.DeviceUtilities.Monitor.GetVerboseDeviceAsync(serial_number);
                if (monitor_information != null)
                {
                    if (monitor_information.Data == null)
                    {
                        monitor_information.Data = new Dictionary<string, string>();
                    }

                    monitor_information.Data["Source"] = "devicemonitor.example";
                }

            }
            else
            {
                // Direct reads go through GetSystemInformation. A null reply becomes a
                // DeviceInformation with Success false and an error message instead of null.
                var direct_response = await this.GetSystemInformation(connection);

                if (direct_response != null)
                {
                    monitor_information = direct_response.ConvertTo();
                }
                else
                {
                    monitor_information = new SGAzure.AzureTable.DeviceInformation();
                    monitor_information.Success = false;
                    monitor_information.ErrorMessage = "Failed to read system info directly from NVR";
                }
            }

            return monitor_information;
        }

        /// <summary>
        /// Get the system information directly from the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<DeviceInformationResult> GetSystemInformation(BaseRemoteCalls.ConnectionInformation connection)
        {
            // A non-null result gains a Source entry of "NVR", so callers can tell a direct read
            // from a monitor read. A Data list that came back null is created first, which also
            // keeps ConvertTo's loop from meeting null.
            var result = await _BaseRemoteCalls.PostRPCEx<string, DeviceInformationResult>(connection, "System/GetSystemInformation", string.Empty, CancellationToken.None, false);

            if (result.Result != null)
            {
                if (result.Result.Data == null)
                {
                    result.Result.Data = new List<KeyValuePair<string, string>>();
                }

                result.Result.Data.Add(new KeyValuePair<string, string>("Source", "NVR"));
            }

            return result.Result;
        }

        /// <summary>
        /// Get the serialized capture devices from the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<byte[]> GetDevices(BaseRemoteCalls.ConnectionInformation connection)
        {
            // A null reply becomes an empty array. These bytes are what GetPWADevices sends to the
            // conversion service.
            var result = await _BaseRemoteCalls.PostRPCEx<string, byte[]>(connection, "Cameras/LoadDevices~", string.Empty, CancellationToken.None, false);
            byte[] devices = new byte[0];

            if (result.Result != null)
            {
                devices = result.Result;
            }

            return devices;
        }

        /// <summary>
        /// Get the url of the legacy device conversion service
        /// </summary>
        /// <returns></returns>
        private async Task<string> _GetNVRConversionAPIUrl()
        {
            // string.Empty is passed as the second argument. An empty URL makes GetPWADevices
            // return an empty list and SavePWADevices return false.
            return await SGAzure.WebAPI.AzureConfiguration.GetOneConfigurationAsync("NVR_LEGACYCONVERSION_API_GETDEVICES", string.Empty);
        }

        /// <summary>
        /// Get the NVR devices converted from the legacy format
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public async Task<List<BaseRemoteCalls.PWACaptureDevice>> GetPWADevices(BaseRemoteCalls.ConnectionInformation connection, ICacheStorage cache = null)
        {
            // The NVR's device bytes are read first, even when no conversion URL turns out to be
            // configured.
            List<BaseRemoteCalls.PWACaptureDevice> devices = new List<BaseRemoteCalls.PWACaptureDevice>();
            byte[] legacy_nvr_devices = await GetDevices(connection);
            var conversion_url = await _GetNVRConversionAPIUrl();

            if (string.IsNullOrEmpty(conversion_url) == false)
            {
                // The action is appended with "&", so the configured URL is expected to carry a
                // query string already. The raw bytes are posted, and the service's Result text is
                // deserialized as a JSON list of devices.
                var response = await SGAzure.WebAPI.Common.SendAsJsonAsync<byte[], NVRResult>(conversion_url + "&action=fromlegacy", HttpMethod.Post, legacy_nvr_devices, null, null);

                if (response != null && response.Success)
                {
                    devices = Newtonsoft.Json.JsonConvert.DeserializeObject<List<BaseRemoteCalls.PWACaptureDevice>>(response.Result);

                    if (devices == null)
                    {
                        devices = new List<BaseRemoteCalls.PWACaptureDevice>();
                    }
                    else if (cache != null)
                    {
                        // Only a non-null conversion caches the original bytes, for five minutes,
                        // under the connection key plus ".legacynvrdevices". SavePWADevices reads
                        // that entry, so a save soon after converts against the bytes that were
                        // shown.
                        cache.Write(connection.GetKey() + ".legacynvrdevices", legacy_nvr_devices, new TimeSpan(0, 5, 0));
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Convert the devices back to the legacy format, save them to the NVR and restart capture
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="convert_container"></param>
        /// <param name="add_new"></param>
        /// <param name="cache"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public async Task<bool> SavePWADevices(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.ConvertToContainer convert_container, bool add_new = false, ICacheStorage cache = null, ILogger logger = null)
        {
            // Success needs every step to pass: a configured URL, device bytes, a successful
            // conversion to a non-empty array, SaveDevices, and then a capture restart. A failure
            // at any step returns false.
            bool success = false;
            var conversion_url = await _GetNVRConversionAPIUrl();

            if (string.IsNullOrEmpty(conversion_url) == false)
            {
                // add_new selects the "addnew" action; otherwise the action is "tolegacy".
                string url = conversion_url + "&action=" + (add_new ? "addnew" : "tolegacy");

                if (cache != null)
                {
                    // With a cache, the container's DeviceList is replaced by the cached bytes, or
                    // by an empty array on a miss. An empty array then triggers a fresh read from
                    // the NVR.
                    convert_container.DeviceList = cache.Read<byte[]>(connection.GetKey() + ".legacynvrdevices", new byte[0]);
                }

                if (convert_container.DeviceList == null || convert_container.DeviceList.Length == 0)
                {
                    convert_container.DeviceList = await GetDevices(connection);
                }

                if (convert_container.DeviceList != null && convert_container.DeviceList.Length != 0)
                {
                    // The NVR's camera limit is added to the container before it is sent.
                    convert_container.MaximumSupportedCameras = await GetMaximumSupportedCameras(connection);
                    var response = await SGAzure.WebAPI.Common.SendAsJsonAsync<BaseRemoteCalls.ConvertToContainer, NVRResult>(url, HttpMethod.Post, convert_container, null, logger);

                    if (response != null && response.Success)
                    {
                        // The Result text is JSON for a byte array; Json.NET reads a byte[] from a
                        // base64 string.
                        var converted_devices = Newtonsoft.Json.JsonConvert.DeserializeObject<byte[]>(response.Result);

                        if (converted_devices != null && converted_devices.Length != 0)
                        {
                            success = await SaveDevices(connection, converted_devices);

                            if (success)
                            {
                                // The newly saved bytes replace the cached copy, so a following
                                // save starts from what is now on the NVR.
                                cache?.Write(connection.GetKey() + ".legacynvrdevices", converted_devices, new TimeSpan(0, 5, 0));
                                // Capture is restarted with no camera IDs, which Restart sends as
                                // an empty list. The overall result is the restart's authorized
                                // flag.
                                success = await Restart(connection, RestartOptions.Capture, null);
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Get the Device Information from the NVR itself from SystemInfo.cs
        /// </summary>
        public class DeviceInformationResult
        {
            /// <summary>
            /// Filled by deserializing the System/GetSystemInformation reply.
            /// </summary>
            public int ID { get; set; }
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public string SerialNumber { get; set; }
            public string InternalIP { get; set; }
            public string ExternalIP { get; set; }
            public string Port { get; set; }
            public string Version { get; set; }
            public string LastUpdateTime { get; set; }
            public int MaximumCamerasSupported { get; set; }
            public string MachineKey { get; set; }
            public List<KeyValuePair<string, string>> Data { get; set; }

            /// <summary>
            /// Convert to Device Information
            /// </summary>
            /// <returns></returns>
            public SGAzure.AzureTable.DeviceInformation ConvertTo()
            {
                // Copies the scalar fields and turns the Data pair list into a dictionary, where a
                // repeated key keeps its last value. Data must be non-null for the loop.
                SGAzure.AzureTable.DeviceInformation di = new SGAzure.AzureTable.DeviceInformation();
                di.ID = this.ID;
                di.Success = this.Success;
                di.MachineKey = this.MachineKey;
                di.ErrorMessage = this.ErrorMessage;
                di.Port = this.Port;
                di.InternalIP = this.InternalIP;
                di.ExternalIP = this.ExternalIP;
                di.Version = this.Version;
                di.SerialNumber = this.SerialNumber;
                di.LastUpdateTime = this.LastUpdateTime;
                di.Data = new Dictionary<string, string>();

                foreach (var entry in this.Data)
                {
                    di.Data[entry.Key] = entry.Value;
                }

                return di;
            }

            /// <summary>
            /// Ignore the UTC time shown on the monitor's status widget
            /// and calculate the local time.
            /// </summary>
            /// <returns></returns>
            public DateTime LastUpdateLocalTime()
            {
                // An empty or unparseable LastUpdateTime returns default(DateTime). A value with
                // an offset is converted to this machine's local time, so a UTC stamp is shifted
                // by the local zone offset.
                DateTime time = new DateTime();
                DateTimeOffset local;

                if (DateTimeOffset.TryParse(this.LastUpdateTime, out local))
                {
                    time = local.LocalDateTime;
                }

                return time;
            }

            /// <summary>
            /// Get the results as a string
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // The Last Update field shows the local update time when Success is true and
                // ErrorMessage otherwise; blank IP addresses print as N/A.
                return "Internet Connection : " + (Success == true ? "OK" : "Not OK") +
                       " | Serial Number : " + this.SerialNumber +
                       " | External IP : " + (string.IsNullOrWhiteSpace(this.ExternalIP) ? "N/A" : this.ExternalIP) +
                       " | Internal IP : " + (string.IsNullOrWhiteSpace(this.InternalIP) ? "N/A" : this.InternalIP) +
                       " | Last Update : " + (Success == true ? LastUpdateLocalTime().ToString() : ErrorMessage) +
                       " | Version : " + this.Version +
                       " | Total Cameras Supported : " + this.MaximumCamerasSupported.ToString() +
                       " | Machine Key : " + this.MachineKey;
            }
        }

        /// <summary>
        /// Restart maps each value to a System/ method, and only Capture and StopCapture send a
        /// camera list. Capture is 0 and the rest are numbered implicitly from 1 to 4.
        /// </summary>
        public enum RestartOptions
        {
            Capture = 0,
            Software, //software restart on the NVR (restart the application)
            Machine, // restart the machine
            ShutdownSoftware,
            StopCapture
        };

        /// <summary>
        /// Bool result message parameter
        /// </summary>
        public class NVRResult
        {
            /// <summary>
            /// Carries the conversion service's reply. Result holds JSON text that GetPWADevices
            /// and SavePWADevices deserialize.
            /// </summary>
            public bool Success { get; set; }
            public string Message { get; set; }
            public string Result { get; set; }

            public NVRResult()
            {
            }

            public NVRResult(bool success, string message, string result)
            {
                this.Success = success;
                this.Message = message;
                this.Result = result;
            }
        }


        /// <summary>
        /// parameter for GetUser
        /// </summary>
        private class GetUserParam
        {
            public string username { get; set; }
        }

        /// <summary>
        /// parameter for AddUser
        /// </summary>
        private class AddUserParam
        {
            public BaseRemoteCalls.UserInformation user { get; set; }
        }

        /// <summary>
        /// return type for AddUser()
        /// </summary>
        private class BoolResult
        {
            public bool Result { get; set; }
        }

        /// <summary>
        /// parameter for UpdateUser
        /// </summary>
        private class UpdateUserParam
        {
            /// <summary>
            /// find_username locates the existing account, which lets the user object carry a
            /// different name.
            /// </summary>
            public string find_username { get; set; }
            public BaseRemoteCalls.UserInformation user { get; set; }
        }

        /// <summary>
        /// parmater for RemoveUser
        /// </summary>
        private class RemoveUserParam
        {
            public string username { get; set; }
        }

        /// <summary>
        /// Get all users of the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<List<BaseRemoteCalls.UserInformation>> GetUsers(BaseRemoteCalls.ConnectionInformation connection)
        {
            // A null reply becomes an empty list.
            var result = await _BaseRemoteCalls.PostRPCEx<string, List<BaseRemoteCalls.UserInformation>>(connection, "Users/GetUsers", string.Empty, CancellationToken.None, true);
            List<BaseRemoteCalls.UserInformation> users = new List<BaseRemoteCalls.UserInformation>();

            if (result.Result != null)
            {
                users = result.Result;
            }

            return users;
        }

        /// <summary>
        /// Get the user of the connection
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public async Task<BaseRemoteCalls.UserInformation> GetUser(BaseRemoteCalls.ConnectionInformation connection)
        {
            GetUserParam user_params = new GetUserParam();
            user_params.username = connection.Username;

            // The null-conditional gives null when the call object is missing, and a null Result
            // is passed through as well. IsAuthorized treats both as unauthorized.
            return (await _BaseRemoteCalls.PostRPCEx<GetUserParam, BaseRemoteCalls.UserInformation>(connection, "Users/GetUser", user_params, CancellationToken.None, true))?.Result;
        }

        /// <summary>
        /// Check if the user of the connection has the given authority
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="authority"></param>
        /// <returns></returns>
        public async Task<bool> IsAuthorized(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.UserAuthority authority)
        {
            bool authorized = false;
            var user = await GetUser(connection);

            if (user != null)
            {
                // Authorization is read as UserAuthority flags, and HasFlag needs every bit of the
                // requested authority. An Administrator authority level passes regardless of the
                // bits.
                authorized = ((BaseRemoteCalls.UserAuthority)user.Authorization).HasFlag(authority) || user.AuthorityLevel == (int)BaseRemoteCalls.UserLevel.Administrator;
            }

            return authorized;
        }

        /// <summary>
        /// Add a user to the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<bool> AddUser(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.UserInformation user)
        {
            AddUserParam user_params = new AddUserParam();
            user_params.user = user;

            bool success = (await _BaseRemoteCalls.PostRPCEx<AddUserParam, bool>(connection, "Users/AddUser", user_params, CancellationToken.None, false)).Result;

            // The boolean reply is the result. Only on success is the "Users/" response cache
            // reset for this connection.
            if (success)
            {
                _BaseRemoteCalls.ResetResponseCache(connection, "Users/");
            }

            return success;
        }

        /// <summary>
        /// Update a user on the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="original_user_name"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<bool> UpdateUser(BaseRemoteCalls.ConnectionInformation connection, string original_user_name, BaseRemoteCalls.UserInformation user)
        {
            UpdateUserParam user_params = new UpdateUserParam();
            user_params.find_username = original_user_name;
            user_params.user = user;

            bool success = (await _BaseRemoteCalls.PostRPCEx<UpdateUserParam, bool>(connection, "Users/UpdateUser", user_params, CancellationToken.None, false)).Result;

            // Same cache reset as AddUser, and also only on success.
            if (success)
            {
                _BaseRemoteCalls.ResetResponseCache(connection, "Users/");
            }

            return success;
        }

        /// <summary>
        /// Remove a user from the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="user_name"></param>
        /// <returns></returns>
        public async Task<bool> RemoveUser(BaseRemoteCalls.ConnectionInformation connection, string user_name)
        {
            RemoveUserParam user_params = new RemoveUserParam();
            user_params.username = user_name;

            // Success is the call's authorized flag; the reply text is not read.
            bool success = (await _BaseRemoteCalls.PostRPCEx<RemoveUserParam, string>(connection, "Users/RemoveUser", user_params, CancellationToken.None, true)).Authorized;

            if (success)
            {
                _BaseRemoteCalls.ResetResponseCache(connection, "Users/");
            }

            return success;
        }

        /// <summary>
        /// Save the changes to the NVR
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="devices"></param>
        /// <returns></returns>
        public async Task<bool> SaveDevices(BaseRemoteCalls.ConnectionInformation connection, byte[] devices)
        {
            SaveDevicesParams camera_params = new SaveDevicesParams();
            // Wrapping the bytes in a List<byte> makes Json.NET write them as an array of numbers;
            // a byte[] would be written as a base64 string.
            camera_params.serialized_devices = new List<byte>(devices);

            var result = (await _BaseRemoteCalls.PostRPCEx<SaveDevicesParams, string>(connection, "Cameras/SaveDevices", camera_params, System.Threading.CancellationToken.None, false));

            bool authorized = false;
            // The result is the call's authorized flag, and a null call object counts as false.
            if (result != null)
            {
                authorized = result.Authorized;
            }

            return authorized;
        }

        /// <summary>
        /// parameters for SaveDevices
        /// </summary>
        private class SaveDevicesParams
        {
            public List<byte> serialized_devices { get; set; }
        }

        /// <summary>
        /// Restart system - defaults to capture based
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public async Task<bool> Restart(BaseRemoteCalls.ConnectionInformation connection, RestartOptions option, List<int> camera_ids = null)
        {
            // Each option selects a System/ method with a trailing slash. Capture options post a
            // RestartParams body, and the others post an empty string.
            string method = "";
            switch (option)
            {
                case RestartOptions.Capture:
                    method = "System/RestartCapture/";

                    break;
                case RestartOptions.Software:
                    method = "System/RestartApplication/";

                    break;
                case RestartOptions.Machine:
                    method = "System/RestartMachine/";
                    break;
                case RestartOptions.ShutdownSoftware:
                    method = "System/ShutDownApplication/";
                    break;
                case RestartOptions.StopCapture:
                    method = "System/StopCapture/";
                    break;
            };

            BaseRemoteCalls.RPCResult<string> response = null;

            if (option == RestartOptions.Capture || option == RestartOptions.StopCapture)
            {
                RestartParams restart_params = new RestartParams();
                // A null camera list is sent as an empty list; SavePWADevices relies on this when
                // it passes null.
                restart_params.device_ids_to_restart = camera_ids ?? new List<int>();
                response = await _BaseRemoteCalls.PostRPCEx<RestartParams, string>(connection, method, restart_params, CancellationToken.None, false);
            }
            else
            {
                response = await _BaseRemoteCalls.PostRPCEx<string, string>(connection, method, string.Empty, CancellationToken.None, false);
            }

            bool authorized = false;
            if (response != null)
            {
                authorized = response.Authorized;
            }

            return authorized;
        }

        /// <summary>
        /// Get the maximum supported cameras
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetMaximumSupportedCameras(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Zero when the call did not connect; otherwise the integer reply as given.
            int max_cameras = 0;

            var response = await _BaseRemoteCalls.PostRPCEx<string, int>(connection, "Cameras/GetMaximumSupportedCameras", string.Empty, CancellationToken.None, true);

            if (response.Connected)
            {
                max_cameras = response.Result;
            }

            return max_cameras;
        }

        /// <summary>
        /// parameters for Restart
        /// </summary>
        private class RestartParams
        {
            public List<int> device_ids_to_restart { get; set; }
        }

        /// <summary>
        /// parameters for StartBookmark
        /// </summary>
        private class StartBookmarkParam
        {
            public int camera_id { get; set; }
            /// <summary>
            /// Holds the NVR string form produced by ConvertToNVRStringTime.
            /// </summary>
            public string start_date { get; set; }
            public int duration_minutes { get; set; }
            public string username { get; set; }
        }


        /// <summary>
        /// Start a bookmark partially completed. This calls does not finish
        /// the bookmark, that is in a separate call.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="camera_id"></param>
        /// <param name="start_date"></param>
        /// <param name="duration_minutes"></param>
        /// <returns></returns>
        public async Task<bool> StartBookmark(BaseRemoteCalls.ConnectionInformation connection, int camera_id, DateTime start_date, int duration_minutes)
        {
            StartBookmarkParam bookmark_params = new StartBookmarkParam();
            bookmark_params.username = connection.Username;
            bookmark_params.camera_id = camera_id;
            bookmark_params.start_date = BaseRemoteCalls.ConvertToNVRStringTime(start_date);
            bookmark_params.duration_minutes = duration_minutes;

            var result = (await _BaseRemoteCalls.PostRPCEx<StartBookmarkParam, string>(connection, "BookmarksV2/StartMobileBookmarkDS", bookmark_params, System.Threading.CancellationToken.None, false));
            // Only starts the bookmark. The result is true only when the call connected, was
            // authorized, and its reply lacks the "Authentication Error:" marker.
            bool authorized = result.Connected == false ? false : result.Authorized && !_IsAuthenticationError(result != null ? result.Result : "");
            return authorized;
        }


        /// <summary>
        /// structs below
        /// </summary>
        private class LoginParams
        {
            /// <summary>
            /// Property names are serialized as written and form the JSON keys, so renaming one
            /// changes the key the NVR receives.
            /// </summary>
            public string username { get; set; }
            public string password { get; set; }
        }

        private class GetImageDataParams
        {
            /// <summary>
            /// GetImageData serializes these four values to a JSON string itself before posting.
            /// </summary>
            public int mode { get; set; }
            public int resolution { get; set; }
            public int camera_id { get; set; }
            public int last_packet_id { get; set; }
        }

        private class GetAuthorizedDevicesResult
        {
            public List<int> devices { get; set; }
        }

        private class GetAuthorizedDevicesParams
        {
            public string username { get; set; }
        }

        private class GetDaysParam
        {
            public string username { get; set; }
            /// <summary>
            /// Already in NVR string form when set.
            /// </summary>
            public string date { get; set; }
        }

        private class GetHoursParam
        {
            public string username { get; set; }
            public int camera_number { get; set; }
            public string date { get; set; }
        }

        private class GetMinutesParam
        {
            public string username { get; set; }
            public int camera_number { get; set; }
            public string date { get; set; }
        }


        private class GetSampleImageParams
        {
            public int camera_id { get; set; }
            public int resolution { get; set; }
        }

        private class GetSearchImageDataParams
        {
            /// <summary>
            /// Sent under this exact spelling; changing the property name changes the JSON key.
            /// </summary>
            public int conection_id { get; set; }
            public int camera_id { get; set; }
            public string selected_date { get; set; }
        }

        private class PlayeSingleDataParams
        {
            /// <summary>
            /// Shared by PlayeSingleForward and PlayeSingleReverse.
            /// </summary>
            public int connection_id { get; set; }
            public int speed { get; set; }
        }

        private class SetSearchResolutionParams
        {
            /// <summary>
            /// Resolution travels as text here, unlike the integer resolution used by the image
            /// calls.
            /// </summary>
            public int connection_id { get; set; }
            public string resolution { get; set; }
        }

        private class GetNextDataFileParams
        {
            /// <summary>
            /// Wraps the request so it is sent under a "request" key.
            /// </summary>
            public BaseRemoteCalls.GetDataFileRequest request { get; set; }
        }

        private class LastImageSearchResolutionParams
        {
            /// <summary>
            /// Identifies the search connection whose last image resolution is read.
            /// </summary>
            public int connection_id { get; set; }
        }
    }
}
