/*
 * Renders a dialog for requesting a video clip from one camera and passes the chosen settings to a
 * parent through the OnClipCreateorRequest callback. A caller opens it with Show, which stores the
 * connection, camera id, name and start time, opens the dialog named "clipcreator" and fetches a
 * sample image when no image URL was passed in. The user picks the duration with minus and plus
 * buttons and a Minutes or Hours dropdown, and every change passes through _ClampTimeValues before
 * the dialog re-renders. When the Create Clip button fires, the duration is converted to minutes
 * and sent with the stored connection, camera id and start time.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NavigationUI;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SafeGuardWebApp.Shared;

public class ClipCreator : ComponentBase
{
    private string _title = "Create A Video Clip";
    private List<FixedNavigationUI.FixedNavigationSelectionButton> buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();
    BaseRemoteCalls.ConnectionInformation _connection;
    /// <summary>
    /// Empty means there is no image yet. The render then shows a loading gif, and _GetSampleImage
    /// only fetches an image while this value stays empty.
    /// </summary>
    private string _sample_imageurl = "";
    private string _cameraname = "Camera #1";
    private DateTime _start_time = DateTime.Now;
    /// <summary>
    /// Counted in the unit held by _selected_time_frame. _ClampTimeValues keeps it within 1 to 59
    /// for Minutes and 1 to 4 for Hours.
    /// </summary>
    private int _selected_duration = 5;
    /// <summary>
    /// Only "Minutes" and "Hours" are set by the dropdown. Any other value would skip both upper
    /// limits in _ClampTimeValues and the hour conversion in _GetDurationMinutes.
    /// </summary>
    private string _selected_time_frame = "Minutes";
    private int _cameraid;

    /// <summary>
    /// OnClipCreateorRequest( )
    /// </summary>

    [Parameter] public EventCallback<ClipCreatRequestEventArgs> OnClipCreateorRequest { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogComponent>(0);
        builder.AddComponentParameter(1, "ShowHeader", true);
        builder.AddComponentParameter(2, "Buttons", buttons);
        // Show opens the dialog with JSHelper.ShowDialog("clipcreator"), the same string passed
        // here as Name, so the two must change together.
        builder.AddComponentParameter(3, "Name", "clipcreator");
        builder.AddComponentParameter(4, "Title", _title);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "div");
            content.AddAttribute(7, "style", "position:relative;width:100%;margin-bottom:25px;background-color:white");

            content.OpenElement(8, "div");
            content.AddAttribute(9, "class", "card mb-3");
            content.AddAttribute(10, "style", "max-width: 540px;max-height:140px;cursor:pointer;");
            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "row g-0 row-cols-2");

            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "col-md-4");
            // Until a sample image URL exists, a fixed loading gif is emitted as raw markup in
            // place of the img element built in the else branch.
            if (string.IsNullOrEmpty(_sample_imageurl))
            {
                content.AddMarkupContent(15, "<img style=\"max-height:120px;max-width:120px;\" src=\"/images/loading_bars_narrow.gif\" class=\"img-fluid rounded-start\">");
            }
            else
            {
                content.OpenElement(16, "img");
                content.AddAttribute(17, "style", "max-height:120px;max-width:120px;");
                content.AddAttribute(18, "src", _sample_imageurl);
                content.AddAttribute(19, "class", "img-fluid rounded-start");
                content.CloseElement();
            }
            content.CloseElement();
            content.AddMarkupContent(20, "\r\n");

            content.OpenElement(21, "div");
            content.AddAttribute(22, "class", "col-md-8");
            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "card-body");
            content.OpenElement(25, "h6");
            content.AddContent(26, _cameraname);
            content.CloseElement();
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(27, "\r\n");

            content.OpenElement(28, "div");
            content.AddAttribute(29, "class", "input-group mb-3");
            content.AddMarkupContent(30, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">Selected Start Time</span>\r\n");
            content.OpenElement(31, "input");
            content.AddAttribute(32, "type", "text");
            content.AddAttribute(33, "class", "form-control");
            content.AddAttribute(34, "aria-label", "Sizing example input");
            // The value is the DateTime rendered as text. No change handler is attached, so typing
            // here does not alter _start_time, which only Show sets.
            content.AddAttribute(35, "value", _start_time);
            content.AddAttribute(36, "aria-describedby", "inputGroup-sizing-default");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(37, "\r\n");

            content.OpenElement(38, "div");
            content.AddAttribute(39, "class", "input-group mb-3");
            content.AddMarkupContent(40, "<span class=\"input-group-text\">Duration</span>\r\n<span class=\"input-group-text\" id=\"inputGroup-sizing-default\" style=\"width:80px\"></span>\r\n");

            content.OpenElement(41, "button");
            content.AddAttribute(42, "class", "btn btn-outline-secondary");
            content.AddAttribute(43, "type", "button");
            // Both buttons go through _OnDurationChange, passing -1 here and +1 for the plus
            // button, so clamping happens in one place.
            content.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _OnDurationChange(-1)));
            content.AddContent(45, "-");
            content.CloseElement();
            content.AddMarkupContent(46, "\r\n");

            content.OpenElement(47, "input");
            content.AddAttribute(48, "type", "text");
            content.AddAttribute(49, "class", "form-control");
            // Read-only, so the number can only change through the buttons and therefore always
            // stays within the clamped range.
            content.AddAttribute(50, "readonly");
            content.AddAttribute(51, "value", _selected_duration);
            content.AddAttribute(52, "style", "text-align:center");
            content.AddAttribute(53, "aria-label", "Text input with dropdown button");
            content.CloseElement();
            content.AddMarkupContent(54, "\r\n");

            content.OpenElement(55, "button");
            content.AddAttribute(56, "class", "btn btn-outline-secondary");
            content.AddAttribute(57, "type", "button");
            content.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _OnDurationChange(1)));
            content.AddContent(59, "+");
            content.CloseElement();
            content.AddMarkupContent(60, "\r\n<span class=\"input-group-text\" id=\"inputGroup-sizing-default\" style=\"width:80px\"></span>\r\n");

            content.OpenElement(61, "button");
            content.AddAttribute(62, "class", "btn btn-outline-secondary dropdown-toggle");
            content.AddAttribute(63, "type", "button");
            content.AddAttribute(64, "data-bs-toggle", "dropdown");
            content.AddAttribute(65, "aria-expanded", "false");
            content.AddContent(66, _selected_time_frame);
            content.CloseElement();
            content.AddMarkupContent(67, "\r\n");

            content.OpenElement(68, "ul");
            content.AddAttribute(69, "class", "dropdown-menu dropdown-menu-end");
            content.OpenElement(70, "li");
            // Choosing a unit re-clamps the current number. For example, 30 Minutes switched to
            // Hours becomes 4, which is 240 minutes.
            content.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _OnSelectedTimeFrameChange("Minutes")));
            content.AddMarkupContent(72, "<a class=\"dropdown-item\">Minutes</a>");
            content.CloseElement();
            content.AddMarkupContent(73, "\r\n");
            content.OpenElement(74, "li");
            content.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _OnSelectedTimeFrameChange("Hours")));
            content.AddMarkupContent(76, "<a class=\"dropdown-item\">Hours</a>");
            content.CloseElement();
            content.CloseElement();

            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Must run before Create Clip or a sample fetch, because both read the connection and camera
    /// id stored here. A non-empty sampleimage_url skips the remote image request.
    /// </summary>
    public async Task Show(BaseRemoteCalls.ConnectionInformation connection, DateTime selected_date_time, int camera_id, string camera_name,string sampleimage_url)
    {
        _connection = connection;
        _cameraid = camera_id;
        _cameraname = camera_name;
        _sample_imageurl = sampleimage_url;
        _start_time = selected_date_time;
        await JSHelper.ShowDialog("clipcreator");
        // The dialog is shown before the image is requested, so the request's latency comes after
        // the dialog opens. The StateHasChanged that follows renders the new camera name, start
        // time and any image URL.
        await _GetSampleImage();
        StateHasChanged();
    }

    private void _OnDurationChange(int direction)
    {
        // Adds the step before clamping. At 59 Minutes a +1 gives 60, which is pulled back to 59.
        // At 1, a -1 gives 0, which is raised back to 1.
        _selected_duration += direction;
        _ClampTimeValues();
        StateHasChanged();
    }

    /// <summary>
    /// Enforces the allowed range after any change to the number or the unit: a floor of 1 in every
    /// case, and a ceiling of 59 for Minutes and 4 for Hours. Switching from Hours back to Minutes
    /// leaves the number unchanged, since it is already at most 4.
    /// </summary>
    private void _ClampTimeValues()
    {
        if (_selected_duration < 1)
        {
            _selected_duration = 1;
        }

        if (_selected_time_frame == "Minutes" && _selected_duration > 59)
        {
            _selected_duration = 59;
        }

        if (_selected_time_frame == "Hours" && _selected_duration > 4)
        {
            _selected_duration = 4;
        }
    }

    private void _OnSelectedTimeFrameChange(string timeframe)
    {
        _selected_time_frame = timeframe;
        _ClampTimeValues();
        StateHasChanged();
    }

    private async Task _GetSampleImage()
    {
        if (string.IsNullOrEmpty(_sample_imageurl))
        {
            // Requests a JPEG for the camera using the connection and id that Show stored.
            byte[] jpgarray = await SGRemoteCalls.GetSampleImage(_connection, _cameraid, 2);

            // An empty array leaves the URL empty, so the loading gif stays in place.
            if (jpgarray.Length != 0)
            {
                // Turns the bytes into a URL usable as an img src. A re-render is only requested
                // when a non-empty URL comes back.
                _sample_imageurl = ImgFromBytes.GetURL(jpgarray);

                if (string.IsNullOrEmpty(_sample_imageurl) == false)
                {
                    StateHasChanged();
                }
            }
        }
    }

    protected override void OnInitialized()
    {
        // Buttons are added once per component instance. The Cancel handler does no work of its
        // own.
        buttons.Add(new FixedNavigationUI.FixedNavigationSelectionButton("Cancel", null, (string text) =>
        {
        }, null, true));

        buttons.Add(new FixedNavigationUI.FixedNavigationSelectionButton("Create Clip", null, async (string text) =>
        {
            // Sends the values stored by Show with the duration converted to minutes, so the
            // receiver always gets one unit whichever option the dropdown shows.
            await OnClipCreateorRequest.InvokeAsync(new ClipCreatRequestEventArgs(_connection, _cameraid, _start_time, _GetDurationMinutes()));
        }, null, true));
    }

    /// <summary>
    /// _GetDurationMinutes( )
    /// </summary>

    private int _GetDurationMinutes()
    {
        // Converts the chosen amount to minutes: 3 Hours gives 3 * 60 = 180, while 45 Minutes
        // stays 45.
        int duration = _selected_duration;

        if (_selected_time_frame == "Hours")
        {
            duration *= 60;
        }

        return duration;
    }
    /// <summary>
    /// ClipCreatRequestEventArgs( )
    /// </summary>

    public class ClipCreatRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves every property at its default value for a receiver or caller to fill in.
        /// </summary>
        public ClipCreatRequestEventArgs()
        {
        }

        /// <summary>
        /// Duration holds minutes when this object is built by the Create Clip button.
        /// </summary>
        public ClipCreatRequestEventArgs(BaseRemoteCalls.ConnectionInformation connection, int camera_id, DateTime starttime, int duration)
        {
            Connection = connection;
            CameraID = camera_id;
            StartTime = starttime;
            Duration = duration;
        }

        public BaseRemoteCalls.ConnectionInformation Connection { get; set; }
        public int CameraID { get; set; }
        public DateTime StartTime { get; set; }
        public int Duration { get; set; }
    }

    /// <summary>
    /// Of the injected services, SGRemoteCalls, ImgFromBytes and JSHelper are the ones this
    /// component's methods call.
    /// </summary>
    [Inject] ICacheStorage CacheStorage { get; set; }
    [Inject] ILogger Logger { get; set; }
    [Inject] ISafeGuardConfiguration SGConfig { get; set; }
    [Inject] RemoteCalls SGRemoteCalls { get; set; }
    [Inject] IByteArrayToImageSource ImgFromBytes { get; set; }
    [Inject] PageManager SGPageManager { get; set; }
    [Inject] JavascriptHelper JSHelper { get; set; }
    [Inject] FixedNavigationUI NavUI { get; set; }

}
