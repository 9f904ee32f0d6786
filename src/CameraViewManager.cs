/*
 * Records, per tile index, whether a camera element is in view and when that flag last changed,
 * with every access to the dictionary under one lock. It also forwards column-change requests to
 * subscribers through an event.
 */
namespace SafeGuardWebApp
{
    public class CameraViewManager
    {
        public class CameraElementViewState
        {
            private bool _inview;
            public bool InView { get { return _inview; } }

            public DateTime StateChangedTime { get; set; } = DateTime.Now;

            public CameraElementViewState(bool inview)
            {
                Set(inview);
            }
            /// <summary>
            /// The timestamp is reset even when the value has not changed.
            /// </summary>
            public void Set(bool inview)
            {
                _inview = inview;
                StateChangedTime = DateTime.Now;
            }
        }

        public class SplitChangeRequestEventArgs: EventArgs
        {
            public int Columns { get; set; } = 1;
            public bool SingleView { get; set; }
            public SplitChangeRequestEventArgs(int columns, bool singleView = false)
            {
                Columns = columns;
                SingleView = singleView;
            }
        }

        public event EventHandler<SplitChangeRequestEventArgs> SplitChangeRequest;

        public int CurrentColumns
        {
            get { return _current_columns; }
        }

        #region private parameters
        
        private Dictionary<int, CameraElementViewState> _camera_states = new Dictionary<int, CameraElementViewState>();
        private int _current_columns;
        private object _lock = new object();
        #endregion

        #region public methods
        /// <summary>
        /// The event fires before `_current_columns` is updated, so a handler that reads
        /// `CurrentColumns` still sees the old value.
        /// </summary>
        public void ChangeSplit(int columns, bool single_view = false)
        {
            SplitChangeRequest?.Invoke(this, new SplitChangeRequestEventArgs(columns, single_view));
            _current_columns = columns;
        }
     
        /// <summary>
        /// A state entry is created the first time a given index is reported.
        /// </summary>
        public void SetState(int index, bool inview)
        {
            lock (_lock)
            {
                if (_camera_states.ContainsKey(index))
                {
                    _camera_states[index].Set(inview);
                }
                else 
                {
                    _camera_states[index] = new CameraElementViewState(inview);
                }
            }
        }

        /// <summary>
        /// An index that was never reported counts as out of view.
        /// </summary>
        public bool GetState(int index)
        {
            var state = false;
            lock (_lock)
            {
                if (_camera_states.ContainsKey(index))
                {
                    state = _camera_states[index].InView;
                }
            }

            return state;
        }

        /// <summary>
        /// This returns index:flag pairs joined by commas, for example "0:1,2:0".
        /// </summary>
        public string GetState()
        {
            lock (_lock)
            {
                return string.Join(',',
                    _camera_states.Select(c => $"{c.Key}:{(c.Value.InView ? "1" : "0")}").ToList()
                    );
            }
        }

        /// <summary>
        /// This returns the indexes that are in view, not a count of them.
        /// </summary>
        public List<int> GetStateCount()
        {
            lock (_lock)
            {
                return _camera_states.Where(c => c.Value.InView).Select(c => c.Key).ToList();
            }
        }
        
        /// <summary>
        /// This is the time since the last `Set` for that index. It is null when the index was
        /// never reported.
        /// </summary>
        public TimeSpan? GetDuration(int index)
        {
            TimeSpan? duration = null;

            lock (_lock)
            {
                if (_camera_states.ContainsKey(index))
                {
                    duration = DateTime.Now.Subtract(_camera_states[index].StateChangedTime);
                }
            }

            return duration;
        }

        #endregion
    }
}
