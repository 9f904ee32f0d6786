/*
 * Shows a frame-by-frame video player as a Blazor component built around an injected Player. The
 * current frame is drawn in one div and a loading animation in a div laid over it. The Player
 * pushes frames back through SearchImageReceived, whose handler turns the bytes into an image URL
 * and reports the frame time through OnTimeChanged; PlayStopped becomes OnVideoPaused. The Player
 * is initialized after the first render, then GetStartImage binds it to a connection before the
 * play and step methods drive it. The _loading flag, set around GetStartImage, picks which div is
 * visible by opacity.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SafeGuard.Core.Utilities.Logging;
using static SafeGuardWebApp.Shared.FrameVideoPlayer;

namespace SafeGuardWebApp.Shared
{
    public class FrameVideoPlayer : ComponentBase
    {
        /// <summary>
        /// Width and Height feed GetDimensions, but only Height reaches the rendered style, as a
        /// pixel height on both divs.
        /// </summary>
        [Parameter] public int Width { get; set; } = 430;
        [Parameter] public int Height { get; set; } = 240;
        [Parameter] public EventCallback<TimeChangeEventArgs> OnTimeChanged { get; set; }
        [Parameter] public EventCallback<TimeChangeEventArgs> OnVideoEnded { get; set; }
        [Parameter] public EventCallback<TimeChangeEventArgs> OnVideoPaused { get; set; }
        [Parameter] public RemoteCallsUI RemoteCalls { get; set; } = null;
        [Inject] private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject] private RemoteCalls SGRemoteCalls { get; set; }
        [Inject] private IByteArrayToImageSource ImgFromBytes { get; set; }
        [Inject] private Player FramePlayer { get; set; }
        [Inject] private PageManager SGPageManager { get; set; } = null;
        [Inject] private SafeGuard.Core.Utilities.Logging.ILogger Logger { get; set; }
        [Inject] private JavascriptHelper JSHelper { get; set; }
        private bool _current_player = true;
        /// <summary>
        /// Last requested speed; each play and step method reapplies it to FramePlayer before
        /// starting.
        /// </summary>
        private double _playback_speed = 1;
        private string _image_url = string.Empty;
        int _loadingimage_width = 0;
        /// <summary>
        /// Starts true, so the overlay is visible and the frame div hidden until the first
        /// GetStartImage finishes; GetStartImage sets it again for each load.
        /// </summary>
        bool _loading = true;
        /// <summary>
        /// Makes GetStartImage load the site's configured resolution on its first call only.
        /// </summary>
        bool _res_first_set = false;

        /// <summary>
        /// OnTimeChanged events raised in this class always carry Position 0 and the frame's time.
        /// </summary>
        public class TimeChangeEventArgs : EventArgs
        {
            public DateTime Time { get; set; }
            public int Position { get; set; }
            public TimeChangeEventArgs(int position, DateTime time)
            {
                Time = time;
                Position = position;
            }

        }
        protected override void OnInitialized()
        {
            FramePlayer.SearchImageReceived += FramePlayer_SearchImageReceived;
            FramePlayer.PlayStopped += FramePlayer_PlayStopped;


        }

        private async void FramePlayer_PlayStopped(object sender, EventArgs e)
        {
            await OnVideoPaused.InvokeAsync();
        }

        /// <summary>
        /// Non-empty frame data becomes an image URL, empty data shows a placeholder picture, and a
        /// null event is ignored; both shown cases report the frame time through OnTimeChanged.
        /// </summary>
        private async void FramePlayer_SearchImageReceived(object sender, BaseRemoteCalls.SearchImage e)
        {
            if (e != null && e.Data.Length > 0)
            {
                _image_url = ImgFromBytes.GetURL(e.Data);

                await OnTimeChanged.InvokeAsync(new TimeChangeEventArgs(0, e.Time));

            }
            else if (e != null && e.Data.Length == 0)
            {
                _image_url = "/images/noimages.png";
                await OnTimeChanged.InvokeAsync(new TimeChangeEventArgs(0, e.Time));
            }
        }


        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer with halves going to even, so a speed of
        /// 1.4 gives 1 and 2.5 gives 2.
        /// </summary>
        public async Task ChangePlaybackSpeed(double speed)
        {
            _playback_speed = speed;
            FramePlayer.Speed = Convert.ToInt32(_playback_speed);
        }

        public BaseRemoteCalls.PlayDirection GetPlayDirection()
        {
            return FramePlayer.GetPlayDirection();
        }
        public async Task Play()
        {
            // Reapplies the stored speed first, so the Player runs at the last speed given to
            // ChangePlaybackSpeed.
            await ChangePlaybackSpeed(_playback_speed);
            await FramePlayer.PlayForward();

        }

        public async Task Stop()
        {
            await FramePlayer.PlayStop();
        }

        public async Task PlaySingleForward()
        {
            await ChangePlaybackSpeed(_playback_speed);
            await FramePlayer.PlaySingleForward();

        }


        public async Task PlaySingleBackward()
        {
            await ChangePlaybackSpeed(_playback_speed);
            await FramePlayer.PlaySingleReverse();
        }

        public async Task PlayReverse()
        {
            await ChangePlaybackSpeed(_playback_speed);
            await FramePlayer.PlayReverse();
        }

        /// <summary>
        /// Frame container, absolutely positioned at the Height parameter in pixels (the default
        /// 240 gives height:240px) and fully transparent while _loading is true.
        /// </summary>
        public Dictionary<string, object> ConditionalPlaybackImageDIVAttributes()
        {
            var attributes = new Dictionary<string, object> { };
            var dimensions = GetDimensions();

            attributes.Add("style", $"overflow:hidden;height:{dimensions.height}px;width:100%;position:absolute;opacity:{(_loading ? "0" : "1")};text-align:center;background-color:black");
            _WriteToDebugLog($"ConditionalPlaybackImageDIVAttributes, height:{dimensions.height}, width:{dimensions.width}");
            return attributes;
        }
        /// <summary>
        /// The overlay shares the frame div's position and height; z-index 9 keeps it on top, and
        /// its opacity is the inverse of the frame div's, so only one of the two shows.
        /// </summary>
        public Dictionary<string, object> ConditionalLoadingImageDIVAttributes()
        {
            var attributes = new Dictionary<string, object> { };
            var dimensions = GetDimensions();

            attributes.Add("style", $"z-index:9;overflow:hidden;height:{dimensions.height}px;width:100%;position:absolute;opacity:{(_loading ? "1" : "0")};text-align:center;background-color:black");
            return attributes;
        }
        public Dictionary<string, object> ConditionalImageAttributes()
        {
            var attributes = new Dictionary<string, object> { };

            attributes.Add("style", "width:100%;height:100%;object-fit:contain");

            return attributes;
        }

        public Dictionary<string, object> ConditionalLoadingImageAttributes()
        {
            var attributes = new Dictionary<string, object> { };

            var dimensions = GetDimensions();
            if (_loadingimage_width != 0)
            {
                dimensions.width = _loadingimage_width;
            }
            attributes.Add("style", "width:100%;height:100%;object-fit:contain");
            _WriteToDebugLog($"ConditionalLoadingImageAttributes, height:{dimensions.height}, width:{dimensions.width}");

            return attributes;
        }

        private (int width, int height) GetDimensions()
        {
            return (Width, Height);
        }
        /// <summary>
        /// FramePlayer is initialized with the remote-call service and logger once, after the first
        /// render; calls made before then reach a Player on which Initialize has not run.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                FramePlayer.Initialize(SGRemoteCalls, Logger);
            }
        }
        /// <summary>
        /// Shows the overlay, binds the Player to the connection, loads the start frame, then hides
        /// the overlay again. The StateHasChanged calls push each flag change to the screen around
        /// the awaited work. The frame is returned to the caller; _image_url changes only in the
        /// SearchImageReceived handler.
        /// </summary>
        public async Task<BaseRemoteCalls.SearchImage> GetStartImage(BaseRemoteCalls.ConnectionInformation connection, int camera_id, DateTime date)
        {
            _loading = true;
            StateHasChanged();
            FramePlayer.SetConnection(connection);
            if (!_res_first_set)
            {
                // The resolution comes from the site's SearchResolution setting keyed by the
                // connection, with 160x120 as the default; later calls keep whatever resolution
                // the Player currently has.
                await FramePlayer.SetResolution(await SGConfig.GetSiteData<string>(connection.GetKey(), SitedDataEnumeration.SearchResolution, "160x120"));
                _res_first_set = true;
            }
            var start_image = await FramePlayer.GetStartImage(camera_id, date);
            _loading = false;
            StateHasChanged();
            return start_image;

        }
        public async Task SetResolution(string resolution)
        {
            await FramePlayer.SetResolution(resolution);
        }

        public async Task<string> GetResolution()
        {
            
            return await FramePlayer.GetResolution();
        }

     
        private void _WriteToDebugLog(int playerid, string message)
        {
            _WriteToDebugLog($"playerid :{playerid}, {message}");
        }

        /// <summary>
        /// Logs at Info under the StreamingVideoPlayer tag; a null Logger skips logging, and
        /// concatenating with an empty string turns a null message into an empty one.
        /// </summary>
        private void _WriteToDebugLog(string message)
        {
            Logger?.Write(Loglevel.Info, "StreamingVideoPlayer", $"{message+""}");
        }

        /// <summary>
        /// Builds two sibling divs stacked by absolute positioning: the frame image bound to
        /// _image_url, then the loading overlay. Blazor's diffing relies on these sequence numbers
        /// staying fixed for each source position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "playerimgdiv");
            builder.AddMultipleAttributes(2, ConditionalPlaybackImageDIVAttributes());
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "id", "playerimg");
            builder.AddAttribute(5, "src", _image_url);
            builder.AddMultipleAttributes(6, ConditionalImageAttributes());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n\r\n");
            builder.OpenElement(8, "div");
            builder.AddMultipleAttributes(9, ConditionalLoadingImageDIVAttributes());
            builder.OpenElement(10, "img");
            builder.AddMultipleAttributes(11, ConditionalLoadingImageAttributes());
            builder.AddAttribute(12, "src", "/images/loading_bars_narrow.gif");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

}
