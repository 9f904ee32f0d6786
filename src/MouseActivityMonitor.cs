using NavigationUI;

namespace SafeGuardWebApp
{
    /// <summary>
    /// Raises NoActivity each time InactiveSeconds pass without a registered activity,
    /// and keeps the last fade state of the navigation bars. The event is raised on the
    /// synchronization context the monitor was created on, where there is one.
    /// </summary>
    public class MouseActivityMonitor
    {
        public event EventHandler NoActivity;

        public int InactiveSeconds { get; set; } = 10;
        public NavigationBarType BarToFade { get; set; } = NavigationBarType.Both;

        private readonly Dictionary<string, FadeType> _fade_states = new Dictionary<string, FadeType>();
        private DateTime _last_activity = DateTime.UtcNow;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private Timer _timer;

        public MouseActivityMonitor()
        {
            _timer = new Timer(_timer_cb, null, 1000, 1000);
        }

        public void RegisterActivity()
        {
            _last_activity = DateTime.UtcNow;
        }

        public FadeType LastFadeState(string name = "main")
        {
            return _fade_states.TryGetValue(name, out var state) ? state : FadeType.UnFade;
        }

        public void SetLastFadeState(string name, FadeType state)
        {
            _fade_states[name] = state;
        }

        private void _timer_cb(object state)
        {
            if ((DateTime.UtcNow - _last_activity).TotalSeconds >= InactiveSeconds)
            {
                _last_activity = DateTime.UtcNow;
                if (_context != null)
                {
                    _context.Post(_ => NoActivity?.Invoke(this, EventArgs.Empty), null);
                }
                else
                {
                    NoActivity?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
