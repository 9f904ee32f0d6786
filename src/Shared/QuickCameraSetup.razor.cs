/*
 * Settings panel that renders only a heading and hooks into a host's bottom button bar. After each
 * render it asks the host, through SetupBottomButtonsCallback, to show Save and Exit buttons. The
 * host routes clicks back through BottomButtonClicked, where only Exit is acted on, by calling
 * ExitRequestCallback when one is set.
 */
using static SafeGuardWebApp.BaseRemoteCalls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SafeGuard.Core.Utilities.Logging;


namespace SafeGuardWebApp.Shared
{
    public class QuickCameraSetup : ComponentBase, ISettingsUIComponent
    {
        [Inject]
        private ILogger Logger { get; set; }

        [Inject] 
        private RemoteCalls SGRemoteCalls { get; set; }

        [Parameter]
        public ConnectionInformation Connection { get; set; }
        [Parameter]
        public Action<List<string>> SetupBottomButtonsCallback { get; set; }

        [Parameter]
        public Func<Task> ExitRequestAsyncCallback { get; set; }

        [Parameter]
        public Action ExitRequestCallback { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>QuickCameraSetup</h3>");
        }

        public async Task BottomButtonClicked(string name)
        {
            // Any other name, including Save, does nothing.
            if (name == "Exit")
            {
                if (ExitRequestCallback != null)
                {
                    ExitRequestCallback();
                }
            }
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // Runs after every render, not just the first, and needs the callback parameter to
            // have been supplied.
            SetupBottomButtonsCallback.Invoke(new() { "Save", "Exit" });
        }
    }
}
