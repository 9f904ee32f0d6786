/*
 * Renders the saved connections as a Blazor page, grouped into accordion sections, with a find box
 * and optional live status ("vitals") badges. On the first render, OnAfterRenderAsync sets up the
 * bottom bar, loads the sites, the cached vitals and the group assignments, and restores the last
 * find text. When vitals are enabled it then starts a timer. Each timer tick checks single
 * connections in batches through the cache or the web API. It then derives summary entries for
 * multi-site connections, writes everything into _vitals and re-renders. The expanded group and
 * the find text are kept in CacheStorage for 15 minutes, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using SGAzure.WebAPI;
using Newtonsoft.Json;
using NavigationUI;
using SafeGuardWebApp.Models;
using SafeGuardWebApp.Shared;
using static SafeGuardWebApp.Shared.GroupSelector;

namespace SafeGuardWebApp.Pages
{
    /// <summary>
    /// Implements IDisposable so the framework's call to Dispose when the page is removed stops the
    /// vitals timer.
    /// </summary>
    [Route("/sitelist")]
    public class SiteList : ComponentBase, IDisposable
    {
        [Inject]
        private ILocalStorage LocalStorage { get; set; }
        [Inject]
        private ISectionableCache CacheStorage { get; set; }
        [Inject]
        IDialogHelper Dialog { get; set; }
        [Inject]
        ILogger Logger { get; set; }
        [Inject]
        private JavascriptHelper JSHelper { get; set; }
        [Inject]
        private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject]
        PageManager SGPageManager { get; set; }
        [Inject]
        private FixedNavigationUI NavUI { get; set; }


        /// <summary>
        /// One cache section holds both the expanded-group key and the last-find key; GetSiteData
        /// also reads the group definitions under this name.
        /// </summary>
        const string SECTION_CONFIG_GROUP = "site_groups";
        const string KEY_CACHE_EXPANDEDGHROUP = "last_expanded_group";
        const string KEY_LAST_FIND_CRITERIA = "last_find";

        /// <summary>
        /// Filled once on first render and then only read; the find results are a filtered copy
        /// rebuilt on every keystroke.
        /// </summary>
        List<BaseRemoteCalls.ConnectionInformation> _connections = new List<BaseRemoteCalls.ConnectionInformation>();
        List<BaseRemoteCalls.ConnectionInformation> _connections_find_results = new List<BaseRemoteCalls.ConnectionInformation>();
        /// <summary>
        /// Keyed by connection ID; holds direct results for single connections and derived "MULTI"
        /// summaries for connections with Sites.
        /// </summary>
        Dictionary<string, VitalsResponse> _vitals = new Dictionary<string, VitalsResponse>();

        /// <summary>
        /// Maps each group to the IDs of the connections in it; the keys are the GroupItem
        /// instances returned by GetSiteData plus one default group.
        /// </summary>
        Dictionary<SafeGuardWebApp.Shared.GroupSelector.GroupItem, List<string>> _groups = new Dictionary<SafeGuardWebApp.Shared.GroupSelector.GroupItem, List<string>>();
        /// <summary>
        /// ID of the group whose accordion section is open; it is restored from cache in
        /// _GetGroups.
        /// </summary>
        string _show_group = string.Empty;
        string _find_keyword = string.Empty;

        System.Threading.Timer? _timer;
        /// <summary>
        /// Busy flag flipped with Interlocked (0 idle, 1 running), so a timer tick that fires while
        /// the previous one is still awaiting is skipped.
        /// </summary>
        int _is_busy = 0;
        /// <summary>
        /// Set by Dispose so OnAfterRenderAsync does not create a timer if the page was removed
        /// while sites were still loading.
        /// </summary>
        bool _disposed = false;

        /// <summary>
        /// Captured through a component reference at the end of BuildRenderTree; it is null before
        /// the first render completes.
        /// </summary>
        private DialogContentPending? dialog_pending;

        /// <summary>
        /// The sequence numbers are fixed per element so the diff algorithm can match elements
        /// between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");
            builder.AddAttribute(2, "style", "max-width:600px;margin: 0px auto;");
            // The find box appears only when there are more than five connections; for example, 6
            // connections show it and 5 show an empty paragraph instead.
            if (_connections.Count > 5)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "input-group mb-3");
                builder.AddMarkupContent(5, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">Find</span>");
                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "type", "text");
                builder.AddAttribute(8, "class", "form-control");
                builder.AddAttribute(9, "aria-label", "Sizing example input");
                builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFindChange));
                builder.AddAttribute(11, "value", _find_keyword);
                builder.AddAttribute(12, "aria-describedby", "inputGroup-sizing-default");
                builder.CloseElement();
                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "class", "btn btn-outline-secondary");
                builder.AddAttribute(16, "type", "button");
                builder.AddAttribute(17, "id", "button-addon2");
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClrClicked));
                builder.AddContent(19, "Clr");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(20, "<p></p>");
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "accordion");
            builder.AddAttribute(23, "id", "accordionExample");

            // Matches get their own section, open by default, placed before the groups.
            if (_connections_find_results != null && _connections_find_results.Count > 0)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "accordion-item");
                builder.AddMarkupContent(26, "<h2 class=\"accordion-header\"><button class=\"accordion-button\" type=\"button\" data-bs-toggle=\"collapse\" data-bs-target=\"#findresults\" aria-expanded=\"true\" aria-controls=\"findresults\"><strong>Find Results</strong></button></h2>");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "id", "findresults");
                builder.AddAttribute(29, "class", "accordion-collapse collapse show");
                builder.AddAttribute(30, "data-bs-parent", "#accordionExample");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "accordion-body");

                foreach (var connection in _connections_find_results)
                {
                    _AddConnectionDisplay(builder, 33, connection);
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // A keyword with no matches shows the notice instead of the find section.
            if (!string.IsNullOrEmpty(_find_keyword) && (_connections_find_results == null || _connections_find_results.Count == 0))
            {
                builder.AddMarkupContent(39, "<p><strong>No Matches</strong></p>");
            }

            foreach (var group in _groups)
            {
                bool has_find_results = _connections_find_results != null && _connections_find_results.Count > 0;
                // The first 8 characters of the group ID serve as the element ID linking button
                // and panel, so group IDs must be at least 8 characters long; "default-group"
                // becomes "default-".
                string short_id = group.Key.ID.Substring(0, 8);

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "accordion-item");
                builder.OpenElement(42, "h2");
                builder.AddAttribute(43, "class", "accordion-header");
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _AccordianButtonClicked(group); }));
                // A group is drawn expanded only when it is the remembered group and there are no
                // find results; otherwise the find section takes the open state. This is the same
                // rule as _ShowGroup.
                builder.AddAttribute(46, "class", "accordion-button " + (_show_group != group.Key.ID ? "collapsed" : has_find_results ? "collapsed" : ""));
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "data-bs-toggle", "collapse");
                builder.AddAttribute(49, "data-bs-target", "#" + short_id);
                builder.AddAttribute(50, "aria-expanded", _show_group == group.Key.ID ? has_find_results ? "false" : "true" : "false");
                builder.AddAttribute(51, "aria-controls", short_id);
                builder.OpenElement(52, "strong");
                builder.AddContent(53, group.Key.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "id", short_id);
                builder.AddAttribute(57, "class", "accordion-collapse collapse " + (_show_group == group.Key.ID ? has_find_results ? "" : "show" : ""));
                builder.AddAttribute(58, "data-bs-parent", "#accordionExample");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "accordion-body");

                // Walking _connections rather than the group's ID list keeps connections in load
                // order inside each group.
                foreach (var connection in _connections)
                {
                    if (group.Value.Contains(connection.ID))
                    {
                        _AddConnectionDisplay(builder, 61, connection);
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(68, "<div><p>&nbsp;</p><p>&nbsp;</p></div>");

            // Rendered last so the reference exists by the time OnAfterRenderAsync shows the
            // loading dialog.
            builder.OpenComponent<DialogContentPending>(69);
            builder.AddComponentReferenceCapture(70, value => { dialog_pending = (DialogContentPending)value; });
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence through sequence+5; the callers pass 33 and 61, so the blocks 33–38 and
        /// 61–66 stay clear of the other sequence numbers.
        /// </summary>
        private void _AddConnectionDisplay(RenderTreeBuilder builder, int sequence, BaseRemoteCalls.ConnectionInformation connection)
        {
            builder.OpenComponent<SiteListConnectionDisplay>(sequence);
            builder.AddComponentParameter(sequence + 1, "Connection", connection);
            // The badge is shown only once vitals exist for this connection ID.
            builder.AddComponentParameter(sequence + 2, "Show", !string.IsNullOrEmpty(connection.ID) && _vitals.ContainsKey(connection.ID));
            builder.AddComponentParameter(sequence + 3, "Vitals", _vitals.ContainsKey(connection.ID) ? _vitals[connection.ID] : null);
            // The lambdas capture the connection, so the string passed by the child component is
            // ignored and the captured ID is used instead.
            builder.AddComponentParameter(sequence + 4, "OnConnectClicked", EventCallback.Factory.Create<string>(this, () => { ConnectClicked(connection.ID); }));
            builder.AddComponentParameter(sequence + 5, "OnEditClicked", EventCallback.Factory.Create<string>(this, () => { EditClicked(connection.ID); }));
            builder.CloseComponent();
        }

        /// <summary>
        /// True only for the remembered group, and only while no find results are listed.
        /// </summary>
        private bool _ShowGroup(GroupItem group)
        {
            bool show = _show_group == group.ID;
            if(show)
            {
                show = _connections_find_results == null || _connections_find_results.Count == 0;
            }

            return show;
        }

        /// <summary>
        /// Clears the stored find text too, so returning to the page within 15 minutes does not
        /// restore the old search.
        /// </summary>
        private void OnClrClicked()
        {
            _connections_find_results.Clear();
            CacheStorage.Write(SECTION_CONFIG_GROUP, KEY_LAST_FIND_CRITERIA, string.Empty, TimeSpan.FromMinutes(15));
            _find_keyword = string.Empty;
        }

        /// <summary>
        /// Matches case-insensitively on SiteName by lowercasing both sides; for example, "main"
        /// matches "Main Office". It is also called on first render to replay the cached keyword. A
        /// null value takes the empty branch but leaves _find_keyword null.
        /// </summary>
        private void OnFindChange(ChangeEventArgs e)
        {
            string text = (string)e.Value;

            if(!string.IsNullOrEmpty(text))
            {
                _connections_find_results = _connections.Where(c => c.SiteName.ToLower().Contains(text.ToLower())).ToList();
                CacheStorage.Write(SECTION_CONFIG_GROUP, KEY_LAST_FIND_CRITERIA, text, TimeSpan.FromMinutes(15));
            }
            else
            {
                _connections_find_results.Clear();
                CacheStorage.Write(SECTION_CONFIG_GROUP, KEY_LAST_FIND_CRITERIA, string.Empty, TimeSpan.FromMinutes(15));
            }

            _find_keyword = text;
        }

        /// <summary>
        /// Bootstrap toggles the panel visually through data-bs-toggle; storing the ID here keeps
        /// the same panel open across re-renders and for 15 minutes of revisits.
        /// </summary>
        private void _AccordianButtonClicked(KeyValuePair<GroupItem, List<string>> group)
        {
            _show_group = group.Key.ID;
            CacheStorage.Write(SECTION_CONFIG_GROUP, KEY_CACHE_EXPANDEDGHROUP, _show_group, TimeSpan.FromMinutes(15));
        }



        /// <summary>
        /// Parses with invariant culture; "10.24" passes (10.24 ≥ 10.237), "10.2" fails, and an
        /// unparseable or null version returns false.
        /// </summary>
        private bool _IsDirectWebAccessVersion(string version)
        {
            double minimum = 10.237;
            return double.TryParse(version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double version_number) && version_number >= minimum;
        }

        /// <summary>
        /// The site ID is URL-encoded because it travels as a page parameter.
        /// </summary>
        private void EditClicked(string siteid)
        {
            SGPageManager.NavigateTo(PageManager.AppPages.AddEditSite, WebUtility.UrlEncode(siteid));
        }

        /// <summary>
        /// Remote logging is configured before navigating. The site is reloaded so its start camera
        /// can be added as a second parameter: with StartCameraID 2 the parameters are [siteid,
        /// "2"], and with -1 only the ID is passed.
        /// </summary>
        private async void ConnectClicked(string siteid)
        {
            await _SetupRemoteLogging();

            List<string> query_strings = new List<string>() { siteid };
            BaseRemoteCalls.ConnectionInformation? site = await SGConfig.LoadSiteById(siteid);
            if (site != null)
            {
                if (site.StartCameraID > -1) query_strings.Add(site.StartCameraID.ToString());
            }

            SGPageManager.NavigateTo(PageManager.AppPages.MultiCameraView, query_strings.ToArray());

        }


        /// <summary>
        /// All setup happens once; later renders do nothing here.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {

                // Sets up the bottom bar with an "Add Connection" button and a "vitals" button
                // whose text _UpdateUIVitals later replaces.
                NavUI.NotifyPageRendering("sitelist", false);

                FixedNavigationUI.UpdateNavigationBottomBarEventArgs argsbottom = new FixedNavigationUI.UpdateNavigationBottomBarEventArgs();
                FixedNavigationUI.FixedNavigationSelectionButton button = new FixedNavigationUI.FixedNavigationSelectionButton("Add Connection", null, null, null, true);
                button.ClosesDialog = false;
                button.ButtonVariant = "success";
                button.Callback = new Action<string>(text =>
                {
                    SGPageManager.NavigateTo(PageManager.AppPages.AddEditSite);
                });
                argsbottom.SelectionButtons.Add(button);

                button = new FixedNavigationUI.FixedNavigationSelectionButton("Waiting...", null, null, null, true);
                // This ID is how _UpdateUIVitals finds the button again.
                button.ID = "vitals";
                button.ClosesDialog = false;
                button.ButtonVariant = "secondary";
                button.Callback = new Action<string>(text =>
                {

                });
                argsbottom.SelectionButtons.Add(button);

                NavUI.UpdateBottomBar("sitelist", argsbottom);

                SystemConfigurationSettings settings = await SGConfig.LoadAppSettings();
                // With RememberLogin on, the stashed user ID is restored before loading sites and
                // before anything reads GetUserID.
                if(settings.RememberLogin)
                    await SGConfig.UnStashUserID();

                // The dialog reference is non-null here because BuildRenderTree captured it during
                // the first render.
                await Dialog.ShowActionPending("~Loading Sites...", dialog_pending!.Content);
                List<BaseRemoteCalls.ConnectionInformation> sites = await SGConfig.LoadSites();


                // Settings are read again after the sites load, and this copy drives the vitals
                // decisions below.
                settings = await SGConfig.LoadAppSettings();
                if (sites.Count > 0)
                {
                    _connections.AddRange(sites);

                    if(settings.ShowConnectionVitals)
                    {
                        // Cached vitals are stored per user ID and filtered to sites that still
                        // exist, so deleted connections do not count in the totals.
                        var cached = await LocalStorage.Read <Dictionary<string, VitalsResponse>>(SGConfig.GetUserID(), new Dictionary<string, VitalsResponse>());
                        if (cached != null)
                            _vitals = cached.Where(v => sites.Any(s => s.ID == v.Key)).ToDictionary(v => v.Key, v => v.Value);
                    }

                    await _GetGroups(_connections);

                    _find_keyword = CacheStorage.Read(SECTION_CONFIG_GROUP, KEY_LAST_FIND_CRITERIA, string.Empty);
                    // Replays the stored keyword so the find results are rebuilt against the
                    // freshly loaded connections.
                    OnFindChange(new ChangeEventArgs() { Value = _find_keyword });


                    //Ok to wait so animation can play
                    await Task.Delay(200);
                    await Dialog.CloseActionPending();
                    Logger?.Write(Loglevel.Trace, "SiteList", "OnAfterRenderAsync", "ClosingActionPending");
                    // Needed because the state changed in OnAfterRenderAsync, which does not
                    // re-render by itself.
                    StateHasChanged();
                }
                else
                {
                    await Task.Delay(200);
                    await Dialog.CloseActionPending();
                    Logger?.Write(Loglevel.Trace, "SiteList", "OnAfterRenderAsync", "ClosingActionPending");
                }

                // First tick after 1 second, then every minute. With vitals disabled, any leftover
                // entries are cleared instead.
                if(settings.ShowConnectionVitals && !_disposed)
                {
                    _timer = new System.Threading.Timer(_timer_cb);
                    _timer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
                }
                else
                {
                    _vitals.Clear();
                }
            }
        }


        /// <summary>
        /// Builds _groups from the saved group definitions and the per-user map of connection ID to
        /// group. A connection with no entry, or whose group is no longer defined, goes to the
        /// default group. The Remove call changes only the local dictionary; nothing here saves it
        /// back.
        /// </summary>
        private async Task _GetGroups(List<BaseRemoteCalls.ConnectionInformation> connections)
        {
            List<GroupItem> group_items = await SGConfig.GetSiteData<List<GroupItem>>(SECTION_CONFIG_GROUP, SitedDataEnumeration.SiteGroups, new List<GroupItem>());
            _groups.Clear();

            GroupItem default_group = new GroupItem();
            default_group.ID = "default-group";
            default_group.Name = "Connections";
            // The default group's ID is the fallback when no expanded group is cached.
            _show_group = CacheStorage.Read(SECTION_CONFIG_GROUP, KEY_CACHE_EXPANDEDGHROUP, default_group.ID);
            _groups[default_group] = new List<string>();

            Dictionary<string, GroupItem> connection_groups = await SGConfig.GetSiteData<Dictionary<string, GroupItem>>(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem>());
            foreach (var connection in connections)
            {
                GroupItem? connection_group = connection_groups.ContainsKey(connection.ID) ? connection_groups[connection.ID] : null;
                if (connection_group != null)
                {
                    // Looking up by ID and using the instance from group_items keeps one
                    // dictionary key per defined group.
                    GroupItem? existing_group = group_items.FirstOrDefault(g => g.ID == connection_group.ID);
                    if (existing_group == null)
                    {
                        connection_groups.Remove(connection.ID);
                        _groups[default_group].Add(connection.ID);
                    }
                    else
                    {
                        if (!_groups.ContainsKey(existing_group))
                        {
                            _groups[existing_group] = new List<string>();
                        }
                        _groups[existing_group].Add(connection.ID);
                    }
                }
                else
                {
                    _groups[default_group].Add(connection.ID);
                }
            }
        }

        /// <summary>
        /// Runs on the timer and may overlap the previous tick. CompareExchange sets the flag only
        /// when it is 0, so an overlapping tick returns at once, and finally resets the flag even
        /// after an error.
        /// </summary>
        private async void _timer_cb(object? state)
        {
            if (Interlocked.CompareExchange(ref _is_busy, 1, 0) == 0)
            {
                try
                {
                    Logger.Write(Loglevel.Trace, "SiteList", "_timer_cb", "Checking vitals");


                    List<BasicConnection> connections_to_check = new List<BasicConnection>();

                    foreach(var connection in _connections)
                    {
                        // Only connections without a Sites list are queried directly; their Host
                        // is sent as the serial number and the credentials are encrypted through
                        // the JavaScript helper.
                        if (connection.Sites == null || connection.Sites.Count == 0)
                        {
                            BasicConnection basic_connection = new BasicConnection();
                            basic_connection.ConnectionID = connection.ID;
                            basic_connection.SerialNumber = connection.Host;
                            basic_connection.encUser = await JSHelper.EncryptAsync(connection.Username);
                            basic_connection.encPass = await JSHelper.EncryptAsync(connection.Password);
                            basic_connection.Port = connection.Port;
                            // Skips a second request for a connection ID already queued.
                            BasicConnection? check = connections_to_check.FirstOrDefault(c => c.ConnectionID == basic_connection.ConnectionID);
                            if (check == null)
                            {
                                connections_to_check.Add(basic_connection);
                            }
                        }
                    }

                    // The queued connections go to ListHelpers.Split with 5, and each resulting
                    // list is checked in turn, updating the UI after each one.
                    List<List<BasicConnection>>? spilt = ListHelpers.Split<BasicConnection>(connections_to_check, 5);
                    bool save_locally = false;
                    foreach (var set in spilt)
                    {
                        (List<VitalsResponse> result, bool UpdateCache) = await _CheckVitals(set);
                        _UpdateUIVitals(result);
                        if (UpdateCache)
                            save_locally = true;
                    }


                    // Runs after the single-connection results are in _vitals, because the
                    // multi-site summary is derived from them.
                    List<VitalsResponse> multi_site_result = _CheckMulitSiteVitals(_connections, _vitals);

                    if(multi_site_result.Count > 0)
                    {
                        _UpdateUIVitals(multi_site_result);
                    }


                    // Local storage is rewritten only when at least one batch got fresh server
                    // responses; cache-only ticks skip the write.
                    if (save_locally)
                    {
                        Logger.Write(Loglevel.Trace,"CheckVitals", "SiteList", "_timer_cb", "Updating local storage with new reponses");
                        await LocalStorage.Write(SGConfig.GetUserID(), _vitals);
                    }

                    Logger.Write(Loglevel.Trace, "CheckVitals", "SiteList", "_timer_cb", "Finished Checking vitals");
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so the timer keeps firing.
                    Logger.Write(Loglevel.Info, "SiteList", "_timer_cb", e.Message);
                }
                finally
                {
                    _is_busy = 0;
                }
            }
         }

        /// <summary>
        /// For each connection with Sites, counts the listed IDs whose vitals are connectable and
        /// either gateway-available or at the direct-access version. For example, 3 sites with 2 OK
        /// give Connectable false, Version "0" and "3 Connections, 1 Not Ok". All OK gives Version
        /// "999.999", which passes _IsDirectWebAccessVersion.
        /// </summary>
        private List<VitalsResponse> _CheckMulitSiteVitals(List<BaseRemoteCalls.ConnectionInformation> connections, Dictionary<string, VitalsResponse> single_connection_vitals)
        {
            List<VitalsResponse> responses = new List<VitalsResponse>();

            foreach (var connection in connections)
            {
                if (connection.Sites != null && connection.Sites.Count > 0)
                {
                    int site_count = 0;
                    int ok_count = 0;

                    foreach (string site in connection.Sites)
                    {
                        site_count++;

                        if (single_connection_vitals.ContainsKey(site) && single_connection_vitals[site].Connectable)
                        {
                            if (single_connection_vitals[site].GatewayConnectionAvailable || _IsDirectWebAccessVersion(single_connection_vitals[site].Version))
                            {
                                ok_count++;
                            }
                        }
                    }

                    VitalsResponse v = new VitalsResponse();
                    v.ConnectionID = connection.ID;
                    v.SerialNumber = "MULTI";
                    v.GatewayConnectionAvailable = site_count == ok_count;
                    v.Connectable = site_count == ok_count;
                    v.Version = site_count == ok_count ? "999.999" : "0";
                    v.RequestErrorMessage = $"{site_count} Connections, {(site_count == ok_count ? "All Ok" : (site_count - ok_count) + " Not Ok")}";
                    responses.Add(v);
                }
            }



            return responses;
        }

        /// <summary>
        /// Null or empty input changes nothing and does not re-render.
        /// </summary>
        private void _UpdateUIVitals(List<VitalsResponse> response)
        {
            if (response != null && response.Count > 0)
            {

                foreach (var response_item in response)
                {
                    // Replaces any earlier entry for the same connection ID.
                    _vitals[response_item.ConnectionID] = response_item;

                    Logger?.Write(Loglevel.Trace, "SiteList", "_UpdateUIVitals", $"serialnumber:{response_item.SerialNumber}, connectable:{response_item.Connectable},gateway:{response_item.GatewayConnectionAvailable},isdirectversion{_IsDirectWebAccessVersion(response_item.Version)},green:{(response_item.GatewayConnectionAvailable || _IsDirectWebAccessVersion(response_item.Version))}");
                }

                FixedNavigationUI.FixedNavigationSelectionButton? button = NavUI.GetBottomBarButtons().SelectionButtons.FirstOrDefault(b => b.ID == "vitals");
                // The count covers all of _vitals, not just this batch; for example, 4 entries
                // with 3 connectable and valid logins read "3 Ok, 1 Not Ok".
                int good = _vitals.Where(v => v.Value.Connectable && !v.Value.InvalidLogin).Count();
                if (button != null)
                {
                    button.DisplayText = $"{good} Ok, {_vitals.Count - good} Not Ok";
                }


                StateHasChanged();
            } 
        }

        /// <summary>
        /// Serves connections from the 60-second "SiteList" cache and removes them from the
        /// caller's list. The rest are posted to the API whose URL comes from configuration. The
        /// returned list has cached responses first, then the server responses, and the flag is
        /// true only when the server returned something.
        /// </summary>
        private async Task<(List<VitalsResponse> results, bool UpdateCache)> _CheckVitals(List<BasicConnection> connections_to_check)
        {
            bool fresh_reponses_found = false;
            List<VitalsResponse> response = new List<VitalsResponse>();

            foreach(var connection in connections_to_check)
            {
                VitalsResponse? cached_response = CacheStorage.Read<VitalsResponse>("SiteList", connection.ConnectionID, null); //Hit the cache
                if(cached_response != null)
                {
                    response.Add(cached_response);
                }
            }

            //Remove any cached from checking
            foreach(var res in response)
            {
                int index = connections_to_check.FindIndex(c => c.ConnectionID == res.ConnectionID);
                if (index != -1)
                    connections_to_check.RemoveAt(index);
            }


            List<VitalsResponse> server_response = new List<VitalsResponse>();
            if(connections_to_check.Count > 0)
            {
                // With refresh=0 and the user ID added to the configured URL, one POST carries the
                // whole remaining batch.
                server_response = await SGAzure.WebAPI.Common.PostAsJsonAsync<List<BasicConnection>, List<VitalsResponse>>(await SGAzure.WebAPI.AzureConfiguration.GetOneConfigurationAsync("GET_NVR_VITALS_API", string.Empty) + $"&userid={SGConfig.GetUserID()}&refresh=0", connections_to_check);
            }


            if(server_response != null && server_response.Count > 0)
            {
                if(response != null)
                    response.AddRange(server_response);

                fresh_reponses_found = true;

                foreach(var r in  server_response)
                {
                    // Each fresh response is cached for 60 seconds, so a tick one minute later may
                    // still hit the cache.
                    CacheStorage.Write("SiteList", r.ConnectionID, r, TimeSpan.FromSeconds(60));
                }
            }

            return (response, fresh_reponses_found);
        }

        /// <summary>
        /// Setting _disposed first stops OnAfterRenderAsync from starting a timer later; an
        /// existing timer is halted and disposed.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if(_timer != null)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _timer.Dispose();
                System.GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Tags the remote logger with the user ID only while RemoteDebugging is on, then switches
        /// the setting off and saves it. The next call therefore reads false and clears the tag.
        /// </summary>
        private async Task _SetupRemoteLogging()
        {
            SystemConfigurationSettings settings = await SGConfig.LoadAppSettings();

            if(Logger is RemoteLogging)
                ((RemoteLogging)Logger).SetUser(settings.RemoteDebugging ? SGConfig.GetUserID() : string.Empty);

            if (settings.RemoteDebugging)
            {
                settings.RemoteDebugging = false;
                await SGConfig.SaveAppSettings(settings);
            }
        }

    }
}
