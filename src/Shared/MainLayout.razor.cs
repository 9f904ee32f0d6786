/*
 * Hosts the page layout and, on its first render, loads the application settings and applies them,
 * falling back to default settings when none come back. It then switches remote calls to HTTPS or
 * not based on the settings, subscribes to inactivity events and sets the title bar text from the
 * reported app version. Mouse movement and the inactivity event together drive a fade state kept
 * under the key "main". Inactivity fades the navigation bar and shifts the content up by the title
 * bar height, while movement unfades the bar. The resulting shift is held in _top_offset, and a
 * re-render is requested after each change.
 */
namespace SafeGuardWebApp.Shared
{
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Components;
    using NavigationUI;
    using SafeGuard.Core.Utilities.Logging;

    public partial class MainLayout : LayoutComponentBase
    {
        [Inject]
        ILogger Logger { get; set; }
        [Inject]
        SystemConfigurationManager SGConfigManager { get; set; }
        [Inject]
        ISafeGuardConfiguration SGConfig { get; set; }
        [Inject]
        RemoteCalls SGRemote { get; set; }
        [Inject]
        MouseActivityMonitor MouseActivity { get; set; }
        [Inject]
        JavascriptHelper JSHelper { get; set; }
        [Inject]
        NavigationUI.IMenuBuilder RootMenu { get; set; }


        [Inject]
        FixedNavigationUI FixedNav { get; set; }

        /// <summary>
        /// Vertical offset for the content; it stays 0 until the first fade or unfade changes it.
        /// </summary>
        private int _top_offset = 0;
        /// <summary>
        /// Offset used once the bar is unfaded, so after an unfade the offset becomes -15 rather
        /// than returning to 0.
        /// </summary>
        private int _top_trim = -15;

        protected override void OnInitialized()
        {
          
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
           
            // Setup runs once only; repeating it on later renders would attach the NoActivity
            // handler again each time.
            if (firstRender)
            {
                var content = await SGConfig.LoadAppSettings();

                // A null result is replaced by default settings, so ApplySettings and the
                // SecureNVRRequests read below always get an object.
                if (content == null)
                {
                    content = new SystemConfigurationSettings();
                }

                SGConfigManager.ApplySettings(content);

                SGRemote.UseHttps(content.SecureNVRRequests);

                MouseActivity.NoActivity += MouseActivity_NoActivity;

                FixedNav.SetTitleText("CALLENEX Digital v" + await JSHelper.GetCurrentPWAVerion());

                // Needed because the settings and title were changed after rendering, and Blazor
                // does not re-render for that on its own.
                this.StateHasChanged();
            }
        }

        private void SetupRootMenu()
        {
            RootMenu.BuildRoot(FixedNav);
        }

        /// <summary>
        /// Both branches unfade only when the last "main" state is not already UnFade, so repeated
        /// moves make no further JS calls; the only difference is that pages which fade also report
        /// activity to the monitor.
        /// </summary>
        private async void MouseMoved()
        {
            if (FixedNav.ShouldCurrentPageFadeOnInactivity())
            {
                MouseActivity.RegisterActivity();

                if (MouseActivity.LastFadeState("main") != FadeType.UnFade)
                {
                    await JSHelper.NavigationBarFade(MouseActivity.BarToFade, FadeType.UnFade);
                    MouseActivity.SetLastFadeState("main", FadeType.UnFade);
                    _top_offset = _top_trim;
                    this.StateHasChanged();
                }
            }
            else
            {
                if (MouseActivity.LastFadeState("main") != FadeType.UnFade)
                {
                    await JSHelper.NavigationBarFade(MouseActivity.BarToFade, FadeType.UnFade);
                    MouseActivity.SetLastFadeState("main", FadeType.UnFade);
                    _top_offset = _top_trim;
                    this.StateHasChanged();
                }
            }
        }

        public async void MouseActivity_NoActivity(object? sender, EventArgs e)
        {   
            if (FixedNav.ShouldCurrentPageFadeOnInactivity())
            {
                await JSHelper.NavigationBarFade(MouseActivity.BarToFade, FadeType.Fade);
                MouseActivity.SetLastFadeState("main", FadeType.Fade);
                // The offset becomes the negative title bar height, for example a height of 40
                // gives -40.
                _top_offset = FixedNav.GetTitleBarHeight() * -1;
                this.StateHasChanged();
            }
        }
    }
}
