/*
 * Shows the settings page for one site: the user picks a setting from a dropdown, and the matching
 * panel is rendered below it. After the first render, the site is loaded by the route's SiteID and
 * the RemoteCallsUI child is connected to it; if no site is found, the page goes to the site list.
 * Each panel receives the connection and two callbacks: one builds the bottom navigation bar and
 * forwards its clicks back to that panel, the other leaves for the multi-camera view. The render
 * tree is built by hand, so child references exist only after a render has captured them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NavigationUI;
using static NavigationUI.FixedNavigationUI;
using Newtonsoft.Json.Linq;
using SafeGuard.Core.Utilities.Logging;
using SafeGuardWebApp.Shared;
using System.Net.Http;

namespace SafeGuardWebApp.Pages
{
    /// <summary>
    /// The {siteid} segment binds to the SiteID parameter.
    /// </summary>
    [Route("/settings/{siteid}")]
    public class Settings : ComponentBase
    {
        // injected variables
        [Inject]
        FixedNavigationUI NavUI { get; set; }

        [Inject]
        SafeGuard.Core.Utilities.Logging.ILogger Logger { get; set; }

        [Inject]
        ISafeGuardConfiguration SGConfig { get; set; }

        [Inject]
        PageManager SGPageManager { get; set; }

        [Parameter]
        public String SiteID { get; set; }

        // local settings
        string TEXT_SETTING_CHOOSE = "Choose...";
        /// <summary>
        /// This order is the dropdown order, and each entry must equal one of the constants that
        /// BuildRenderTree compares against, or choosing it shows no panel.
        /// </summary>
        List<String> _settings = new List<string>() { SETTING_OPTION_USERMNAGER, SETTING_OPTION_QUICKCAM, SETTING_OPTION_RESTART, SETTING_OPTION_CAMMANAGE};
        /// <summary>
        /// Stays empty until the user picks an entry, so on first load no panel is rendered.
        /// </summary>
        string _selected_setting = string.Empty;
        String _sitename = "waiting...";
        // local variables
        private RemoteCallsUI _remote_callsUI;
        const string SETTING_OPTION_USERMNAGER = "User Manager";
        const string SETTING_OPTION_QUICKCAM = "Quick Camera Setup";
        const string SETTING_OPTION_RESTART = "Restart Option";
        const string SETTING_OPTION_CAMMANAGE = "Camera Management";
        /// <summary>
        /// Null until OnAfterRenderAsync finds the site, so a panel chosen before that receives a
        /// null Connection.
        /// </summary>
        BaseRemoteCalls.ConnectionInformation? _connection;
        /// <summary>
        /// Filled by the reference capture of whichever panel component was last rendered;
        /// _SetupBottomButtons sends bottom-bar clicks to it.
        /// </summary>
        ISettingsUIComponent? _ref_current_component;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // site title
            builder.OpenElement(0, "h2");
            builder.AddContent(1, _sitename);
            builder.CloseElement();
            builder.AddMarkupContent(2, "\r\n<br>\r\n");

            // setting selection
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "input-group mb-3");
            builder.AddMarkupContent(5, "<button class=\"btn btn-outline-secondary dropdown-toggle\" type=\"button\" data-bs-toggle=\"dropdown\" aria-expanded=\"false\">Select Setting</button>\r\n    ");
            builder.OpenElement(6, "ul");
            builder.AddAttribute(7, "class", "dropdown-menu");
            foreach (var setting in _settings)
            {
                // Each lambda captures its own option, so every item passes its own name when
                // clicked.
                var option = setting;
                builder.OpenElement(8, "li");
                builder.OpenElement(9, "a");
                builder.AddAttribute(10, "class", "dropdown-item");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (e) => _SelectedSettingChanged(e, option)));
                builder.AddContent(12, option);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n    ");
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "readonly");
            builder.AddAttribute(16, "type", "text");
            builder.AddAttribute(17, "class", "form-control");
            builder.AddAttribute(18, "aria-label", "Text input with dropdown button");
            builder.AddAttribute(19, "value", _selected_setting);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n");

            // remote calls
            builder.OpenComponent<RemoteCallsUI>(21);
            // The reference is filled only after this render, which is why OnAfterRenderAsync, not
            // OnInitialized, calls Connect on it.
            builder.AddComponentReferenceCapture(22, (value) => _remote_callsUI = (RemoteCallsUI)value);
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\r\n");

            // selected setting panel
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "style", "max-width:800px");
            // At most one of these checks matches. Each panel has its own sequence numbers, so the
            // diff replaces the old panel instead of reusing it.
            if (_selected_setting == SETTING_OPTION_USERMNAGER)
            {
                builder.OpenComponent<UserManager>(26);
                builder.AddComponentParameter(27, "Connection", _connection);
                builder.AddComponentParameter(28, "SetupBottomButtonsCallback", new Action<List<String>>(_SetupBottomButtons));
                builder.AddComponentParameter(29, "ExitRequestCallback", new Action(_ExitRequest));
                builder.AddComponentReferenceCapture(30, (value) => _ref_current_component = (UserManager)value);
                builder.CloseComponent();
            }
            if (_selected_setting == SETTING_OPTION_QUICKCAM)
            {
                builder.OpenComponent<QuickCameraSetup>(31);
                builder.AddComponentParameter(32, "Connection", _connection);
                builder.AddComponentParameter(33, "SetupBottomButtonsCallback", new Action<List<String>>(_SetupBottomButtons));
                builder.AddComponentParameter(34, "ExitRequestCallback", new Action(_ExitRequest));
                builder.AddComponentReferenceCapture(35, (value) => _ref_current_component = (QuickCameraSetup)value);
                builder.CloseComponent();
            }
            // The restart option has no component and only echoes its name.
            if (_selected_setting == SETTING_OPTION_RESTART)
            {
                builder.OpenElement(36, "p");
                builder.AddContent(37, _selected_setting);
                builder.CloseElement();
            }
            if (_selected_setting == SETTING_OPTION_CAMMANAGE)
            {
                builder.OpenComponent<CameraManagement>(38);
                builder.AddComponentParameter(39, "Connection", _connection);
                builder.AddComponentParameter(40, "SetupBottomButtonsCallback", new Action<List<String>>(_SetupBottomButtons));
                builder.AddComponentParameter(41, "ExitRequestCallback", new Action(_ExitRequest));
                builder.AddComponentReferenceCapture(42, (value) => _ref_current_component = (CameraManagement)value);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n");
            builder.AddMarkupContent(44, "<p>&nbsp;</p>\r\n");
            builder.AddMarkupContent(45, "<p>&nbsp;</p>");
        }

        /// <summary>
        /// The mouse arguments are unused. Storing the name and calling StateHasChanged re-renders
        /// the page, which swaps the panel and updates the read-only input.
        /// </summary>
        void _SelectedSettingChanged(Microsoft.AspNetCore.Components.Web.MouseEventArgs e, String name)
        {
            _selected_setting = name;
            StateHasChanged();
        }

        /// <summary>
        /// Runs its work only on the first render, when the RemoteCallsUI reference has already
        /// been captured. An empty SiteID, or a lookup that returns null, leaves redirect true and
        /// sends the user to the site list.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                NavUI.NotifyPageRendering(SGPageManager.PageName(PageManager.AppPages.Settings));
                bool redirect = true;
                if (String.IsNullOrEmpty(SiteID) == false)
                {
                    _connection = await SGConfig.LoadSiteById(SiteID);
                    if (_connection != null)
                    {
                        redirect = false;
                        // found a site match!
                        _sitename = _connection.SiteName;
                        // StateHasChanged follows the connect so the site name replaces
                        // "waiting..." and the panels receive the loaded connection.
                        await _remote_callsUI.Connect(_connection, null, true);
                        StateHasChanged();
                    }                    
                }
                // nothing found...
                if (redirect)
                {
                    SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                }
            }
        }
        /// <summary>
        /// Panels call this with their button labels. The bar is cleared first in every case. If no
        /// panel reference has been captured, or the list is empty, the bar stays empty. Each
        /// button's handler reads _ref_current_component when clicked, not when created, and passes
        /// its label to that panel's BottomButtonClicked.
        /// </summary>
        void _SetupBottomButtons(List<String> bottom_buttons)
        {
            NavUI.ClearBottomBar();
            List<FixedNavigationSelectionButton> fixed_nav_btns = new List<FixedNavigationSelectionButton>();
            if (_ref_current_component != null)
            {
                foreach (var btn in bottom_buttons)
                {
                    fixed_nav_btns.Add(NavUI.CreateButton(btn, async (text) =>
                    {
                        // do settings stuff
                        await _ref_current_component?.BottomButtonClicked(text);
                    }));
                }
                // did we setup any buttons?
                if (bottom_buttons.Count > 0)
                {
                    NavUI.UpdateBottomBar(SGPageManager.PageName(PageManager.AppPages.Settings), fixed_nav_btns.ToArray());
                }
            }
        }        

        void _ExitRequest()
        {
            // Passes the site ID as the navigation argument. This dereferences _connection, so it
            // needs a site that has already loaded.
            SGPageManager.NavigateTo(PageManager.AppPages.MultiCameraView, new string[] { _connection.ID });
        }
    }
}
