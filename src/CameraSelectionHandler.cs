/*
 * Loads the cameras a connection may use, once, on a timer thread, and reports each camera through
 * events as it becomes ready. `Start` stores the services and arms a one-shot timer. The timer
 * callback first announces the special items, then either reads the whole list from a
 * per-connection cache or builds it from remote calls, fetching one sample image per camera. A
 * completion event then carries the full list. A full list is cached for 60 seconds only when
 * every camera returned an image.
 */
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp
{
    public class CameraSelectionHandler
    {
        /// <summary>
        /// An entry in a camera picker: an id, a display name, an image URL, and flags for
        /// visibility and selection.
        /// </summary>
        public class CameraItem
        {
            public bool Show { get; set; } = true;
            public int CameraID { get; set; } = -1;
            public string CameraName { get; set; } = string.Empty;
            public string ImageURL { get; set; } = string.Empty;
            public bool Selected { get; set; }

            /// <summary>
            /// `Selected` is not copied, so a clone always starts unselected.
            /// </summary>
            public CameraItem Clone()
            {
                var item = new CameraItem()
                {
                    Show = Show,
                    CameraID = CameraID,
                    CameraName = CameraName,
                    ImageURL = ImageURL
                };
                return item;
            }
        }

        /// <summary>
        /// These entries are placed before the real cameras in every list that is built, and each
        /// one is announced on every run.
        /// </summary>
        public List<CameraItem> SpecialSelectionItems { get; set; } = new List<CameraItem>();

        public class CameraItemReceivedEventArgs: EventArgs
        {
            public CameraItem Camera { get; set; }

            public CameraItemReceivedEventArgs(CameraItem camera)
            {
                Camera = camera;
            }
        }

        public class CameraItemsCompleteEventArgs : EventArgs
        {
            public bool Success { get; set; }
            public List<CameraItem> CameraItems { get; set; } = new List<CameraItem>();

            public CameraItemsCompleteEventArgs(bool success, List<CameraItem> camera_items)
            {
                Success = success;
                CameraItems = camera_items;
            }
        }

        /// <summary>
        /// Raised once for each special item and once for each camera, on the timer thread.
        /// </summary>
        public event EventHandler<CameraItemReceivedEventArgs> CameraItemReceived;
        /// <summary>
        /// Raised once at the end of each run with the full list, special items included.
        /// </summary>
        public event EventHandler<CameraItemsCompleteEventArgs> CameraItemsCompleted;

        #region private vars

        private System.Threading.Timer _timer; 
        private int _is_busy;
        private RemoteCalls SGRemoteCalls;
        private BaseRemoteCalls.ConnectionInformation _connection;
        private ISafeGuardConfiguration SGConfig;
        private IByteArrayToImageSource ImgFromBytes;
        private SafeGuard.Core.Utilities.Logging.ILogger _logger;
        private ICacheStorage _cache;
        #endregion

        private bool _show_only_displayed_cameras = true;
        private bool _include_current_database = false;
        /// <summary>
        /// This does nothing if `connection` is null, so no timer starts and no events fire. The
        /// timer fires once, 100 ms later, because the period is `Timeout.Infinite`. Calling it
        /// again replaces the stored services and arms a new timer.
        /// </summary>
        public void Start(BaseRemoteCalls.ConnectionInformation connection, RemoteCalls remotecalls, ISafeGuardConfiguration configuration, IByteArrayToImageSource image_from_bytes, ICacheStorage cache, SafeGuard.Core.Utilities.Logging.ILogger logger, bool show_only_displayed_cameras = true, bool include_current_database = false)
        {
            if (connection != null)
            {
                _show_only_displayed_cameras = show_only_displayed_cameras;
                _include_current_database = include_current_database;
                _connection = connection;
                SGRemoteCalls = remotecalls;
                SGConfig = configuration;
                ImgFromBytes = image_from_bytes;
                _logger = logger;
                _cache = cache;
                _is_busy = 0;
                _timer = new System.Threading.Timer(_timer_cb, null, 100, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Add special items (ex "None") to the start of the list
        /// </summary>
        /// <param name="camera_items"></param>
        private void _AddSpecialItems(List<CameraItem> camera_items)
        { 
            // `Insert(0)` places each item at the front, so the special items end up in reverse
            // order: [A, B] gives [B, A]. `Contains` compares by reference, because `CameraItem`
            // has no equality override.
            foreach(var item in SpecialSelectionItems)
            {
                if (!camera_items.Contains(item)) camera_items.Insert(0, item);
                
                CameraItemReceived?.Invoke(this, new CameraItemReceivedEventArgs(item));
                
            }
        }

        /// <summary>
        /// This is an `async void` timer callback, so the timer does not wait for it and its awaits
        /// carry on after the callback has returned.
        /// </summary>
        private async void _timer_cb(object state)
        {

            // The key depends on the connection, so each connection keeps its own cached list.
            var cachekey = $"CameraSelectionHandler.Cameras.{_connection.GetKey()}";

            CameraItemsCompleteEventArgs completeargs = null;
            var camera_items = new List<CameraItem>();

            _AddSpecialItems(camera_items);

            // A cached list already holds the special items, because the list was built after
            // `_AddSpecialItems` had inserted them.
            if (!_cache.Read(cachekey, out List<CameraItem> camera_items_cached))
            {
                var cameraids = new List<int>();

                // When `_show_only_displayed_cameras` is set, the configuration is passed to
                // filter the ids; otherwise null is passed.
                cameraids = await SGRemoteCalls.GetAuthorizedDevices(_connection, _show_only_displayed_cameras ? SGConfig : null);
                // `Union` drops duplicates, so an id returned by both sources appears once. For
                // example, [1, 2] and [2, 3] give [1, 2, 3].
                if (_include_current_database) cameraids = cameraids.Union(await SGRemoteCalls.GetAuthorizedDevicesFromDatabase(_connection, _show_only_displayed_cameras ? SGConfig : null)).ToList();

                var cameranames = await SGRemoteCalls.GetCameraNames(_connection);

                int howmanydone = 0;
                foreach (var id in cameraids)
                {
                    var item = new CameraItem();
                    item.CameraID = id;
                    // An id without a name gets a 1-based fallback name: id 0 becomes "Camera #1".
                    item.CameraName = cameranames.ContainsKey(id) ? cameranames[id] : $"Camera #{id + 1}";
                    // This placeholder is replaced below, once the sample image call has returned.
                    item.ImageURL = "/images/loading_bars_narrow.gif";

                    var loadingimagetimer = new OperationTimer().Start(_logger, "NameCameras", "_timer_cb", "");

                    var imgbytes = await SGRemoteCalls.GetSampleImage(_connection, id, 2);
                    
                    // An empty result counts as no image. Only images that were decoded add to
                    // `howmanydone`, which decides whether the list is cached.
                    if (imgbytes.Length > 0)
                    {
                        item.ImageURL = ImgFromBytes.GetURL(imgbytes);
                        howmanydone++;
                    }
                    else
                    {
                        item.ImageURL = "/images/NoVideo.png";
                    }
                    loadingimagetimer.Stop("GetSampleImage and Decode data");

                    loadingimagetimer = new OperationTimer().Start(_logger, "CameraHandler", "_timer_cb", "");

                    //Remove an existing entry for this camera and append the new one.
                    var idx = camera_items.FindIndex(c => c.CameraID == id);
                    // The old entry is removed and the new one appended, so each camera id appears
                    // only once.
                    if (idx != -1) camera_items.RemoveAt(idx);
                    camera_items.Add(item);

                    loadingimagetimer.Stop("manipulate index and statechanged");



                    CameraItemReceived?.Invoke(this, new CameraItemReceivedEventArgs(item));
                }

                // Success needs at least one camera and an image for every camera. For example, 3
                // ids with 2 images gives false, so the list is not cached and the next run
                // fetches again.
                completeargs = new CameraItemsCompleteEventArgs(cameraids.Count != 0 && howmanydone == cameraids.Count, camera_items);
                if (completeargs.Success) _cache.Write(cachekey, camera_items, TimeSpan.FromSeconds(60));
            }
            else //Camera items were retreived from cacdhe. Just call event handler.
            {
                _logger?.Write(Loglevel.information, "CameraSelectionHandler", "Camera info retreived from cache");
                camera_items = camera_items_cached;
                //The special items were announced by _AddSpecialItems
                foreach (var camera in camera_items_cached.Where(c => !SpecialSelectionItems.Contains(c)))
                {
                    CameraItemReceived?.Invoke(this, new CameraItemReceivedEventArgs(camera));
                }
                completeargs = new CameraItemsCompleteEventArgs(true, camera_items);
            }

            CameraItemsCompleted?.Invoke(this, completeargs);


        }
    }
}
