/*
 * Initialize and SetConnection must run before any search call, and GetStartImage supplies the
 * connection id that later calls reuse. The play and step methods set _play_direction and report
 * each frame through SearchImageReceived. Timed play runs _timer_cb once at once and then every
 * PLAY_INTERVAL_MS, and a busy flag drops ticks while a step is still pending.
 */
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp
{
    /// <summary>
    /// The legacy frame by frame search player. It holds one search on the NVR (a connection id within the
    /// logged in session) and steps it one frame at a time over RemoteCalls' search calls; playing steps
    /// it on a timer until stopped or the recordings end.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// Subscribers can receive a null image, and during timed play the event may be raised from
        /// a timer thread.
        /// </summary>
        public event EventHandler<BaseRemoteCalls.SearchImage> SearchImageReceived;
        public event EventHandler PlayStopped;

        /// <summary>
        /// The speed the NVR steps each frame at
        /// </summary>
        public int Speed { get; set; } = 1;

        #region private vars

        private const int PLAY_INTERVAL_MS = 1000;
        private const int SEARCH_STATE_OK = 0;

        private System.Threading.Timer _timer;
        /// <summary>
        /// 0 when idle and 1 while a timed step is in flight; it is set through
        /// Interlocked.CompareExchange.
        /// </summary>
        private int _is_busy;
        private RemoteCalls SGRemoteCalls;
        private BaseRemoteCalls.ConnectionInformation _connection;
        /// <summary>
        /// Stays 0 until GetStartImage receives a non-null image.
        /// </summary>
        private int _connection_id = 0;
        private BaseRemoteCalls.PlayDirection _play_direction = BaseRemoteCalls.PlayDirection.Stop;
        private SafeGuard.Core.Utilities.Logging.ILogger _logger;
        #endregion

        public void Initialize(RemoteCalls remotecalls, SafeGuard.Core.Utilities.Logging.ILogger logger)
        {
            SGRemoteCalls = remotecalls;
            _logger = logger;
        }

        public void SetConnection(BaseRemoteCalls.ConnectionInformation connection)
        {
            _connection = connection;
        }

        public BaseRemoteCalls.PlayDirection GetPlayDirection()
        {
            return _play_direction;
        }

        public async Task SetResolution(string resolution)
        {
            await SGRemoteCalls.SetSearchResolution(_connection, _connection_id, resolution);
        }

        public async Task<string> GetResolution()
        {
            return await SGRemoteCalls.GetLastImageSearchResolution(_connection, _connection_id);
        }

        /// <summary>
        /// Start the search at the first frame recorded at or after the date
        /// </summary>
        public async Task<BaseRemoteCalls.SearchImage> GetStartImage(int camera_id, DateTime date)
        {
            var image = await SGRemoteCalls.GetStartImage(_connection, _connection_id, camera_id, date);

            // A null image keeps the previous id but is still reported to subscribers.
            if (image != null)
            {
                _connection_id = image.ConnectionID;
            }

            SearchImageReceived?.Invoke(this, image);

            return image;
        }

        public Task PlayForward()
        {
            _Play(BaseRemoteCalls.PlayDirection.Forward);
            return Task.CompletedTask;
        }

        public Task PlayReverse()
        {
            _Play(BaseRemoteCalls.PlayDirection.Reverse);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises PlayStopped even when nothing was playing.
        /// </summary>
        public Task PlayStop()
        {
            _StopTimer();
            _play_direction = BaseRemoteCalls.PlayDirection.Stop;

            PlayStopped?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public async Task PlaySingleForward()
        {
            _StopTimer();
            // The direction changes before the step, so a timed step still in flight sees a
            // mismatch and drops its frame.
            _play_direction = BaseRemoteCalls.PlayDirection.SingleForward;

            SearchImageReceived?.Invoke(this, await _Step(true));
        }

        public async Task PlaySingleReverse()
        {
            _StopTimer();
            _play_direction = BaseRemoteCalls.PlayDirection.SingleReverse;

            SearchImageReceived?.Invoke(this, await _Step(false));
        }

        private void _Play(BaseRemoteCalls.PlayDirection direction)
        {
            _StopTimer();
            _play_direction = direction;
            // The first step starts at once instead of after the first interval; because _timer_cb
            // is async void, this call does not wait for the frame.
            _timer_cb(direction);
            _timer = new System.Threading.Timer(new TimerCallback(_timer_cb), direction, PLAY_INTERVAL_MS, PLAY_INTERVAL_MS);
        }

        private void _StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private async Task<BaseRemoteCalls.SearchImage> _Step(bool forward)
        {
            if (forward)
            {
                return await SGRemoteCalls.PlayeSingleForward(_connection, _connection_id, Speed);
            }

            return await SGRemoteCalls.PlayeSingleReverse(_connection, _connection_id, Speed);
        }

        /// <summary>
        /// One frame while playing; a frame that arrives after the play stopped or turned is dropped
        /// </summary>
        /// <param name="state">the direction played</param>
        private async void _timer_cb(object? state)
        {
            // Only one tick can enter at a time, e.g. if a step takes 2.5 s, the ticks at 1 s and
            // 2 s are skipped.
            if (Interlocked.CompareExchange(ref _is_busy, 1, 0) == 0)
            {
                var direction = (BaseRemoteCalls.PlayDirection)state;
                var image = await _Step(direction == BaseRemoteCalls.PlayDirection.Forward);

                // Compares against the direction captured when the tick began, e.g. after a switch
                // from Forward to Reverse, the late Forward frame is not raised.
                if (_play_direction == direction)
                {
                    SearchImageReceived?.Invoke(this, image);

                    // A null image or a non-zero State ends play and raises PlayStopped.
                    if (image == null || image.State != SEARCH_STATE_OK)
                    {
                        _logger?.Write(Loglevel.Debug, "Player", $"play {direction} ended, state {image?.State}");
                        await PlayStop();
                    }
                }

                // Cleared after the step so that the next tick can run.
                _is_busy = 0;
            }
        }
    }
}
