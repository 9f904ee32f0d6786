/*
 * The page plays back recorded video for one camera of a site, picked through an hour chart and a
 * minute chart. OnInitializedAsync checks for a site ID and starts a viewport-polling timer. On
 * the first render, OnAfterRender loads settings and the site connection, connects through the
 * RemoteCallsUI child, settles on a camera, and then fires a day selection. From there control
 * runs day → UpdateHourChart → hour chart selection → OnHourItemSelected → UpdateMinuteChart →
 * OnMinuteItemSelected, which loads video into the player. The player's time changes come back
 * through OnVideoTimeChanged to move both chart selections. The handlers share the _day_selected,
 * _hour_selected, _minute_selected and _date_selected fields, plus child references that exist
 * only after BuildRenderTree has run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NavigationUI;
using SafeGuard.Core.Utilities.Logging;
using SafeGuardWebApp.Shared;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SafeGuardWebApp.Pages
{
    /// <summary>
    /// All three route segments are optional, but OnInitializedAsync redirects to the site list
    /// when SiteID is empty. CameraID is parsed as an int and checked against the site's active
    /// cameras. CallerSiteID decides where the page returns to.
    /// </summary>
    [Route("/searchstream/{siteid?}/{callersiteid?}/{cameraid?}")]
    public class SearchStream : ComponentBase, IDisposable
    {
        #region Injected Properties

        /// <summary>
        /// SGRemoteCalls supplies camera names and the hour and minute availability arrays. The
        /// connect step goes through the RemoteCallsUI child component instead.
        /// </summary>
        [Inject] private RemoteCalls SGRemoteCalls { get; set; }
        [Inject] private ILogger Logger { get; set; }
        [Inject] private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject] private PageManager SGPageManager { get; set; }
        [Inject] private IDialogHelper Dialogs { get; set; }
        [Inject] private JavascriptHelper JSHelper { get; set; }
        [Inject] private FixedNavigationUI NavUI { get; set; }

        #endregion

        #region Parameters

        /* Identity of the site to connect to */
		[Parameter]
		public string? SiteID { get; set; }

		/* Camera ID passed in from existing page so we can default to the correct camera */
		[Parameter]
		public string? CameraID { get; set; }

		/* When calling this page from a live search this will be the systemid of the site to return to */
		[Parameter]
		public string? CallerSiteID { get; set; }

		#endregion

		#region Private Fields

		/// <summary>
		/// This is the calendar day. It stays null until a connection succeeds, and the hour and
		/// minute handlers read it after that.
		/// </summary>
		private DateTime? _day_selected;
		/// <summary>
		/// This stays 0 until connecting, then holds either the validated CameraID or the first
		/// active camera.
		/// </summary>
		private int _camera_id;
		private int? _hour_selected;
		private int? _minute_selected;
		/// <summary>
		/// This is the full playback timestamp. A minute selection sets it, each player time change
		/// overwrites it, and it is shown in the time label.
		/// </summary>
		private DateTime? _date_selected;
		/// <summary>
		/// These chart references are captured during rendering and are null before the first
		/// render, so callers use ?. on them.
		/// </summary>
		private TimeChart? MinuteChart;
		private TimeChart? HourChart;
		private StreamingVideoPlayer _vplayer = null!;
		private PlayerButtons _vplayerbuttons = null!;
		private SGCalendarDialog dialog_calendar = null!;
		private CameraSelector camera_selection = null!;
		private RemoteCallsUI _remote_callsUI = null!;
		private Timer? _timer;
		/// <summary>
		/// This is a 0/1 flag claimed with Interlocked in _timer_cb so only one viewport check runs
		/// at a time.
		/// </summary>
		private int _is_busy;
		private int _old_viewport_width;
		private int _old_viewport_height;

		private List<FixedNavigationUI.FixedNavigationSelectionItem> _search_options_menuitems = new();
		private BaseRemoteCalls.ConnectionInformation _connection = new();
		/// <summary>
		/// Each tuple pairs an availability flag from GetHours with a label. For example, index 7
		/// gives (flag, "07:00").
		/// </summary>
		private List<(bool, string)> _hours = new();
		/// <summary>
		/// Minute labels are unpadded indexes, so minute 5 shows as "5".
		/// </summary>
		private List<(bool, string)> _minutes = new();
		private string _camera_name = "Camera";
		/// <summary>
		/// These sizes are placeholders until the first timer tick reads the real viewport.
		/// </summary>
		private int _vplayer_width = 320;
		private int _vplayer_height = 240;
		private string _timechart_width = "95vw";
		private List<int> _active_cameras = new();
		/// <summary>
		/// This value sets the control box height and also the video box's bottom offset. By
		/// default that offset is 148 + 87 = 235px, so the two boxes do not overlap.
		/// </summary>
		private int _controls_height = 148;
		private bool _fancyborder = true;
		private string _backgroudcolour = "grey";
		private string _font_colour = "white";

		#endregion

		/* Okay a little bit ugly but I was having issues with adding the style to the class outside of Blazor
         * so I created these dictionaries to do it.  Doesn't look pretty in saying that
         */
        public Dictionary<string,object> ConditionalCameraLabelAttributes( string label_type)
        {
			// A single "style" entry is returned and spread onto the label div by
			// AddMultipleAttributes. A label_type of "time" floats right, and any other value
			// floats left.
			Dictionary<string, object> attributes = [];
			string color = "white";
			string alignment = "float:left";
			if (label_type == "time")
			{
				alignment = "float:right";
			}
			attributes.Add("style", $"color:{color};font-weight:bold;padding-left:5px;padding-right:5px;{alignment};white-space: nowrap;font-size:1em");
			return attributes;
		}

		public Dictionary<string, object> ConditionalVideoDisplayAttributes()
		{
			// The video box is fixed-position between 80px from the top and the controls area. The
			// shadow is added only when fancy borders are enabled in the settings.
			Dictionary<string, object> attributes = [];
			string style_string = _fancyborder ? "box-shadow: 0 4px 8px 0 black, 0 6px 20px 0 black;" : String.Empty;
			style_string += $"margin:8px;background-color:" + _backgroudcolour + ";";
			style_string += $"right:10px;position:fixed;top: 80px;left:10px;bottom:{_controls_height+87}px;background-color:{_backgroudcolour};text-align:center";

			attributes.Add("style", style_string);
			return attributes;
		}

		public Dictionary<string, object> ConditionalControlDisplayAttributes()
		{
			// The controls box sits 65px above the bottom of the window with a fixed height of
			// _controls_height. Overflow is hidden so the charts cannot push the box taller.
			Dictionary<string, object> attributes = [];
			string style_string = _fancyborder ? "box-shadow: 0 4px 8px 0 black, 0 6px 20px 0 black;" : String.Empty;
			style_string += $"margin:8px;background-color:" + _backgroudcolour + ";";
			style_string += $"position:fixed;right:15px;position:fixed;left:15px;bottom:65px;overflow:hidden;height:{_controls_height}px;background-color:{_backgroudcolour};padding-top:3px";

			attributes.Add("style", style_string);
			return attributes;
		}


		private void OnVideoPlayerPaused(StreamingVideoPlayer.TimeChangeEventArgs e)
		{
		}

		private void OnVideoEnded(StreamingVideoPlayer.TimeChangeEventArgs e)
		{
			// Clearing the button selection once playback ends keeps the buttons from still
			// showing a play state.
			_vplayerbuttons.DeSelectAll();
		}

		private async void OnPlayerButtonPressed(PlayerButtons.PlayButtonPressedEventArgs e)
		{
            // Only Forward and Stop reach the player. The single-step directions fall through with
            // no action.
            switch (e.Direction)
            {
                case BaseRemoteCalls.PlayDirection.Forward:
					{
						await _vplayer.Play();
					}
					break;
                case BaseRemoteCalls.PlayDirection.Stop:
					{
						await _vplayer.Stop();
					}
					break;
                case BaseRemoteCalls.PlayDirection.SingleForward:
                    break;
                case BaseRemoteCalls.PlayDirection.SingleReverse:
                    break;
            }
        }

        private async void OnPlayerSpeedChanged(PlayerButtons.SpeedChangedEventArgs e)
        {
			await _vplayer.ChangePlaybackSpeed(e.Speed);
		}

        private async void OnCameraSelected(CameraSelector.CameraSelectedEventArgs e)
        {
            // Playback stops before the camera changes, so the player is not left streaming the
            // previous camera.
            await _vplayer.Stop();
            _camera_id = e.CameraID;
            // "Camera" is passed as the fallback name for GetCameraName.
            _camera_name = (await SGRemoteCalls.GetCameraName(_connection, _camera_id, "Camera"))!;

            _WriteToDebugLog($"selected camera {e.CameraID}");
            await UpdateHourChart(_camera_id, _day_selected!.Value);
            // The hour chart is rebuilt for the current day on the new camera and then reselected
            // at the previous hour, or hour 0 if none was chosen yet.
            HourChart?.SelectIndex(_hour_selected!=null ? _hour_selected.Value : 0, true);
        }

        private async void OnDaySelected(SGCalendar1.DateChangedEventArgs e)
        {
            _day_selected = e.Date;
            // The hour index is kept across a day change, so hour 14 stays selected on the new
            // day.
            await UpdateHourChart(_camera_id, _day_selected.Value);
            HourChart?.SelectIndex(_hour_selected != null ? _hour_selected.Value : 0, true);
        }

        private async Task UpdateHourChart(int cameraid, DateTime date)
        {
			// Minutes are cleared too, because they belong to the hour that is being replaced.
			_hours.Clear();
			_minutes.Clear();

			Dictionary<int, bool[]> hours = await SGRemoteCalls.GetHours(_connection, cameraid, date);
            // GetHours returns a dictionary keyed by camera ID. If the camera is missing, the hour
            // chart stays empty and only a debug line is written.
            if(hours.ContainsKey(cameraid))
            {
				for (int i = 0; i < hours[cameraid].Length; i++)
				{
					// The array index is used as the hour of day.
					_hours.Add((hours[cameraid][i], i.ToString().PadLeft(2, '0') + ":00"));
				}
			}
            else
            {
                _WriteToDebugLog($"hour not found {cameraid},{date}");
            }
			StateHasChanged();
		}

		private async Task UpdateMinuteChart ( int cameraid, DateTime date )
		{
			// Each minute-array index is used as the minute within the hour, and its flag becomes
			// the item's availability.
			_minutes.Clear();
            bool[] minutes = await SGRemoteCalls.GetMinutes(_connection, _camera_id, date);
			for (int i = 0; i < minutes.Length; i++)
			{
				_minutes.Add((minutes[i], i.ToString()));
			}
			StateHasChanged();
		}

        private async void OnHourItemSelected(TimeChart.ItemSelectedEventArgs e)
        {
			// Ignored until a day exists, which only happens after a successful connect.
			if (_day_selected == null) return;
			_hour_selected = e.Index;
			_minutes.Clear();
			// The chart index becomes the hour. For example, index 14 gives 14:00:00 on the
			// selected day, and that is the time passed to GetMinutes.
			DateTime hour_start = new(_day_selected.Value.Year, _day_selected.Value.Month, _day_selected.Value.Day, _hour_selected.Value, 0, 0);
            await UpdateMinuteChart(_camera_id, hour_start);
            // Selecting minute 0 starts the minute chain, which ends in OnMinuteItemSelected.
            MinuteChart?.SelectIndex(0, true);
		}

		private async void OnMinuteItemSelected(TimeChart.ItemSelectedEventArgs e)
		{
            await _vplayer.Stop();
            _minute_selected = e.Index;
			// Day, hour and minute are combined here. For example, hour 14 and minute 5 give
			// 14:05:00. This assumes an hour has already been selected.
			_date_selected = new DateTime(_day_selected!.Value.Year, _day_selected.Value.Month, _day_selected.Value.Day, _hour_selected!.Value, _minute_selected!.Value, 0);
			/* Load the images */
            await _vplayer.GetNextDataFile(_connection, _camera_id, _date_selected.Value);
			StateHasChanged();
		}

		private void _WriteToDebugLog ( string message )
        {
            Logger.Write(Loglevel.information, "Search", message);
        }

        private async void OnVideoTimeChanged(StreamingVideoPlayer.TimeChangeEventArgs e)
        {
            _WriteToDebugLog($"video player pos:{e.Position}, {BaseRemoteCalls.ConvertToNVRStringTime(e.Time)}");
			// Each part is compared with the previous timestamp before that timestamp is replaced,
			// so the checks below see what this tick changed.
			bool hour_changed = _date_selected!.Value.Hour != e.Time.Hour;
			bool day_changed = _date_selected!.Value.Day != e.Time.Day;
			bool minute_changed = _date_selected!.Value.Minute != e.Time.Minute;
			_date_selected = e.Time;

            // Only a day change needs the hour availability reloaded.
            if (day_changed)
            {
                await UpdateHourChart(_camera_id, _date_selected.Value);
            }

            // For example, 13:59:58 → 14:00:01 sets hour_changed and minute_changed. Hour 14 is
            // then selected, the minutes are reloaded, and minute 0 is selected. Passing false to
            // SelectIndex here, unlike the user-driven paths, keeps playback separate from the
            // chart selection.
            if ( day_changed | hour_changed )
            {
                HourChart?.SelectIndex(_date_selected.Value.Hour, false);
                await UpdateMinuteChart(_camera_id, _date_selected.Value);
            }

            if (day_changed | hour_changed | minute_changed)
            {
                MinuteChart?.SelectIndex(_date_selected.Value.Minute, false);
            }
        }

		void IDisposable.Dispose()
		{
			// The timer is disposed first so no further viewport callbacks start while the player
			// is stopping.
			_timer?.Dispose();
            _vplayer.Stop();
		}

		private async void _timer_cb ( object? state )
		{
			// The callback fires every 100ms, but the JavaScript call can take longer.
			// CompareExchange lets the first caller set the flag to 1, and any tick arriving while
			// it is still 1 does nothing.
			if ( Interlocked.CompareExchange(ref _is_busy, 1, 0) == 0 )
			{
				try
				{
					JavascriptHelper.ViewportSize viewport = await JSHelper.GetViewportSize();
					/* Has the size changed? */
					if(viewport.Width != _old_viewport_width || viewport.Height != _old_viewport_height)
					{
						_old_viewport_width = viewport.Width;
						_old_viewport_height = viewport.Height;
						// For a 1280x800 viewport, this gives a player width of 1024, a player
						// height of 550 (rendered as 550 - 95 = 455), and charts of "1235px".
						_vplayer_width = Convert.ToInt32(_old_viewport_width * 0.8);
						_vplayer_height = _old_viewport_height - 250;
						_timechart_width = (_old_viewport_width - 45).ToString()+"px";
						// The timer runs off the renderer's context, so re-rendering has to go
						// through InvokeAsync.
						await InvokeAsync(StateHasChanged);
					}
				}
				catch (Exception e)
				{
					_WriteToDebugLog(e.Message);
				}
				finally
				{
					// The flag is reset in finally so that an exception from the viewport call
					// cannot block every later tick.
					_is_busy = 0;
				}
			}
		}

		protected override async Task OnInitializedAsync()
		{

			/* The site ID must be specified */
			if ( string.IsNullOrEmpty(SiteID) )
			{
				// Without a site ID the page leaves at once and the timer is never created.
				SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
				return;
			}

			// The first tick comes after 1000ms, then every 100ms.
			_timer = new Timer(new TimerCallback(_timer_cb), null, 1000, 100);
		}

		protected override async void OnAfterRender(bool firstRender)
		{
			// Child component references only exist after the first render, so the connect and
			// camera setup happen here and not during initialisation.
			if (firstRender)
			{
				/* Notify NavigationUI of the Page */
				NavUI.NotifyPageRendering(SGPageManager.PageName(PageManager.AppPages.SearchStream));

				/* Setup the bottom bar */
				_SetupSearchOptionsDialog();
				_SetupBottomButtons();

                SystemConfigurationSettings _sysConfig = await SGConfig.LoadAppSettings();

				_fancyborder = _sysConfig.FancyBorders;
				_backgroudcolour = _sysConfig.CameraCanvasBackgroundColour;
				_font_colour = _sysConfig.CameraCanvasTextColour;
                
				// The site connection replaces the empty default. The calendar and menus read this
				// field when they are used.
				_connection = await SGConfig.LoadSiteById(SiteID!);

                if(_connection != null)
                {
					NavUI.SetTitleText(_connection.SiteName);
				}

				// Connect returns a success flag and the IDs of the site's active cameras.
				var rval_connect = await _remote_callsUI.Connect(_connection, null, true, false);
                if (rval_connect.success)
                {
                    /* Save the active cameras we will use this for a simple validation of the parameter we get passed on
                     * to ensure the user does not perform an unauthorised action.
                     */
					_active_cameras = rval_connect.cameraids!;
                    _day_selected = DateTime.Now;
					// If CameraID is empty or not a number, the condition below is false and the
					// first active camera is used. For example, "abc" falls through to
					// _active_cameras[0].
					_camera_id = 0;

                    /* If we got passed a camera ID then check to see if the site allows us to see it */
                    if (!string.IsNullOrEmpty(CameraID) && int.TryParse(CameraID, out _camera_id))
                    {
                        // Only camera IDs the connection reported may be viewed. Any other ID
                        // shows an error and leaves the page.
                        if ( !_active_cameras.Contains(_camera_id))
                        {
                            /* Cant get to the passed camera so show an error and then navigate to another page */
                            await Dialogs.Show("Error", "Camera Authorization Failure");

                            if (String.IsNullOrEmpty(CallerSiteID))
                            {
								/* Pass back to the site */
								SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
							}
                            else
                            {
								// The user is returned to the multi-camera view of the site they
								// came from.
								SGPageManager.NavigateTo(PageManager.AppPages.MultiCameraView, CallerSiteID);
							}
							
							return;
                        }
                    }
                    else
                    {
						/* For this page we need to default the camera to the first one available */
						_camera_id = _active_cameras[0];
					}

					/* Get the camera name */
					_camera_name = (await SGRemoteCalls.GetCameraName(_connection, _camera_id, "Camera"))!;
				}
				else
				{
					/* Cant connect to the site so navigate back to the site list */
					SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
					return;
				}

				/* Simulate day selection to update the charts */
				OnDaySelected(new SGCalendar1.DateChangedEventArgs(DateTime.Now));
				// OnDaySelected above returns void, so this re-render happens without waiting for
				// the charts. The charts re-render again through their own StateHasChanged calls.
				StateHasChanged();
			}
		}

		private void _SetupBottomButtons()
		{

			// Date opens the calendar at today. Options opens the dialog by name, and that name
			// matches the Name given to SelectionMenuComponent in BuildRenderTree.
			FixedNavigationUI.FixedNavigationSelectionButton[] buttons = [
				NavUI.CreateButton("Cameras", async ( text ) =>
				{
					/* Show the camera selection dialog */
					await camera_selection.Show(_connection);
				}, "", "", false),
				NavUI.CreateButton("Date", async ( text ) =>
				{
					await dialog_calendar.Show(DateTime.Now);
				}, "", "", false),
				NavUI.CreateButton("Options", async ( text ) =>
				{
					await JSHelper.ShowDialog("searchoptionsmenu");
				}, "", "", false),

				];
            
			// The buttons are registered under this page's name so the navigation UI shows them
			// only for this page.
			NavUI.UpdateBottomBar(SGPageManager.PageName(PageManager.AppPages.SearchStream), buttons);
		}

		private async void _ShowCameraSelection(string text)
		{
			await camera_selection.Show(_connection);
		}

		private async void _SetupSearchOptionsDialog()
		{
			// The list is cleared first so that running setup again does not add duplicate items.
			_search_options_menuitems.Clear();

			FixedNavigationUI.FixedNavigationSelectionItem item = new()
			{
				ShowMenuFooter = true,
				PositionMenuAtBottom = true,
				ShowCancelButton = false,
				DisplayText = "Live View",
				Callback = (text) =>
				{
                    // Live View goes back to the caller's site when one was passed, and to the
                    // current site otherwise.
                    var site_to_try = String.IsNullOrEmpty(CallerSiteID) ? _connection.ID : CallerSiteID;
					SGPageManager.NavigateTo(PageManager.AppPages.MultiCameraView, site_to_try);
				}
			};

			_search_options_menuitems.Add(item);

			item = new FixedNavigationUI.FixedNavigationSelectionItem()
			{
				ShowMenuFooter = true,
				PositionMenuAtBottom = true,
				DisplayText = "Sites",
				Callback = ( text ) => SGPageManager.NavigateTo(PageManager.AppPages.SiteList)
			};
			_search_options_menuitems.Add(item);
		}

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are fixed constants that Blazor uses to match elements between
			// renders. They must stay unique and in order when elements are added.
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "page");

			/* Page background follows the camera canvas colour */
			builder.OpenElement(2, "style");
			// A style block sets the page body to the configured canvas colour.
			builder.AddMarkupContent(3, "\r\n        body {\r\n            background-color: ");
			builder.AddContent(4, _backgroudcolour);
			builder.AddMarkupContent(5, ";\r\n        }\r\n\r\n    ");
			builder.CloseElement();

			/* Video area with the camera name and time labels */
			builder.OpenElement(6, "div");
			builder.AddMultipleAttributes(7, ConditionalVideoDisplayAttributes());

			builder.OpenElement(8, "div");
			builder.AddMultipleAttributes(9, ConditionalCameraLabelAttributes("name"));
			builder.AddContent(10, _camera_name);
			builder.CloseElement();

			builder.OpenElement(11, "div");
			builder.AddMultipleAttributes(12, ConditionalCameraLabelAttributes("time"));
			// "Nothing Selected" is shown until a minute has been chosen or the player has
			// reported a time.
			builder.AddContent(13, _date_selected.HasValue ? _date_selected.Value.ToString("yyyy MM dd HH:mm:ss.fff") : "Nothing Selected");
			builder.CloseElement();

			builder.OpenComponent<StreamingVideoPlayer>(14);
			builder.AddComponentParameter(15, "Width", _vplayer_width);
			// The height passed to the player is 95px less than the computed height, so the
			// default 240 gives 145.
			builder.AddComponentParameter(16, "Height", _vplayer_height - 95);
			builder.AddComponentParameter(17, "RemoteCalls", _remote_callsUI);
			builder.AddComponentParameter(18, "OnVideoEnded", EventCallback.Factory.Create<StreamingVideoPlayer.TimeChangeEventArgs>(this, OnVideoEnded));
			builder.AddComponentParameter(19, "OnVideoPaused", EventCallback.Factory.Create<StreamingVideoPlayer.TimeChangeEventArgs>(this, OnVideoPlayerPaused));
			builder.AddComponentParameter(20, "OnTimeChanged", EventCallback.Factory.Create<StreamingVideoPlayer.TimeChangeEventArgs>(this, OnVideoTimeChanged));
			// These reference captures fill the fields that the handlers call into, such as
			// _vplayer, MinuteChart and _vplayerbuttons.
			builder.AddComponentReferenceCapture(21, value => _vplayer = (StreamingVideoPlayer)value);
			builder.CloseComponent();
			builder.CloseElement();

			/* Controls area with the minute and hour charts and the player buttons */
			builder.OpenElement(22, "div");
			builder.AddMultipleAttributes(23, ConditionalControlDisplayAttributes());

			builder.OpenComponent<TimeChart>(24);
			builder.AddComponentParameter(25, "Width", _timechart_width);
			builder.AddComponentParameter(26, "HintPlacement", "top");
			builder.AddComponentParameter(27, "Height", 18);
			builder.AddComponentParameter(28, "FontSize", "0.8em");
			builder.AddComponentParameter(29, "Name", "MinuteChart");
			// The lists are passed by reference, and the update methods change them in place
			// before calling StateHasChanged.
			builder.AddComponentParameter(30, "Items", _minutes);
			builder.AddComponentParameter(31, "OnItemSelected", EventCallback.Factory.Create<TimeChart.ItemSelectedEventArgs>(this, OnMinuteItemSelected));
			builder.AddComponentReferenceCapture(32, value => MinuteChart = (TimeChart)value);
			builder.CloseComponent();

			builder.OpenComponent<TimeChart>(33);
			builder.AddComponentParameter(34, "Width", _timechart_width);
			builder.AddComponentParameter(35, "HintPlacement", "bottom");
			builder.AddComponentParameter(36, "Height", 30);
			builder.AddComponentParameter(37, "FontSize", "1.2em");
			builder.AddComponentParameter(38, "Name", "HourChart");
			builder.AddComponentParameter(39, "Items", _hours);
			builder.AddComponentParameter(40, "OnItemSelected", EventCallback.Factory.Create<TimeChart.ItemSelectedEventArgs>(this, OnHourItemSelected));
			builder.AddComponentReferenceCapture(41, value => HourChart = (TimeChart)value);
			builder.CloseComponent();

			builder.OpenComponent<PlayerButtons>(42);
			builder.AddComponentParameter(43, "TextColour", _font_colour);
			builder.AddComponentParameter(44, "OnButtonPressed", EventCallback.Factory.Create<PlayerButtons.PlayButtonPressedEventArgs>(this, OnPlayerButtonPressed));
			builder.AddComponentParameter(45, "OnSpeedChanged", EventCallback.Factory.Create<PlayerButtons.SpeedChangedEventArgs>(this, OnPlayerSpeedChanged));
			builder.AddComponentReferenceCapture(46, value => _vplayerbuttons = (PlayerButtons)value);
			builder.CloseComponent();
			builder.CloseElement();

			/* Calendar dialog */
			builder.OpenComponent<SGCalendarDialog>(47);
			// The calendar receives whichever connection exists at render time. The re-render
			// after connecting passes the loaded one.
			builder.AddComponentParameter(48, "Connection", _connection);
			builder.AddComponentParameter(49, "OnDaySelected", EventCallback.Factory.Create<SGCalendar1.DateChangedEventArgs>(this, (SGCalendar1.DateChangedEventArgs e) => OnDaySelected(e)));
			builder.AddComponentReferenceCapture(50, value => dialog_calendar = (SGCalendarDialog)value);
			builder.CloseComponent();

			/* Camera selection dialog */
			builder.OpenComponent<CameraSelector>(51);
			builder.AddComponentParameter(52, "RetrieveDatabaseCameras", true);
			builder.AddComponentParameter(53, "OnCameraSelected", EventCallback.Factory.Create<CameraSelector.CameraSelectedEventArgs>(this, OnCameraSelected));
			builder.AddComponentReferenceCapture(54, value => camera_selection = (CameraSelector)value);
			builder.CloseComponent();

			// RemoteCallsUI takes no parameters. It is rendered so its reference can be used for
			// Connect and passed to the player.
			builder.OpenComponent<RemoteCallsUI>(55);
			builder.AddComponentReferenceCapture(56, value => _remote_callsUI = (RemoteCallsUI)value);
			builder.CloseComponent();

			/* Search options menu */
			builder.OpenComponent<SelectionMenuComponent>(57);
			builder.AddComponentParameter(58, "PositionAtBottom", true);
			builder.AddComponentParameter(59, "Name", "searchoptionsmenu");
			builder.AddComponentParameter(60, "ShowHeader", false);
			builder.AddComponentParameter(61, "ShowFooter", true);
			// The menu shows the Live View and Sites items built by _SetupSearchOptionsDialog.
			builder.AddComponentParameter(62, "SelectionItems", _search_options_menuitems);
			builder.AddComponentParameter(63, "ShowCancelButton", true);
			builder.CloseComponent();

			builder.CloseElement();
		}
	}
}
