/*
 * Blazor page logic that shows live camera images from one site, or from a group of sites, either
 * as a grid or as a single enlarged view. On first render it loads display settings, resolves the
 * site and any sub-sites, connects to each, and registers their cameras with the shared
 * CameraSourceManager. It then restores the saved tile positions and view mode. A background timer
 * walks the sources round-robin, refreshing one visible camera per tick and choosing between a
 * fresh frame, a recently cached frame and a status image. Layout helpers turn the viewport size,
 * fade state, rows, columns and measured image heights into CSS for the grid. Menu and bottom-bar
 * actions persist choices as site data, keyed by the single connection or by the group connection.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using NavigationUI;
using SafeGuardWebApp.Shared;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp.Pages
{
    [Route("/multicameraview/{siteid?}/{cameraid?}")]
    public partial class MultiCameraView : IDisposable
    {
        [Inject]
        private MouseActivityMonitor MouseActivity { get; set; }
        [Inject]
        private ILogger Logger { get; set; }
        [Inject]
        private PageManager SGPageManager { get; set; }
        [Inject]
        private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject]
        private RemoteCalls SGRemoteCalls { get; set; }
        [Inject]
        private IByteArrayToImageSource ImgFromBytes { get; set; }
        [Inject]
        private IDialogHelper Dialogs { get; set; }
        [Inject]
        private FixedNavigationUI NavUI { get; set; }
        [Inject]
        private CameraSourceManager CManager { get; set; }
        [Inject]
        private JavascriptHelper JSHelper { get; set; }

        /// <summary>
        /// Status images shown instead of a frame; _IsMessageImage matches against these three
        /// paths so that their heights are never measured.
        /// </summary>
        private string MESSAGE_IMAGE_VIDEOLOSS = "/images/VideoLoss.png";
        private string MESSAGE_IMAGE_NOVIDEO = "/images/NoVideo.png";
        private string MESSAGE_IMAGE_LOADING = "/images/loading_bars_narrow.gif";
        /// <summary>
        /// Last good frame per camera, keyed only by camera ID and not by connection, so reused for
        /// a short time when a request returns no data.
        /// </summary>
        private Dictionary<int, AntiFlickerImageCache> _anti_flicker = new Dictionary<int, AntiFlickerImageCache>();
        /// <summary>
        /// Per-camera record of when image data last arrived, used to tell a camera that is still
        /// loading from one that has gone dormant.
        /// </summary>
        private Dictionary<int, CameraActivityCache> _camera_activity = new Dictionary<int, CameraActivityCache>();
        private List<FixedNavigationUI.FixedNavigationSelectionItem> _nav_main_menuitems = new List<FixedNavigationUI.FixedNavigationSelectionItem>();
        private List<FixedNavigationUI.FixedNavigationSelectionItem> _nav_menuitems = new List<FixedNavigationUI.FixedNavigationSelectionItem>();
        /// <summary>
        /// Incremented under _sync for every image request, so each request to the remote side
        /// carries a new packet number.
        /// </summary>
        private int _packet_id;
        private int _counter; // Need this value outside of the for loop to know how many we have!
        private bool _show_time = true;
        private bool _show_time_resize = true;
        private bool _show_name = true;
        private string _backbround_colour = "silver";
        private string _text_colour = "black";
        /// <summary>
        /// Drives _time_cb; started in OnInitialized and stopped in Dispose.
        /// </summary>
        private System.Threading.Timer _timer;
        private int _row_height = 200;
        private int _col_width = 200;
        /// <summary>
        /// True while one camera fills the page; toggled by CameraSelected and overwritten by
        /// split-change events.
        /// </summary>
        private bool _single_view = false;
        private bool _last_single_view = false;
        /// <summary>
        /// Index into CManager.Sources of the camera last chosen; used for single view, for
        /// scrolling back to it, and for start-camera and search actions.
        /// </summary>
        private int _selected_index = 0;
        /// <summary>
        /// Scrolling view shows every source in one scrollable grid; when false, sources are split
        /// into pages of _rows times _cols.
        /// </summary>
        private bool _scrolling_view = true;
        private int _cols = 4;
        private int _rows = 7;
        /// <summary>
        /// Column count in force before the last split change, used by CameraSelected to go back
        /// from single view to the previous grid.
        /// </summary>
        private int _prev_columns = 0;
        private int _pages = 1;
        /// <summary>
        /// Index of the first source on the current page; moved by whole pages in
        /// _BottomButtonClick and reset to 0 by _SaveViewChange.
        /// </summary>
        private int _offset = 0;
        /// <summary>
        /// Number of tiles per page (_rows times _cols); only recomputed while paging is active.
        /// </summary>
        private int _total_can_display = 0;
        private bool _hide_paging_buttons = false;
        /// <summary>
        /// Set when leaving single view; OnAfterRenderAsync consumes it once and scrolls the chosen
        /// tile into view.
        /// </summary>
        private bool _scroll_to_required = false;
        /// <summary>
        /// Time of the last call to _CanSaveSampleImage per camera ID.
        /// </summary>
        private Dictionary<int, System.DateTime> _last_sampleimage_save = new Dictionary<int, System.DateTime>();

        /// <summary>
        /// Route value holding the site ID; the page sends the user to the site list when it is
        /// empty or unknown.
        /// </summary>
        [Parameter]
        public string SiteID { get; set; }
        /// <summary>
        /// Optional route value; when it parses as an integer, the first source with that camera ID
        /// opens in single view on first render.
        /// </summary>
        [Parameter]
        public string CameraID { get; set; }

        private bool _fancy_border { get; set; } = false;
        /// <summary>
        /// Non-null only when the loaded site lists sub-sites; it then owns the storage key for
        /// positions and view mode and is passed to search.
        /// </summary>
        private BaseRemoteCalls.ConnectionInformation _connection_multi = null;

        private RemoteCallsUI _remote_callsUI;
        private NameCameras _name_cameras;
        private MultiCameraSelector _multi_camera_selector;
        private ConnectionSelector _connection_selector;
        private ViewModeOptions _view_mode_options;

        private bool _narrow_screen = false;

        private JavascriptHelper.ViewportSize _viewport_size = new();

        /// <summary>
        /// Last measured height per source index; written by the timer path and read and cleared by
        /// the layout code, hence the concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<int, double> _image_heights = new ConcurrentDictionary<int, double>();

        /// <summary>
        /// Starts the refresh timer and listens for split changes; Dispose reverses both steps.
        /// </summary>
        protected override void OnInitialized()
        {
            // The single-argument constructor leaves the timer stopped until Change is called on
            // the next line.
            _timer = new System.Threading.Timer(_time_cb);
            // First tick after one second, then every 10 ms; ticks that overlap a running round
            // are dropped by the lock and busy checks in _time_cb.
            _timer.Change(1000, 10);

            CManager.Viewmanager.SplitChangeRequest += CViewManager_SplitChangeRequest;
        }


        private void _WriteToDebugLog(string message)
        {
            Logger.Write(Loglevel.Info, "MultiCameraView", message);
        }

        private void OnConnectionSelected((List<BaseRemoteCalls.ConnectionInformation>, object) e)
        {
        }

        /// <summary>
        /// Rejects an empty selection with a dialog; otherwise saves the camera list under the
        /// connection's own key, rebuilds that connection's sources and reloads the view mode.
        /// </summary>
        private async Task _SetDisplayCameras(BaseRemoteCalls.ConnectionInformation connection, List<int> displays)
        {
            if (displays.Count > 0)
            {
                var storageKey = _GetSiteDataStorageKey(connection);
                await SGConfig.SetSiteData(storageKey, SitedDataEnumeration.DisplayCameras, displays);

                _UpdateSource(connection, displays);

                _LoadViewMode();
            }
            else
            {
                await Dialogs.Show("Error", "Must select at least one camera");
            }
        }


        private string _GetSiteDataStorageKey(BaseRemoteCalls.ConnectionInformation connection)
        {
            return connection.GetKey();
        }

        /// <summary>
        /// Returns an empty string when no group connection is loaded.
        /// </summary>
        private string _GetMultiSiteDataStorageKey()
        {
            var ret = string.Empty;            
            if (_connection_multi != null)
            {
                ret = _connection_multi.GetKey();
            }
            return ret;
        }

        private async void SaveSelectedCamerastoDisplay(BaseRemoteCalls.ConnectionInformation connection, List<int> display)
        {
            await _SetDisplayCameras(connection, display);
        }

        /// <summary>
        /// Stopping the timer with infinite times prevents further ticks from touching a page that
        /// is gone.
        /// </summary>
        void IDisposable.Dispose()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);

           
            CManager.Viewmanager.SplitChangeRequest -= CViewManager_SplitChangeRequest;
        }

        private async void SaveCameraNames(BaseRemoteCalls.ConnectionInformation connection, Dictionary<int, string> camera_names)
        {
            await _remote_callsUI.SaveCameraNames(connection, camera_names);
        }

        /// <summary>
        /// Toggles between grid and single view for a non-spacer tile. Entering single view
        /// switches to one column; leaving restores _prev_columns, asks for a scroll back to the
        /// tile and queues that camera to be fetched first on the next timer round. Spacer indexes
        /// are ignored.
        /// </summary>
        private async void CameraSelected(int selected_index)
        {
            // Clears any earlier pending first fetch before deciding whether to queue a new one.
            _selected_index_do_first = null;
            if (!CManager.IsSpacer(selected_index))
            {
                _single_view = !_single_view;

                _selected_index = selected_index;
                if (_single_view == false)
                {
                    _selected_index_do_first = _selected_index;
                }

                CManager.Viewmanager.ChangeSplit(_single_view ? 1 : _prev_columns, _single_view);
                if (_single_view == false)
                {
                    _scroll_to_required = true;                    
                }

                // Rebuilds the Options menu, since single view offers "Set As Start Camera" and
                // grid view may offer a reset instead.
                _SetupDialogMain(_single_view);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Records the current column count before SetupGrid replaces it, so CameraSelected can
        /// later restore it; the lock keeps this from interleaving with a timer round.
        /// </summary>
        private void CViewManager_SplitChangeRequest(object? sender, CameraViewManager.SplitChangeRequestEventArgs e)
        {
            lock (CManager.Sync)
            {
                _prev_columns = CManager.Viewmanager.CurrentColumns;
                
                _single_view = e.SingleView;
                CManager.SetupGrid(e.Columns, e.SingleView);
                
                StateHasChanged();
            }

        }

        /// <summary>
        /// Swaps two tiles under the manager lock, takes a snapshot of the new order and saves it
        /// outside the lock. The order is stored under the group key when one exists, otherwise
        /// under the key of the dragged tile's connection.
        /// </summary>
        private void SwapRequested(string from_elementid, string to_elementid)
        {
            List<(string, int)> positions = new List<(string, int)>();

            lock (CManager.Sync)
            {
                CManager.SwapPositions(from_elementid, to_elementid);
                positions = CManager.GetPositions();
            }


            if (positions.Count > 0)
            {
                var connection = CManager.GetSourceFromElementID(from_elementid).connection;
                if (connection != null)
                {                        
                    var storageKey = _GetSiteDataStorageKey(connection); 
                    if (_connection_multi != null)
                    {
                        storageKey = _GetMultiSiteDataStorageKey();
                    }

                    // The save is started without waiting for it, so the drag handler returns at
                    // once.
                    _ = SGConfig.SetSiteData(storageKey, SitedDataEnumeration.CameraPositions, positions);                        
                }
            }
        }

        /// <summary>
        /// Source index that the next timer round refreshes before its normal round-robin step;
        /// null when none is pending.
        /// </summary>
        private int? _selected_index_do_first = null;

        /// <summary>
        /// One refresh round per tick. If the manager lock is free, updates are not paused and no
        /// other round is running, it records the visibility of every camera tile, then fetches one
        /// image for the next visible source starting at _getimage_index.
        /// </summary>
        private async void _time_cb(object? state)
        {
            // TryEnter makes a tick give up at once while the lock is held, instead of queuing
            // behind it.
            if (Monitor.TryEnter(CManager.Sync))
            {
                try
                {
                    // _is_busy goes from 0 to 1 for only one caller, so at most one round runs at
                    // a time.
                    if (!_IsPaused() && Interlocked.CompareExchange(ref _is_busy, 1, 0) == 0)
                    {
                        try
                        {
                            if (_selected_index_do_first != null)
                            {
                                await _GetAndUpdateImage(_selected_index_do_first.Value);
                                _selected_index_do_first = null;
                            }

                            foreach (var item in CManager.Sources)
                            {
                                // CameraID -1 marks a spacer tile, which has no element to test.
                                if (item.CameraID != -1)
                                {
                                    bool state_now = await JSHelper.IsElementVisible(item.ElementID);
                                    CManager.Viewmanager.SetState(item.Index, state_now);
                                }
                            }

                            var total_num = CManager.Sources.Count;

                            if (total_num>0)
                            {
                                // Wraps the cursor when sources were removed or the previous round
                                // ran past the end.
                                if (_getimage_index >= total_num)
                                {
                                    _getimage_index = 0;
                                }

                                bool do_something = CManager.Viewmanager.GetState(_getimage_index);
                        
                                // Scans forward only, never wrapping within a tick. With 5
                                // sources, cursor 2 and only index 4 visible, index 4 is fetched
                                // and the cursor becomes 5, so the next tick wraps to 0. If
                                // nothing from the cursor onward is visible, this tick fetches
                                // nothing.
                                while (!do_something && _getimage_index < total_num - 1)
                                {
                                    _getimage_index++;
                                    do_something = CManager.Viewmanager.GetState(_getimage_index);                        
                                }

                                if (do_something)
                                {
                                    await _GetAndUpdateImage(_getimage_index);
                                }

                                _getimage_index++;
                            }
                        }
                        finally
                        {
                            // Cleared in finally so a failed fetch does not stop later rounds.
                            _is_busy = 0;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(CManager.Sync);
                }
            }
        }
        /// <summary>
        /// Refreshes one source: its name, connected flag and image URL, then the viewport size and
        /// narrow-screen flag. It re-renders through InvokeAsync because it runs on a timer thread,
        /// and measures the tile height only for real frames.
        /// </summary>
        private async Task _GetAndUpdateImage(int index)
        {            
            var item = CManager.GetSource(index);

                if (!item.IsSpacer())
                {
                    item.Name = await SGRemoteCalls.GetCameraName(item.connection, item.CameraID, item.Name);
                    item.Connected = true;
                    item.ImageURL = await _GetImageData(item.connection, item.CameraID);

                    var vp_size = await JSHelper.GetViewportSize();
                    _viewport_size = vp_size;
                    // Narrow when width is at most 550 px or height is under 550 px, e.g. 540 by
                    // 900 is narrow and 800 by 600 is not.
                    _narrow_screen = vp_size.Width <= 550 || vp_size.Height < 550;

                    await InvokeAsync(StateHasChanged);

                    if (!_IsMessageImage(item.ImageURL))
                    {
                        //Dont want to hold sync lock for a js call that might not return since
                        //it may be out of the view
                        var h = await CManager.GetSourceHeight(JSHelper, item.Index, _image_heights.ContainsKey(item.Index)?_image_heights[item.Index] : -1);
                        // The stored height feeds _GetMinRowHeight and is passed back as the
                        // previous height on the next measurement; -1 is passed when none exists.
                        _image_heights[item.Index] = h;
                    }
                }
        }


        /// <summary>
        /// This function will return true once every 5 minutes..
        /// This is only for testing of the sample image
        /// </summary>
        private bool _CanSaveSampleImage(int cameraid)
        {
            // A camera seen for the first time is given the default DateTime, so its first call is
            // always at least 5 minutes after it and returns true.
            if (!_last_sampleimage_save.ContainsKey(cameraid))
            {
                _last_sampleimage_save[cameraid] = default(DateTime);
            }

            bool ret = (DateTime.Now.Subtract(_last_sampleimage_save[cameraid]).TotalMinutes >= 5.0);
            // The time is stored on every call, even when returning false. With calls at 0, 3 and
            // 6 minutes, the first returns true and the others false, since each gap from the
            // previous call is 3 minutes.
            _last_sampleimage_save[cameraid] = DateTime.Now;

            return ret;
        }

        /// <summary>
        /// Round-robin cursor into CManager.Sources, advanced by _time_cb.
        /// </summary>
        private int _getimage_index = 0;
        /// <summary>
        /// Guards the packet counter and both per-camera caches used by _GetImageData.
        /// </summary>
        private object _sync = new object();
        /// <summary>
        /// Requests one frame and picks what to show. Data present: the frame itself. No data but a
        /// cached frame at most 2500 ms old: that frame. No data and a stale cache: the video-loss
        /// or no-video image. No frame ever received: the loading image for 30 seconds after the
        /// first request, then no-video.
        /// </summary>
        private async Task<string> _GetImageData(BaseRemoteCalls.ConnectionInformation connection, int cameraid)
        {            
            Monitor.Enter(_sync);

            var return_image = string.Empty; //No image

            try
            {
                _packet_id++;

                // Single view asks for the connection's single-view quality, the grid for its
                // normal quality.
                var data = await SGRemoteCalls.GetImageDataStream(connection, cameraid, _packet_id, _single_view ? connection.ImageQualitySingleView : connection.ImageQuality);

                if (!_camera_activity.ContainsKey(cameraid))
                {
                    // The activity record is stamped when created, so a camera that never sends
                    // data counts as loading for its first 30 seconds.
                    _camera_activity[cameraid] = new CameraActivityCache(cameraid, 30.0);
                }

                if (data.Data != null && data.Data.Length > 0)
                {
                    _camera_activity[cameraid].GotImageData();
                    if (!_anti_flicker.ContainsKey(cameraid))
                    {
                        // Keeps a good frame usable for 2500 ms after it arrived.
                        _anti_flicker[cameraid] = new AntiFlickerImageCache(2500);
                    }

                    _anti_flicker[cameraid].Add(data);

                    return_image = ImgFromBytes.GetURL(data.Data);

                    // Called for its timestamp side effect; the returned flag is not used here.
                    _CanSaveSampleImage(cameraid);
                }
                else
                {                    
                    // Reuses the last good frame during short gaps so that a single empty reply
                    // does not make the tile flash a status image.
                    if (_anti_flicker.ContainsKey(cameraid))
                    {
                        if (_anti_flicker[cameraid].CanUseImage())
                        {
                            return_image = ImgFromBytes.GetURL(_anti_flicker[cameraid].GetImageData());
                        }
                        else
                        {
                            return_image = data.VideoLoss ? MESSAGE_IMAGE_VIDEOLOSS : MESSAGE_IMAGE_NOVIDEO;
                        }
                    }
                    else
                    {                        
                        // The camera has never delivered a frame; it stays "loading" until the
                        // activity record reaches 30 seconds.
                        if (!_camera_activity[cameraid].IsConnectionDormant())
                        {
                            return_image = MESSAGE_IMAGE_LOADING;
                        }
                        else
                        {
                            return_image = MESSAGE_IMAGE_NOVIDEO;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_sync);
            }
            return return_image;
        }

        /// <summary>
        /// Case-insensitive check of whether a URL is one of the three status images; null or empty
        /// gives false.
        /// </summary>
        private bool _IsMessageImage(string image_url)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(image_url))
            {                 
                var find_item = new List<string>() { MESSAGE_IMAGE_LOADING, MESSAGE_IMAGE_NOVIDEO, MESSAGE_IMAGE_VIDEOLOSS }.FindIndex(m => string.Compare(m, image_url, true) == 0);
                ret = (find_item == -1) ? false : true;
            }
            return ret;            
        }

        /// <summary>
        /// Runs after every render: refreshes the viewport size, does one-time setup on the first
        /// render, performs any pending scroll and recalculates page counts.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            _viewport_size = await JSHelper.GetViewportSize();

            if (firstRender)
            {                
                // Tells the navigation UI this page is rendering, so the shared bars belong to it.
                NavUI.NotifyPageRendering(SGPageManager.PageName(PageManager.AppPages.MultiCameraView), true);

                _SetupDialogMain(false);

                var appsettings = await SGConfig.LoadAppSettings();
                _fancy_border = appsettings.FancyBorders;
                _show_name = appsettings.ShowCameraNames;
                _show_time = appsettings.ShowTime;
                _backbround_colour = appsettings.CameraCanvasBackgroundColour;
                _text_colour = appsettings.CameraCanvasTextColour;

                // Without a site ID, the site is not found, or a group yields no cameras, the user
                // is sent back to the site list.
                if (!string.IsNullOrEmpty(SiteID))
                {
                //Clear any that may exist on re-navigate
                    lock (CManager.Sync)
                    {
                        CManager.Sources.Clear();
                    }
                    
                    // Resets to one column before any sources exist; _LoadViewMode later applies
                    // the saved or default split.
                    CManager.Viewmanager.ChangeSplit(1, false);

                    var connection = await SGConfig.LoadSiteById(SiteID);
                    if (connection != null)
                    {
                        NavUI.SetTitleText(connection.SiteName);

                        //Info on which devices to display for each connection
                        Dictionary<BaseRemoteCalls.ConnectionInformation, List<int>> connections = new Dictionary<BaseRemoteCalls.ConnectionInformation, List<int>>();

                        // A site that lists sub-sites is treated as a group; each listed ID that
                        // loads becomes its own connection, and IDs that do not load are skipped.
                        if (connection.Sites != null && connection.Sites.Count > 0)
                        {
                            _connection_multi = connection;
                            foreach (var id in _connection_multi.Sites)
                            {
                                var multiconnection = await SGConfig.LoadSiteById(id);
                                if (multiconnection != null)
                                {
                                    connections[multiconnection] = new List<int>();
                                }
                            }
                        }
                        else
                        {
                            _connection_multi = null;
                            connections[connection] = new List<int>();
                        }
                        
                        foreach (var connection1 in connections)
                        {
                            // Only a single site passes the failure callback, so a failed
                            // connection leaves the page; within a group, null is passed and the
                            // third argument is false.
                            var (connected, camera_list) = 
                                await _remote_callsUI.Connect(connection1.Key, _connection_multi == null ? _connection_failed_cb : null, _connection_multi == null);

                            connection1.Key.Connected = connected;
                            
                            var display_devices = new List<int>();
                            if (connection1.Key.Connected)
                            {
                                display_devices = camera_list;
                                // Only connected sites keep their camera list; a failed connection
                                // stays mapped to an empty list and adds no sources.
                                connections[connection1.Key] = display_devices;
                            }
                        }

                        // Order matters: sources must exist before saved positions are matched to
                        // them, and the view mode is applied after both.
                        if (connections.Any(c=> c.Value.Count>0))
                        {
                            _AddSources(connections); 
                            await _LoadPositionInformation();

                            await _LoadViewMode();

                            var vp_size = await JSHelper.GetViewportSize();
                            _narrow_screen = vp_size.Width <= 550 || vp_size.Height < 550;

                            //Base on camerId passed in
                            if (!string.IsNullOrEmpty(CameraID))
                            {
                                // A non-numeric camera ID is ignored; within a group the first
                                // match across all connections is used.
                                if(int.TryParse(CameraID, out int requested_id))
                                {
                                    var index = CManager.Sources.FindIndex(c => c.CameraID == requested_id);
                                    if (index > -1)
                                    {
                                        CameraSelected(index);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no cameras at all, a group goes back to the site list; for a
                            // single site nothing more happens here.
                            if (_connection_multi!=null)
                            {
                                SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                            }
                        }
                    }
                    else
                    {
                        SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                    }
                }
                else
                {
                    SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                }
            }

            // Done after rendering so the restored grid has been drawn before scrolling to the
            // tile.
            if (_scroll_to_required)
            {
                _scroll_to_required = false;
                await JSHelper.ScrollTo(CManager.GetSource(_selected_index).ElementID);
            }

            _CalculateViewPages();

            if (firstRender)
            {                
                // The bottom bar is built once here; _SaveViewChange rebuilds it when the view
                // mode changes.
                _SetupBottomButtons();
            }
        }

        /// <summary>
        /// Scrolling view always has one page. Otherwise pages are sources divided by tiles per
        /// page, rounded up: 10 sources with 2 rows and 4 columns gives 8 per page, 10 / 8 = 1 and
        /// remainder 2, so 2 pages.
        /// </summary>
        private void _CalculateViewPages()
        {
            _pages = 1;
            if (!_scrolling_view)
            {
                _total_can_display = _rows * _cols;

                var sources_count = CManager.Sources.Count;
                var diff = sources_count % _total_can_display;
                _pages = sources_count / _total_can_display;

                if (diff>0)
                {
                    _pages++;
                }
            }
        }

        /// <summary>
        /// Passed to the remote connect call for a single site; it returns the user to the site
        /// list.
        /// </summary>
        private void _connection_failed_cb()
        {
            SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
        }

        /// <summary>
        /// Multi connections use the multi connection storage key for some items
        /// </summary>
        private string _GetSingleOrMultiConnectionStorageKey()
        {
            // In single-site mode this reads the connection of source 0, so at least one source
            // must exist.
            var key = _GetSiteDataStorageKey(_GetConnections()[0]);
            if (_connection_multi!=null)
            {
                key = _GetMultiSiteDataStorageKey();
            }
            return key;
        }

        /// <summary>
        /// Applies the saved split settings for this site or group; with none saved, it uses a
        /// scrolling view with 2 columns and leaves the row count unchanged.
        /// </summary>
        private async Task _LoadViewMode()
        {
            var key = _GetSingleOrMultiConnectionStorageKey();            
            var view_mode_params = await SGConfig.GetSiteData<ViewModeOptions.ViewChangeArgs>(key, SitedDataEnumeration.SplitModeParams);

            if (view_mode_params != null)
            {                                
                _scrolling_view = view_mode_params.ViewModeScroll;
                _rows = view_mode_params.Rows;
                _cols = view_mode_params.Columns;
                _hide_paging_buttons = view_mode_params.HidePagingButtons;
            }
            else
            {
                _scrolling_view = true;
                _cols = 2;                
            }

            CManager.Viewmanager.ChangeSplit(_cols, false);
        }



        /// <summary>
        /// Merges the saved tile order, a list of connection key and camera ID pairs, with the
        /// current sources. Cameras not yet in it are appended, and pairs for cameras that no
        /// longer exist are dropped. Example: saved (A,1),(A,3) with current cameras 1, 2 and 3 on
        /// A gives (A,1),(A,3),(A,2). With nothing saved, the manager's own order is kept.
        /// </summary>
        private async Task _LoadPositionInformation()
        {
            var key = _GetSingleOrMultiConnectionStorageKey();
            var positions = await SGConfig.GetSiteData(key, SitedDataEnumeration.CameraPositions, new List<(string, int)>());
            
            if (positions.Count>0)
            {
                foreach (var connection in _GetConnections())
                {
                    var existing = CManager.Sources.Where(s => s.connection.GetKey() == connection.GetKey()).Select(s => (s.connection.GetKey(), s.CameraID)).ToList();
                    var stored = positions.Where(p => p.Item1 == connection.GetKey()).ToList();

                    if (stored.Count == 0)
                    {
                        // A connection with no saved pairs has all its cameras appended after the
                        // saved ones, in current order.
                        positions.AddRange(existing);
                    }
                    else
                    {
                        foreach (var item  in existing)
                        {
                            if (stored.FindIndex(p=> p.Item1==item.Item1 && p.Item2 == item.Item2) == -1)
                            {
                                positions.Add(item);
                            }
                        }
                    }
                }

                // Filtering last removes pairs whose camera or connection is gone, so SetPositions
                // only sees live sources.
                CManager.SetPositions(positions.Where(p => CManager.Sources.Any(s => s.connection.GetKey() == p.Item1 && s.CameraID == p.Item2)).ToList());
            }
        }

        /// <summary>
        /// Replaces all sources with the cameras from each connection, adding a camera once per
        /// connection ID even if its list repeats it; new sources start disconnected.
        /// </summary>
        private void _AddSources(Dictionary<BaseRemoteCalls.ConnectionInformation, List<int>> connections)
        {
            lock (CManager.Sync)
            {
                CManager.Sources.Clear();
                foreach (var kvp in connections)
                {
                    var connection = kvp.Key;
                    var devices = kvp.Value;

                    for (int i = 0; i < devices.Count; i++)
                    {
                        _WriteToDebugLog("AddSource " + kvp.Key.SiteName);

                        //First check if we already exist in the grid for a site
                        if (CManager.Sources.FindIndex(s => !s.IsSpacer() && s.connection.ID == connection.ID && s.CameraID == devices[i]) == -1)
                        {
                            var csource = new CameraSourceManager.CameraSource(devices[i], string.Empty)
                            {
                                Connected = false,
                                connection = connection
                            };

                            CManager.AddSource(csource);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Rebuilds one connection's sources after a show/hide change. It drops all spacers and
        /// this connection's tiles, re-adds the chosen cameras in the given order and reindexes.
        /// Tiles of other connections stay, and the connected flag is copied from the connection's
        /// first old tile, or false if it had none.
        /// </summary>
        private void _UpdateSource(BaseRemoteCalls.ConnectionInformation connection, List<int> display)
        {
            lock (CManager.Sync)
            {
            //Remove any existing that ARE NO LONGER display
                CManager.Sources.RemoveAll(s => s.IsSpacer());

                var source_index = CManager.Sources
                    .Where(s => !s.IsSpacer() && s.connection.ID == connection.ID)
                    .Select(s => s.Index)
                    .ToList();

                var connected = source_index.Count > 0 ? CManager.GetSource(source_index[0]).Connected : false;
                
                CManager.Sources.RemoveAll(s => source_index.Contains(s.Index));

                for (var i = 0; i < display.Count; i++)
                {
                    //First check if we already exist in the grid for a site
                    if (CManager.Sources.FindIndex(s => !s.IsSpacer() && s.connection.ID == connection.ID && s.CameraID == display[i]) == -1)
                    {
                        var csource = new CameraSourceManager.CameraSource(display[i], string.Empty)
                        {
                            Connected = connected,
                            connection = connection
                        };
                        
                        CManager.AddSource(csource);
                    }
                }

                CManager.ReIndexSources();
            }
        }

        /// <summary>
        /// Builds the three bottom buttons: back to connections, search, and options.
        /// </summary>
        private void _SetupBottomButtons()
        {
            NavUI.ClearBottomBar();

            var buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();
           
            buttons.Add(NavUI.CreateButton("Connections", text =>
            {
                SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
            }));

            buttons.Add(NavUI.CreateButton("Search", async text =>
            {
                var connections = _GetConnections();
                if (connections.Count == 1)
                {
                    // With one connection, search starts directly; the selected camera is passed
                    // only in single view, and -1 means no particular camera.
                    await _StartSearch(connections[0], _single_view ? CManager.GetSource(_selected_index).CameraID : -1);
                }
                else
                {
                    await _connection_selector.Show(connections, null, false, null, async (connection, state) => {
                        await _StartSearch(connection[0], _single_view ? CManager.GetSource(_selected_index).CameraID : -1);                        
                    });
                }
            }));

            // The button text is passed on; _BottomButtonClick compares it without regard to case.
            buttons.Add(NavUI.CreateButton("Options", stext =>
            {
                _BottomButtonClick(stext);
            }));


            NavUI.UpdateBottomBar(SGPageManager.PageName(PageManager.AppPages.MultiCameraView), buttons.ToArray());
        }

        //Kind of dup from RemoteCallsUI
        private async Task<bool> _IsUserAuthorizedDialog(BaseRemoteCalls.ConnectionInformation connection, BaseRemoteCalls.UserAuthority authority)
        {
            var authorized = await SGRemoteCalls.IsAuthorized(connection, authority);
            if (!authorized)
            {
                await Dialogs.Show("No Access", "User Not Authorized");
            }

            return authorized;
        }

        //Kind of a dup from RemoteCallsUI also
        private async Task _StartSearch(BaseRemoteCalls.ConnectionInformation connection, int cameraid)
        {
            if (await _IsUserAuthorizedDialog(connection, BaseRemoteCalls.UserAuthority.SearchView))
            {
                var args = new List<string>() { connection.ID };
                if (_connection_multi!=null)
                {
                    args.Add(_connection_multi.ID);
                }
                else
                {
                    args.Add(connection.ID);
                }

                if (cameraid != -1)
                {
                    args.Add(cameraid.ToString());
                }

                var search_page = PageManager.AppPages.Search;
                var streaming = await SGRemoteCalls.HasStreamingSearchAbility(connection);
                if (streaming)
                {
                    streaming = !await SGConfig.GetSiteData(connection.GetKey(), SitedDataEnumeration.LegacySearch, false);
                }

                if (streaming)
                {
                    streaming = !(await SGConfig.LoadAppSettings()).UseLegacySearch;
                }

                if (streaming)
                {
                    search_page = PageManager.AppPages.SearchStream;
                }

                SGPageManager.NavigateTo(search_page, args.ToArray());
            }
        }

        /// <summary>
        /// Handles Options, which opens the menu dialog, and page stepping by name. With 8 tiles
        /// per page and 3 pages the offset ranges 0 to 16: next from 16 clamps back to 16, and prev
        /// from 0 clamps to 0.
        /// </summary>
        private async void _BottomButtonClick(string button_name)
        {
            button_name = button_name.ToLower();
            
            if (button_name=="options")
            {
                await JSHelper.ShowDialog("menudialog");
            }
    
            int dir = 0;
            if (button_name== "prev")
            {                
                dir = -1;
            }

            if (button_name == "next") 
            {
                dir = 1;
            }

            if (dir != 0 && _pages>1)
            {
                _offset += _total_can_display * dir;
                if (_offset < 0) _offset = 0;
                if (_offset > (_pages-1) * _total_can_display ) _offset = (_pages -1) * _total_can_display;
            }
        }

        /// <summary>
        /// Rebuilds the Options menu. The display texts are matched as strings by MainMenuItemClick
        /// and _StartCameraSetup, so a renamed entry must be renamed there too. Single view adds
        /// "Set As Start Camera"; the grid adds "Reset Start Camera" only when the site already has
        /// a start camera.
        /// </summary>
        private async void _SetupDialogMain(bool single_view)
        {
            _nav_main_menuitems.Clear();

            FixedNavigationUI.FixedNavigationSelectionItem item = new();

            item = new();
            item.ShowMenuFooter = true;
            item.PositionMenuAtBottom = true;
            item.ShowCancelButton = false;
            item.DisplayText = "Change View";            
            _nav_main_menuitems.Add(item);

            item = new();
            item.ShowMenuFooter = true;
            item.PositionMenuAtBottom = true;            
            item.DisplayText = "Name Cameras";
            _nav_main_menuitems.Add(item);

            item = new();
            item.ShowMenuFooter = true;
            item.PositionMenuAtBottom = true;
            item.DisplayText = "Show/Hide Cameras";            
            _nav_main_menuitems.Add(item);


            item = new();            
            item.PositionMenuAtBottom = true;            
            item.DisplayText = "System Information";
            _nav_main_menuitems.Add(item);

            item = new();
            item.PositionMenuAtBottom = true;
            item.DisplayText = "System Settings";
            _nav_main_menuitems.Add(item);

            if (single_view)
            {
                item = new();
                item.ShowMenuFooter = true;
                item.PositionMenuAtBottom = true;
                item.DisplayText = "Set As Start Camera";
                item.Callback = _StartCameraSetup;
                _nav_main_menuitems.Add(item);
            }
            else
            {
                //See if we need to display a "reset"
                
                var connection = await SGConfig.LoadSiteById(SiteID);
                if (connection!=null)
                {
                    // -1 means no start camera, as written by the reset action below.
                    if (connection.StartCameraID > -1)
                    {
                        item = new();
                        item.ShowMenuFooter = true;
                        item.PositionMenuAtBottom = true;
                        item.DisplayText = "Reset Start Camera";
                        item.Callback = _StartCameraSetup;
                        _nav_main_menuitems.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Confirms, then stores the selected camera's ID as the start camera of the site in the
        /// route, or resets it to -1; the site is reloaded before updating so other stored fields
        /// are kept.
        /// </summary>
        private async void _StartCameraSetup(string name)
        {
            if (name=="Set As Start Camera")
            {
                await Dialogs.Show(CManager.GetSource(_selected_index).Name,
    "Show this camera first whenever this connection is started?",
    null,
    FixedNavigationUI.DialogButtons.YesNo, async b =>
    {
        if (b == "Yes")
        {
            var connection = await SGConfig.LoadSiteById(SiteID);
            if (connection != null)
            {
                connection.StartCameraID = CManager.GetSource(_selected_index).CameraID;
                await SGConfig.UpdateSite(connection);
            }
        }
    });
            }

            if (name == "Reset Start Camera")
            {
                await Dialogs.Show("Confirm",
    "Remove start camera for this connection ?",
    null,
    FixedNavigationUI.DialogButtons.YesNo, async b =>
    {
        if (b == "Yes")
        {
            var connection = await SGConfig.LoadSiteById(SiteID);
            if (connection != null)
            {
                connection.StartCameraID = -1;
                await SGConfig.UpdateSite(connection);
            }
        }
    });
            }
        }

        /// <summary>
        /// Fills the split menu with "1" to "4"; MenuItemClick parses the chosen text back into a
        /// column count.
        /// </summary>
        private void _SetupDialogSplits()
        {            
            _nav_menuitems.Clear();
            for (var i = 1; i < 5; i++)
            {
                _nav_menuitems.Add(new()
                {
                    ShowMenuFooter = true,
                    PositionMenuAtBottom = true,
                    DisplayText = $"{i}"
                });
            }
        }

        /// <summary>
        /// Returns the connections that actions apply to. For a single site it is the connection of
        /// source 0. For a group in grid view it is every distinct connection among non-spacer
        /// tiles. For a group in single view it is only the selected tile's connection.
        /// </summary>
        public List<BaseRemoteCalls.ConnectionInformation> _GetConnections()
        {
            List<BaseRemoteCalls.ConnectionInformation> ret = new();
            if (_connection_multi == null)
            {
                ret.Add(CManager.GetSource(0).connection);
            }else if(!_single_view)
            {
                ret = CManager.Sources.Where(c=> !c.IsSpacer()).Select(c=> c.connection).Distinct().ToList();
            }
            else
            {
                ret.Add(CManager.GetSource(_selected_index).connection);
            }

            return ret;
        }

        /// <summary>
        /// Dispatches a main menu choice by its display text. "Name Cameras" pauses live images
        /// before asking for a connection; they resume when the user is refused or, through
        /// _OnDialogCloseCB, when the naming dialog closes.
        /// </summary>
        private async void MainMenuItemClick(string item)
        {
            var connections = _GetConnections();

            if (item == "Change View")
            {                               
                await _view_mode_options.Show(await SGConfig.GetSiteData<ViewModeOptions.ViewChangeArgs>(_GetSingleOrMultiConnectionStorageKey(), SitedDataEnumeration.SplitModeParams));
            }

            if (item == "Name Cameras")
            {
                _PauseLiveImages(true);

                await _SelectConnection(connections, async c =>
                {
                    if (await _IsUserAuthorizedDialog(c, BaseRemoteCalls.UserAuthority.SetupCameras))
                    {
                        await _name_cameras.Show(c, _OnDialogCloseCB);
                    }
                    else
                    {
                        _PauseLiveImages(false);
                    }
                });
            }
            
            if (item == "Show/Hide Cameras")
            {                
                await _SelectConnection(connections, async c =>
                {
                    await _EnableDisableCamerasHelper(c);
                });
            }

            if (item == "System Information")
            {                             
                await _SelectConnection(connections, async c =>
                {
                    await _QuerySystemInformation(c);
                });
            }
     
            if (item == "System Settings")
            {

                await _SelectConnection(connections, async c =>
                {
                    if (await _IsUserAuthorizedDialog(c, BaseRemoteCalls.UserAuthority.SetupCameras))
                    {
                        await _SystemSettings(c);
                    }
                });
            }
        }

        /// <summary>
        /// Returns the first connection unless the selector's callback has replaced it by the time
        /// Show completes.
        /// </summary>
        private async Task<BaseRemoteCalls.ConnectionInformation> _SelectConnectionOLD(List<BaseRemoteCalls.ConnectionInformation> connections)
        {
            var connection = connections[0];
            if (connections.Count > 1)
            {
                await _connection_selector.Show(connections, null, false, null, async (selected_connection, state) => { connection = selected_connection[0]; });
            }
            return connection;
        }

        /// <summary>
        /// Runs the callback directly for a single connection, or after the user picks one from the
        /// selector; the list must hold at least one connection.
        /// </summary>
        private async Task _SelectConnection(List<BaseRemoteCalls.ConnectionInformation> connections, Func<BaseRemoteCalls.ConnectionInformation, Task> connection_selected_cb)
        {
            var connection = connections[0];
            if (connections.Count > 1)
            {
                await _connection_selector.Show(connections, null, false, null, async (selected_connection, state) => { 
                    connection = selected_connection[0];
                    await connection_selected_cb(connection);
                });
            }
            else
            {
                await connection_selected_cb(connection);
            }
        }


        private DialogContent dialog_systeminfo;
        private DialogContentPending dialog_pleasewait;
        private SGAzure.AzureTable.DeviceInformation _monitor_device_info;

        /// <summary>
        /// Pauses live images while the remote query and dialogs run, adds a "Connection Mode"
        /// entry to the returned data (Relay for a gateway, otherwise direct by serial number or by
        /// IP address) and resumes after the information dialog.
        /// </summary>
        private async Task _QuerySystemInformation(BaseRemoteCalls.ConnectionInformation connection)
        {
           
            _PauseLiveImages(true);
            await Dialogs.ShowActionPending("Please Wait...", dialog_pleasewait.Content);

            _monitor_device_info = await SGRemoteCalls.GetMonitorInformation(connection);

            if (_monitor_device_info.Data == null)
            {
                // Ensures the dictionary exists before the connection mode is added.
                _monitor_device_info.Data = new();
            }

            _monitor_device_info.Data["Connection Mode"] = connection.IsGateway() ? "Relay" : connection.IsSerialNumber() ? "Direct (Serialnumber)" : "Direct (IP Address)";

            await Dialogs.CloseActionPending();

            await Dialogs.Show("System Information", string.Empty, dialog_systeminfo);

            _PauseLiveImages(false);
        }


        private async Task _SystemSettings(BaseRemoteCalls.ConnectionInformation connection)
        {
            // Opens the settings page for the chosen connection by its ID.
            SGPageManager.NavigateTo(PageManager.AppPages.Settings, new string[] { connection.ID });
        }

        private async Task _OnDialogCloseCB(string name)
        {
            _PauseLiveImages(false);
        }


        /// <summary>
        /// _is_busy is 1 while a timer round is running; _is_paused is 1 while dialogs suspend
        /// updates.
        /// </summary>
        private int _is_busy = 0; //Use Atomic operations here, sadly enough
        private int _is_paused = 0;
        /// <summary>
        /// Pausing only stops new rounds from starting; a round already in progress finishes.
        /// </summary>
        private void _PauseLiveImages(bool pause)
        {
            Interlocked.Exchange(ref _is_paused, pause ? 1 : 0);
        }

        private bool _IsPaused()
        {
            return _is_paused == 1;
        }

        //Lets do the shknky show/hide camera selection thing
        private async Task _EnableDisableCamerasHelper(BaseRemoteCalls.ConnectionInformation connection)
        {
            // The second argument is true when the page shows cameras from more than one
            // connection.
            await _multi_camera_selector.Show(connection, _GetConnections().Count>1);
        }

        /// <summary>
        /// Non-numeric menu text is ignored.
        /// </summary>
        private void MenuItemClick(string item)
        {
            if (int.TryParse(item, out int numbercams))
            {
                CManager.Viewmanager.ChangeSplit(numbercams, false);
            }
        }
        /// <summary>
        /// Cell width as a share of 100 percent, less a margin. Integer division comes first and
        /// the result is then rounded to even: 4 columns gives 25 - 0.5 = 24.5, so 24 percent; 3
        /// columns gives 33 - 0.5 = 32.5, so 32 percent.
        /// </summary>
        public Dictionary<string, object> ConditionalTableCellAttributes(bool singleview)
        {
            var attributes = new Dictionary<string, object>();

            var middle_spacing = "vertical-align:top;";

            if (CManager.Columns == 1)
            {
                middle_spacing = middle_spacing + "width:100%";
            }
            else
            {
                middle_spacing = middle_spacing + $"width:{Convert.ToInt32(100 / CManager.Columns - 0.5)}%";
            }

            attributes.Add("style", middle_spacing);
                return attributes;
        }

        /// <summary>
        /// Paging buttons appear only in grid view with more than one page and when the saved view
        /// mode does not hide them.
        /// </summary>
        private bool _ShowPagingControls()
        {
            return 
                (_pages>1) && (!_single_view) && (!_hide_paging_buttons);
        }

        private JavascriptHelper.ViewportSize _last_vsize = new();
        private NavigationUI.FadeType? _previous_fade_state;

        /// <summary>
        /// Builds the grid or single-view container style. A change in viewport size or fade state
        /// discards the measured heights so that they are taken again. Vertical space is reserved
        /// for the bars: twice the title bar height when faded in, otherwise 10 px, plus 75 px for
        /// paging buttons, otherwise 10 px.
        /// </summary>
        public Dictionary<string, object> ConditionalGridAttributes(bool singleview)
        {
            var attributes = new Dictionary<string, object>();

            var viewport_size = _viewport_size;

            if (!_viewport_size.Equals(_last_vsize))
            {
                //Reconstruct
                
                _image_heights.Clear();
            }

                _last_vsize = viewport_size;

            int screen_height = (MouseActivity.LastFadeState() == NavigationUI.FadeType.In ? NavUI.GetTitleBarHeight() * 2 : 10) + (_ShowPagingControls() ? 75 : 10);

            if (!singleview)
            {
                if (_previous_fade_state != null)
                {
                    if (_previous_fade_state != MouseActivity.LastFadeState())   //Any other state changes?
                    {
                        _image_heights.Clear();
                    }
                }
                _previous_fade_state = MouseActivity.LastFadeState();

                var border_pixels = 1;

                // Row and column sizes subtract reserved space and 1 px gaps, with integer
                // division. A 1920 by 1080 viewport, faded out, no paging, 7 rows and 4 columns
                // gives (1060 - 6) / 7 = 150 px rows and (1873 - 3) / 4 = 467 px columns.
                _row_height = ((viewport_size.Height - screen_height) - border_pixels * (_rows - 1)) / _rows;
                _col_width = ((viewport_size.Width - 47) - border_pixels * (_cols - 1)) / _cols;
                
                //Get minimum height if mixed
                var minrowheight = _GetMinRowHeight();

                // When tiles have been measured, rows shrink to the smallest measured image so
                // that no row is taller than its picture.
                if ((minrowheight!=-1) && (minrowheight < _row_height))
                {                    
                    _row_height = minrowheight;
                }

                var styling_grid = $"width:{viewport_size.Width};display: grid;grid-gap: {border_pixels}px; grid-template-columns: repeat({_cols}, {_col_width}px);  grid-template-rows: repeat({_rows}, {_row_height}px);  grid-auto-flow: column;overflow:hidden;";
                attributes.Add("style", styling_grid+";");
            }
            else
            {
                var styling_full = $"position:relative;width:{viewport_size.Width};height:{viewport_size.Height - screen_height}px;";

                attributes.Add("style", styling_full+";");
            }
      
            return attributes;
        }

        /// <summary>
        /// Smallest measured image height in pixels, ignoring heights of 50 px or less; -1 when
        /// none qualify.
        /// </summary>
        private int _GetMinRowHeight()
        {
            int ret = -1;

            List<int> heights = _image_heights.Select(i => Convert.ToInt32(i.Value)).Where(i => i > 50).ToList();

            if (heights.Count > 0)
            {
                ret = heights.Min();
            }

            return ret;
        }

        /// <summary>
        /// Uses the column width and row height last computed by ConditionalGridAttributes, so it
        /// reflects whatever that method produced most recently.
        /// </summary>
        public Dictionary<string, object> ConditionalCameraPaneAttributes(int index, bool singleview)
        {
            var attributes = new Dictionary<string, object>();

            var max_heights = $"width:{_col_width};padding: 1px;overflow:hidden;max-height:{_row_height}px;";
            attributes.Add("style", max_heights+";");                

            return attributes;
        }



        /// <summary>
        /// Applies new view settings, returns to the first page, drops measured heights, saves the
        /// settings under the site or group key, then recalculates pages and rebuilds the bottom
        /// bar.
        /// </summary>
        private async Task _SaveViewChange(ViewModeOptions.ViewChangeArgs args)
        {
            _scrolling_view = args.ViewModeScroll;
            _rows = args.Rows;
            _cols = args.Columns;
            _hide_paging_buttons = args.HidePagingButtons;

            CManager.Viewmanager.ChangeSplit(_cols, false);

            _offset = 0;

            _image_heights.Clear();

            var key = _GetSingleOrMultiConnectionStorageKey();
            await SGConfig.SetSiteData(key, SitedDataEnumeration.SplitModeParams, args);
        
            _CalculateViewPages();

            _SetupBottomButtons();
        }

        /// <summary>
        /// Holds the last good frame of one camera and its arrival time; frames that are empty or
        /// flagged as video loss are not stored. A frame counts as usable until the timeout passes.
        /// </summary>
        private class AntiFlickerImageCache
        {
            public DateTime LastActivity { get; set; }
            /// <summary>
            /// Replaced by the constructor argument, which defaults to 2500 ms.
            /// </summary>
            private int _timeout = 1000;
            public byte[] LastImageData { get; set; } = new byte[0];

            public AntiFlickerImageCache(int timeout_milliseconds = 2500)
            {
                _timeout = timeout_milliseconds;
            }

            public void Add(BaseRemoteCalls.CameraFrameData cfd)
            {
                if (cfd.Data != null && !cfd.VideoLoss && cfd.Data.Length > 0)
                {
                    LastImageData = cfd.Data;
                    LastActivity = DateTime.Now;
                }
            }

            public bool CanUseImage()
            {
                if (LastImageData.Length > 0)
                {
                    return DateTime.Now.Subtract(LastActivity).TotalMilliseconds <= _timeout;
                }
                return false;
            }

            public byte[] GetImageData()
            {
                return LastImageData;
            }
        }

        /// <summary>
        /// Tracks when a camera last delivered data; it counts as dormant once the timeout in
        /// seconds has passed since that time or since creation.
        /// </summary>
        private class CameraActivityCache
        {
            public int CameraID { get; set; }
            public DateTime LastImageData { get; set; }
            private double _timeout_seconds = 30.0;

            public CameraActivityCache(int camera_id, double timeout_seconds = 30.0)
            {
                CameraID = camera_id;
                LastImageData = DateTime.Now;
                _timeout_seconds = timeout_seconds;
            }

            public void GotImageData()
            {
                LastImageData = DateTime.Now;
            }

            public bool IsConnectionDormant()
            {
                return DateTime.Now.Subtract(LastImageData).TotalSeconds >= _timeout_seconds;
            }
        }

        /// <summary>
        /// Lookup of camera names for a connection; ShouldRefreshCameraNames is true until a name
        /// dictionary is set, and GetCameraName returns the stored name or the given default.
        /// </summary>
        private class ConnectionRefresableParams
        {
            public Dictionary<int, string> CameraNames { get; set; }
            private Dictionary<int, int> ActiveCameras { get; set; }

            public bool ShouldRefreshCameraNames()
            {
                return CameraNames == null;
            }

            public string GetCameraName(int id, string default_name)
            {
                if (CameraNames != null && CameraNames.ContainsKey(id))
                {
                    default_name = CameraNames[id];
                }
                return default_name;
            }
        }
    }
}
