/*
 * Defines the app settings object stored as JSON and applies its menu auto-hide settings. The
 * inactivity timeout goes to the mouse monitor, fading turns on when either menu auto-hides, and
 * the monitor is told which bar or bars to fade.
 */
using Microsoft.AspNetCore.Components;
using NavigationUI;
using SafeGuard.Core.Utilities;
using static NavigationUI.FixedNavigationUI;
using ILogger = SafeGuard.Core.Utilities.Logging.ILogger;

namespace SafeGuardWebApp
{
    public class SystemConfigurationSettings
    {
        public bool AutoHideTopMenu { get; set; } = false;
        public bool AutoHideBottomMenu { get; set; } = false;
        /// <summary>
        /// Passed to the mouse monitor's InactiveSeconds, so it is a count of seconds.
        /// </summary>
        public int AutoHideTimeout { get; set; } = 10;
        public bool FancyBorders { get; set; } = false;
        public string CameraCanvasBackgroundColour { get; set; } = "grey";
        public string CameraCanvasTextColour { get; set; } = "black";
        public bool ShowCameraNames { get; set; } = false;
        public bool ShowTime { get; set; } = false;
        public bool SecureNVRRequests { get; set; } = false;
        public bool UseLegacySearch { get; set; } = true;
        public bool RememberLogin { get; set; } = false;
        public bool ShowConnectionVitals { get; set; } = true;
        public bool RemoteDebugging { get; set; } = false;
    }

    public class SystemConfigurationManager
    {
        private MouseActivityMonitor _mouseActivityMonitor;
        private FixedNavigationUI _navui;

        public SystemConfigurationManager(FixedNavigationUI navui, MouseActivityMonitor mouseActivityMonitor)
        {
            _mouseActivityMonitor = mouseActivityMonitor;
            _navui = navui;
        }

        public void ApplySettings(SystemConfigurationSettings settings)
        {
            _mouseActivityMonitor.InactiveSeconds = settings.AutoHideTimeout;
            // Fading is enabled only when at least one bar auto-hides.
            _navui.FadeOnInactivity = (settings.AutoHideTopMenu || settings.AutoHideBottomMenu);
            // When neither bar auto-hides, BarToFade keeps its previous value and only
            // FadeOnInactivity is turned off.
            if (settings.AutoHideTopMenu && settings.AutoHideBottomMenu) _mouseActivityMonitor.BarToFade = NavigationBarType.Both;
            else if (settings.AutoHideTopMenu) _mouseActivityMonitor.BarToFade = NavigationBarType.Top;
            else if (settings.AutoHideBottomMenu) _mouseActivityMonitor.BarToFade = NavigationBarType.Bottom;
        }
    }
}
