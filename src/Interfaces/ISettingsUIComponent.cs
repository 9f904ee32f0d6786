using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp
{
    // The interface referred to in AppSettings.razor that defines what methods the dynamically added razor components must implement
    public interface ISettingsUIComponent
    {
        /// <summary>
        /// Null when the component is not tied to a site.
        /// </summary>
        ConnectionInformation? Connection { get; set; }
        // An 'a in' delegate for the bottom buttons, this is ready when needed ( and before the components are rendered )
        abstract Action<List<string>>? SetupBottomButtonsCallback { get; set; }
        // Handles the bottom button clicks, we assume all parent elements implement this in some way
        abstract Task BottomButtonClicked(string name);
        /// <summary>
        /// Both an async and a plain exit callback exist, so a component can use whichever suits
        /// its exit path.
        /// </summary>
        public Func<Task>? ExitRequestAsyncCallback { get; set; }
        public Action? ExitRequestCallback { get; set; }
    }
}
