/*
 * Plays recorded camera footage without gaps by alternating two video elements: one player is
 * current and visible while the other, dormant, preloads the next data file. GetNextDataFile
 * fetches a stream URL and time index for a requested date into the current player. When that
 * player's data loads, a background PreLoad asks for the file that starts one second after its
 * last timestamp and assigns it to the dormant player. When the current video ends and the dormant
 * one holds a new video, SwapPlayers flips the shared boolean under a lock and playback continues
 * on the other element. Playback seconds are mapped onto each controller's TimeIndex and reported
 * through the callbacks, while each controller's Loading flag decides which element is visible
 * through opacity.
 */
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using static SafeGuardWebApp.RemoteCalls;
using static SafeGuardWebApp.Shared.StreamingVideoPlayer;

namespace SafeGuardWebApp.Shared
{
    public partial class StreamingVideoPlayer
    {
        /// <summary>
        /// Used by GetDimensions for both players, so the two stacked elements always share one
        /// size; defaults are 430 by 240.
        /// </summary>
        [Parameter]
        public int Width { get; set; } = 430;
        [Parameter]
        public int Height { get; set; } = 240;

        /// <summary>
        /// Each callback carries an index into the current player's TimeIndex and the DateTime
        /// stored at that index.
        /// </summary>
        [Parameter]
        public EventCallback<TimeChangeEventArgs> OnTimeChanged { get; set; }
        [Parameter]
        public EventCallback<TimeChangeEventArgs> OnVideoEnded { get; set; }
        [Parameter]
        public EventCallback<TimeChangeEventArgs> OnVideoPaused { get; set; }

        [Parameter]
        public RemoteCallsUI RemoteCalls { get; set; }

        /// <summary>
        /// Creates exactly two controllers, at indices 0 and 1, matching Convert.ToInt32 of the
        /// _current_player boolean. Their Names are what JSHelper uses to address the elements.
        /// Both start as Loading, so they stay hidden until data arrives.
        /// </summary>
        protected override void OnInitialized()
        {
            VideoController v = new();
            v.Name = "videoplayer1";
            v.Loading = true;

            _videocontrollers.Add(v);

            v = new();
            v.Name = "videoplayer2";
            v.Loading = true;

            _videocontrollers.Add(v);
        }

        /// <summary>
        /// Maps the boolean to a list index: true gives 1 and false gives 0. Because
        /// _current_player starts true, "videoplayer2" is current at first.
        /// </summary>
        private int GetCurrentPlayer()
        {
            int i = -1;

            lock (_sync_players)
            {
                i = Convert.ToInt32(_current_player);
            }

            return i;
        }

        /// <summary>
        /// Negating the same boolean always yields the other index, so the current and dormant
        /// players never coincide.
        /// </summary>
        private int GetDormantPlayer()
        {
            int i = -1;

            lock (_sync_players)
            {
                i = Convert.ToInt32(!_current_player);
            }

            return i;
        }

        private bool IsDormantPlayer(int player)
        {
            return GetDormantPlayer() == player;
        }

        /// <summary>
        /// Hides the outgoing player before the flip and reveals the incoming one after it.
        /// Example: current 1 is marked Loading, the flag becomes false, then controller 0 is
        /// marked not Loading, and StateHasChanged re-renders both opacities. Only the flip itself
        /// is locked.
        /// </summary>
        private void SwapPlayers()
        {
            _WriteToDebugLog("SwapPlayers", "swapping players");

            _videocontrollers[GetCurrentPlayer()].Loading = true;

            lock (_sync_players)
            {
                _current_player = !_current_player;
            }

            _videocontrollers[GetCurrentPlayer()].Loading = false;

            StateHasChanged();
        }

        /// <summary>
        /// Events from the dormant element are ignored, so preloading never raises pause
        /// notifications. A pause is reported only when a position index is found.
        /// </summary>
        private async void videoelementpaused(int player)
        {
            if (!IsDormantPlayer(player))
            {
                int i = await GetCurrentPosition(player);

                if (i > -1)
                {
                    await OnVideoPaused.InvokeAsync(new TimeChangeEventArgs(i, _videocontrollers[player].TimeIndex[i]));
                }
            }
        }

        /// <summary>
        /// Marks the finished controller's video as consumed, then continues on the dormant player
        /// if it holds a new video. Otherwise it reports the end using the final TimeIndex entry.
        /// </summary>
        private async void videoelementonended(int player)
        {
            _WriteToDebugLog(player, "videoelementonended", $"Play Ended");

            if (!IsDormantPlayer(player))
            {
                _videocontrollers[player].VideoEnded();

                if (_videocontrollers[GetDormantPlayer()].HasNewVideo())
                {
                    SwapPlayers();

                    // Not awaited, so Play starts at once while the next file is fetched; PreLoad
                    // reads from the player that has just become current.
                    Task.Run(async () =>
                   {
                       // Preload next video
                       await PreLoad();
                   });

                    await Play();

                    _WriteToDebugLog(GetCurrentPlayer(), "videoelementonended", "Play Started");
                }
                else
                {
                    _WriteToDebugLog(GetDormantPlayer(), "videoelementonended", $"Has no new video");
                    // Position is Count - 1, and the time is the last entry of the ended player's
                    // index.
                    await OnVideoEnded.InvokeAsync(new TimeChangeEventArgs(_videocontrollers[player].TimeIndex.Count - 1, _videocontrollers[player].TimeIndex[_videocontrollers[player].TimeIndex.Count - 1]));
                }
            }
        }

        /// <summary>
        /// Updates stop once VideoEnded has cleared the new-video flag, so a finished element
        /// reports no further times.
        /// </summary>
        private async void videoelementontimeupdate(int player)
        {
            if (!IsDormantPlayer(player))
            {
                if (_videocontrollers[player].HasNewVideo())
                {
                    int i = await GetCurrentPosition(player);

                    if (i > -1)
                    {
                        await OnTimeChanged.InvokeAsync(new TimeChangeEventArgs(i, _videocontrollers[player].TimeIndex[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Records the element's source size first. If it is not already playing, a load on the
        /// current player with a new video reveals it and starts preloading the dormant one. A load
        /// on the dormant player leaves it hidden until SwapPlayers.
        /// </summary>
        private async void videoelementloadeddata(int player)
        {
            _WriteToDebugLog(player, "videoelementloadeddata", $"Loaddata Event");

            VideoController? c = _videocontrollers[player];

            var s = await JSHelper.GetVideoPlayerSourceSize(_videocontrollers[player].Name);

            c.VideoSize = s;

            if (!_videocontrollers[player].IsPlaying)
            {
                if (!IsDormantPlayer(player) && _videocontrollers[player].HasNewVideo())
                {
                    _videocontrollers[player].Loading = false;

                    StateHasChanged();
                    _WriteToDebugLog(player, "videoelementloadeddata", $"Loaded, initiaiting preload on dormant player");

                    Task.Run(async () =>
                    {
                        // Preload next video
                        await PreLoad();
                    });
                }
                else if (!_videocontrollers[player].HasNewVideo())
                {
                    _WriteToDebugLog(player, "videoelementloadeddata", $"Loaded but no new video");
                }
            }
            else
            {
                _WriteToDebugLog(player, "videoelementloadeddata", $"Play skipped, already playing");
            }
        }

        /// <summary>
        /// The speed is kept so that Play can reapply it to whichever element is current after a
        /// swap.
        /// </summary>
        public async Task ChangePlaybackSpeed(double speed)
        {
            _playback_speed = speed;

            await JSHelper.VideoPlayerPlaybackRate(_videocontrollers[GetCurrentPlayer()].Name, _playback_speed);
        }

        private async void videoelementcanplay(int player)
        {
        }

        public async Task Test()
        {
            var c = await GetCurrentPosition(GetCurrentPlayer());
        }

        // PLAYER CONTROL

        public async Task Play()
        {
            // Reapplied on every Play, because a rate set earlier may have targeted the other
            // element.
            await ChangePlaybackSpeed(_playback_speed);

            _videocontrollers[GetCurrentPlayer()].IsPlaying = true;

            await JSHelper.VideoPlayerPlay(_videocontrollers[GetCurrentPlayer()].Name);
        }

        /// <summary>
        /// Pauses only when the current player is flagged as playing, clearing the flag before the
        /// JS call.
        /// </summary>
        public async Task Stop()
        {
            if (_videocontrollers[GetCurrentPlayer()].IsPlaying)
            {
                _videocontrollers[GetCurrentPlayer()].IsPlaying = false;

                await JSHelper.VideoPlayerPause(_videocontrollers[GetCurrentPlayer()].Name);
            }
        }

        /// <summary>
        /// Adds the element's playback seconds to the first TimeIndex entry and takes the entry
        /// before the first one later than that time. Example: with entries 10:00:00, 10:00:01 and
        /// 10:00:02 at 1.5 s, the first later entry is index 2, so it returns 1. Past the last
        /// entry it returns the last index only beyond one second. An empty index returns -1.
        /// </summary>
        private async Task<int> GetCurrentPosition(int player)
        {
            int i = -1;

            if (_videocontrollers[player].TimeIndex.Count > 0)
            {
                var currentposition = await JSHelper.GetVideoPlayerCurrentTime(_videocontrollers[player].Name);

                DateTime ct = _videocontrollers[player].TimeIndex[0].AddSeconds(currentposition);

                i = _videocontrollers[player].TimeIndex.FindIndex(t => t > ct);

                if (i == -1)
                {
                    if (currentposition > 1)
                    {
                        i = _videocontrollers[player].TimeIndex.Count - 1;
                    }
                }
                else
                {
                    if (i > 0)
                    {
                        i--;
                    }
                }
            }

            return i;
        }

        /// <summary>
        /// Clears the current URL, which also clears its new-video flag, and marks it Loading
        /// before fetching. If the returned file starts before the requested date, it asks for the
        /// file one second after that file's end and keeps it only if it starts in the requested
        /// hour. Example: for 10:30 with a file spanning 10:00 to 10:29:59, it refetches from
        /// 10:30:00. The tuple is returned whether or not a file was found.
        /// </summary>
        public async Task<(BaseRemoteCalls.GetDatafileResult, string)> GetNextDataFile(BaseRemoteCalls.ConnectionInformation connection, int cameraid, DateTime date)
        {
            int player = GetCurrentPlayer();

            _videocontrollers[player].Loading = true;
            _videocontrollers[player].VideoURL = string.Empty;

            StateHasChanged();

            _WriteToDebugLog("GetNextDataFile", "Date requested " + BaseRemoteCalls.ConvertToNVRStringTime(date));

            // The timer wraps the remote call so its duration is logged under this class and
            // method.
            var ot = new SafeGuard.Core.Utilities.Logging.OperationTimer().Start(Logger, _CLASS, "GetNextDataFile:GetNextDataFileWithStreamUrl", "");

            var r = await SGRemoteCalls.GetNextDataFileWithStreamUrl(connection, cameraid, date);

            ot.Stop("");


            if (r.Item1 != null && r.Item1.TimeIndex.Count > 0 && BaseRemoteCalls.ConvertFromNVRStringTime(r.Item1.TimeIndex[0]) < date)
            {
                _WriteToDebugLog(player, "GetNextDataFile", "Date Retreived " + r.Item1.TimeIndex[0] + " *on or before");

                ot = new SafeGuard.Core.Utilities.Logging.OperationTimer().Start(Logger, _CLASS, "GetNextDataFile:GetNextDataFileWithStreamUrl", "*on or before");

                var r2 = await SGRemoteCalls.GetNextDataFileWithStreamUrl(connection, cameraid, BaseRemoteCalls.ConvertFromNVRStringTime(r.Item1.TimeIndex[r.Item1.TimeIndex.Count - 1]).AddSeconds(1));

                ot.Stop("");

                if (r2.Item1 != null && r2.Item1.TimeIndex.Count > 0 && BaseRemoteCalls.ConvertFromNVRStringTime(r2.Item1.TimeIndex[0]).Hour == date.Hour)
                {
                    r = r2;

                    _WriteToDebugLog(player, "GetNextDataFile", "Date Retreived " + r.Item1.TimeIndex[0] + " *updated to after");
                }
            }

            if (r.Item1 != null && r.Item1.TimeIndex.Count > 0)
            {
                BaseRemoteCalls.ParseRPCWebMethod(r.Item2);

                _WriteToDebugLog(player, "GetNextDataFile", $"Date Retreived {r.Item1.TimeIndex[0]}, for player {player}, duration {r.Item1.TotalFrames / r.Item1.FPS} seconds");

                _videocontrollers[player].Connection = connection;
                _videocontrollers[player].CameraID = cameraid;

                _videocontrollers[player].VideoURL = r.Item2;
                _videocontrollers[player].TimeIndex = ConvertTimeIndex(r.Item1.TimeIndex);
                _videocontrollers[player].StartSecond = 0;

                // StartSecond is the offset of the first entry at or after the date. Example: with
                // entries every second from 10:00:00 and a date of 10:00:05, i is 5 and
                // StartSecond is 5. An i of 0 or -1 leaves it at 0.
                int i = _videocontrollers[player].TimeIndex.FindIndex(t => t >= date);

                if (i > 0)
                {
                    _videocontrollers[player].StartSecond = Convert.ToInt32(_videocontrollers[player].TimeIndex[i].Subtract(_videocontrollers[player].TimeIndex[0]).TotalSeconds);
                }

                _WriteToDebugLog(player, "GetNextDataFile", "url : " + r.Item2);

                StateHasChanged();
            }
            else
            {
                _WriteToDebugLog(player, "GetNextDataFile", $"GetDataFile returned nothing for camera id{cameraid}, date {BaseRemoteCalls.ConvertToNVRStringTime(date)}");
            }

            return r;
        }

        /// <summary>
        /// Expects the current player to have a non-empty TimeIndex, since its last entry plus one
        /// second is the requested date. Connection and camera are copied from the current player
        /// so the preloaded file continues the same stream.
        /// </summary>
        private async Task PreLoad()
        {
            int player = GetCurrentPlayer();

            var c = _videocontrollers[player].Connection;
            var cameraid = _videocontrollers[player].CameraID;
            var date = _videocontrollers[player].TimeIndex[_videocontrollers[player].TimeIndex.Count - 1].AddSeconds(1);
            var d = BaseRemoteCalls.ConvertToNVRStringTime(date);

            _WriteToDebugLog(player, "PreLoad", "Preload Date requested " + d);

            var ot = new SafeGuard.Core.Utilities.Logging.OperationTimer().Start(Logger, _CLASS, "PreLoad", $"connection:{c}, GetNextDataFile {d}");

            var r = await SGRemoteCalls.GetNextDataFileWithStreamUrl(c, cameraid, date);

            ot.Stop("");

            // The dormant index is read again after the await and is marked Loading whether or not
            // a file comes back. If nothing comes back, its URL and new-video flag stay as they
            // were.
            player = GetDormantPlayer();

            _videocontrollers[player].Loading = true;

            if (r.Item1 != null && r.Item1.TimeIndex.Count > 0)
            {
                _WriteToDebugLog(player, "PreLoad", $"Preload Date retreived {r.Item1.TimeIndex[0]}, duration {r.Item1.TotalFrames / r.Item1.FPS} seconds");

                _videocontrollers[player].Connection = c;
                _videocontrollers[player].CameraID = cameraid;
                // Assigning a non-empty URL sets the new-video flag, and that flag lets
                // videoelementonended swap to this player.
                _videocontrollers[player].VideoURL = r.Item2;
                _videocontrollers[player].TimeIndex = ConvertTimeIndex(r.Item1.TimeIndex);
                _videocontrollers[player].StartSecond = 0;

                StateHasChanged();
            }
            else
            {
                _WriteToDebugLog(player, "PreLoad", "GetDataFile returned nothing");
            }
        }

        /// <summary>
        /// Keeps the count and order of the entries, so string and DateTime positions line up.
        /// </summary>
        private List<DateTime> ConvertTimeIndex(List<string> timeindex)
        {
            List<DateTime> d = new();

            foreach (var t in timeindex)
            {
                d.Add(BaseRemoteCalls.ConvertFromNVRStringTime(t));
            }

            return d;
        }

        private void _preload_cb(object state)
        {
            lock (_sync)
            {
            };
        }

        /// <summary>
        /// Both divs are absolutely positioned on top of each other, and opacity 0 while Loading
        /// means only the non-loading player shows. An index outside the list counts as loading.
        /// </summary>
        public Dictionary<string, object> ConditionalVideoDIVAttributes(int player)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();

            bool loading = true;

            if (_videocontrollers.Count > player)
            {
                loading = _videocontrollers[player].Loading;
            }

            var d = GetDimensions(player);

            dictionary.Add("style", $"overflow:hidden;height:{d.Item2}px;width:100%;position:absolute;opacity:{(loading ? "0" : "1")};text-align:center");
            return dictionary;
        }

        public Dictionary<string, object> ConditionalVideoAttributes(int player)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            (int, int) d = GetDimensions(player);

            dictionary.Add("style", $"height:{d.Item2}px;width:100%");
            return dictionary;
        }

        /// <summary>
        /// The style uses only the current player's height, with full width.
        /// </summary>
        public Dictionary<string, object> ConditionalImageAttributes()
        {
            bool loading = _videocontrollers.Exists(v => { return v.Loading == false; });

            Dictionary<string, object> dictionary = new();

            (int, int) d = GetDimensions(GetCurrentPlayer());

            if (_loadingimage_width != 0)
            {
                d.Item1 = _loadingimage_width;
            }

            dictionary.Add("style", $"height:{d.Item2}px;width:100%;");

            return dictionary;
        }

        /// <summary>
        /// The player argument does not affect the result; every player gets the component's Width
        /// and Height.
        /// </summary>
        private (int, int) GetDimensions(int player)
        {
            return (Width, Height);
        }

        protected override void OnAfterRender(bool firstRender)
        {
        }

        private int _loadingimage_width;

        private string _CLASS = "StreamingVideoPlayer";

        private List<VideoController> _videocontrollers = new List<VideoController>();

        /// <summary>
        /// Selects index 1 as current at start. It is read and flipped only under _sync_players.
        /// </summary>
        private bool _current_player = true;
        private double _playback_speed = 1;
        private object _sync_players = new object();
        private object _sync = new object();

        /// <summary>
        /// Prefixes the message with the player index and forwards it to the two-argument overload.
        /// </summary>
        private void _WriteToDebugLog(int playerid, string method_name, string message)
        {
            _WriteToDebugLog(method_name, $"playerid :{playerid}, {message}");
        }

        private void _WriteToDebugLog(string method_name, string message)
        {
            // Nothing is written when Logger is null, and a null message is logged as an empty
            // string.
            Logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.DEBUG, _CLASS, method_name, message ?? "");
        }

        /// <summary>
        /// Position is an index into a controller's TimeIndex, and Time is the DateTime at that
        /// index.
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

        /// <summary>
        /// Holds the state of one video element: its stream, time index, visibility and whether an
        /// unplayed video is assigned.
        /// </summary>
        private class VideoController
        {
            private bool _new_video_assigned;
            private string _video_url = string.Empty;

            public string Name { get; set; }
            public bool Loading { get; set; }

            /// <summary>
            /// Assigning a non-empty URL marks a new video, and assigning an empty one clears that
            /// mark.
            /// </summary>
            public string VideoURL
            {
                get
                {
                    return _video_url;
                }
                set
                {
                    _video_url = value;
                    _new_video_assigned = !string.IsNullOrEmpty(value);
                }
            }

            public List<DateTime> TimeIndex { get; set; }
            public int CameraID { get; set; }
            public BaseRemoteCalls.ConnectionInformation Connection { get; set; }
            public JavascriptHelper.ViewportSize VideoSize { get; set; }
            public int StartSecond { get; set; }
            public bool IsPlaying { get; set; }

            public bool HasNewVideo()
            {
                return _new_video_assigned;
            }

            /// <summary>
            /// Clears only the new-video mark; the URL and time index remain for the final position
            /// report.
            /// </summary>
            public void VideoEnded()
            {
                _new_video_assigned = false;
            }
        }
    }
}
