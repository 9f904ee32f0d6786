/*
 * Provides a Blazor page, built by hand through a RenderTreeBuilder, for adding a new site
 * connection or editing, deleting and copying an existing one. On first render it loads the site
 * named by the route's SiteID into a working copy, fills the string-backed form fields from it,
 * resolves its member sites and group, and registers bottom-bar buttons with the navigation UI.
 * Every bottom-bar button calls buttonclick, which branches on the button caption to validate and
 * save, confirm a delete, copy, or leave. The selector and dialog child components are captured by
 * reference during rendering, so they can only be used after the first render.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NavigationUI;
using SafeGuardWebApp.Shared;
using static SafeGuardWebApp.BaseRemoteCalls;
using static SafeGuardWebApp.Shared.GroupSelector;

namespace SafeGuardWebApp.Pages
{
    /// <summary>
    /// The siteid segment is optional; when it is absent or matches no stored site, the page runs
    /// in add mode.
    /// </summary>
    [Route("/addeditsite/{siteid?}")]
    public class AddEditSite : ComponentBase
    {
        #region CTLS
        /// <summary>
        /// These four references are filled by AddComponentReferenceCapture in BuildRenderTree and
        /// stay null until the first render completes, which is why later callers dereference them
        /// with the null-forgiving operator.
        /// </summary>
        private ConnectionSelector? _connection_selector;
        private GroupSelector? _group_selector;
        private DialogContent? _dialog_content_copysite;
        private DialogContentPending? dialog_pleasewait;
        #endregion

        #region PARAMETERS
        /// <summary>
        /// Bound from the route, and reset to empty in OnAfterRenderAsync when no stored site has
        /// this ID, which switches the title and the bottom-bar buttons to add mode.
        /// </summary>
        [Parameter]
        public string SiteID { get; set; }
        #endregion

        #region INJECTION
        [Inject]
        private PageManager PGManager { get; set; }
        [Inject]
        private IDialogHelper SGDialog { get; set; }
        [Inject]
        private ISafeGuardConfiguration SGConfig { get; set; }
        [Inject]
        private FixedNavigationUI NavUI { get; set; }
        #endregion

        #region PRIVATE PROPERTIES
        /// <summary>
        /// Passed in place of a user ID when _GetGroups reads the shared SiteGroups list.
        /// </summary>
        private string KEY_CONFIG_GROUP = "site_groups";
        /// <summary>
        /// The working copy that the form edits. When editing, it is replaced by a JSON round-trip
        /// clone of the loaded site, so form edits never reach the service's instance until
        /// SaveSite is called.
        /// </summary>
        private ConnectionInformation _connection = new ConnectionInformation();
        /// <summary>
        /// Changed to "Add New Site" in OnAfterRenderAsync whenever SiteID ends up empty.
        /// </summary>
        private string _title = "Edit Existing Site";
        /// <summary>
        /// The numeric settings are held as strings because the selects and the port text box bind
        /// strings. buttonclick converts them back to integers on Save.
        /// </summary>
        private string _cameras_per_row = "2";
        private string _image_quality = "3";
        private string _image_quality_singleview = "4";
        private string _port = "1000";
        /// <summary>
        /// True shows host, username, password and port. False shows the member-site list. It is
        /// flipped by CheckBoxChanged and set to false on load when the site has two or more
        /// members.
        /// </summary>
        private bool _connection_type_single = true;
        private string _original_site_name = string.Empty;
        /// <summary>
        /// Full member-site objects, kept only for display; _connection.Sites holds just their IDs,
        /// and that ID list is what gets saved.
        /// </summary>
        private List<ConnectionInformation> _multi_site_connections = new List<ConnectionInformation>();
        /// <summary>
        /// When null, the group box shows "None" and the Clear button is not rendered.
        /// </summary>
        private GroupItem? _group;
        /// <summary>
        /// Text of the copy dialog's name box, overwritten with a suggestion each time Copy is
        /// pressed.
        /// </summary>
        private string _site_copy_name_suggest = "Copy of";
        #endregion

        #region RENDERING
        /// <summary>
        /// Sequence numbers are fixed literals per call site so the renderer can match frames
        /// between renders. Each helper opens a region, so the helpers' own numbering, starting at
        /// 0, cannot collide with these.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");
            builder.AddAttribute(2, "style", "max-width:600px;margin: 0px auto;");
            builder.OpenElement(3, "h3");
            builder.AddContent(4, _title);
            builder.CloseElement();
            builder.AddMarkupContent(5, "<p></p>");

            _RenderTextInput(builder, 6, "Site Name", _connection.SiteName, value => _connection.SiteName = value);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "input-group mb-3");
            // The two checkboxes act like a radio pair. Each one's checked state is derived from
            // _connection_type_single, and clicking either sets the flag from its type index, 0 or
            // 1. A click on the already-checked box therefore re-renders it as still checked.
            _RenderConnectionTypeOption(builder, 9, "Single Connection", _connection_type_single, 0);
            _RenderConnectionTypeOption(builder, 10, "Multi-Connection", !_connection_type_single, 1);
            builder.CloseElement();

            // Only one branch's fields are rendered. Values entered in the hidden branch remain in
            // _connection, and Save decides which of them count.
            if (_connection_type_single)
            {
                _RenderTextInput(builder, 11, "Host", _connection.Host, value => _connection.Host = value);
                _RenderTextInput(builder, 12, "Username", _connection.Username, value => _connection.Username = value);
                _RenderTextInput(builder, 13, "Password", _connection.Password, value => _connection.Password = value);
                _RenderTextInput(builder, 14, "Port", _port, value => _port = value);
            }
            else
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "input-group mb-3");
                builder.OpenElement(17, "ul");
                builder.AddAttribute(18, "class", "list-group");
                // Shown only when the list is empty. The button below likewise switches its
                // caption between "Add Connection" and "Edit Connections" on the same count.
                if (_multi_site_connections.Count == 0)
                {
                    builder.AddMarkupContent(19, "<li class=\"list-group-item\">Nothing Selected</li>");
                }
                foreach (var site in _multi_site_connections)
                {
                    builder.OpenElement(20, "li");
                    builder.AddAttribute(21, "class", "list-group-item");
                    builder.AddContent(22, site.SiteName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "btn btn-outline-secondary");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "id", "button-addon1");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddConnectionsButtonClicked));
                builder.AddContent(28, _multi_site_connections.Count == 0 ? "Add Connection" : "Edit Connections");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "input-group mb-3");
            _RenderLabel(builder, 31, "Camera Per Row");
            // Offers options 1 to 6, while both image-quality selects below offer 1 to 10.
            _RenderNumberSelect(builder, 32, _cameras_per_row, () => _cameras_per_row, value => _cameras_per_row = value, 6);
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "input-group mb-3");
            _RenderLabel(builder, 35, "Image Quality");
            builder.AddMarkupContent(36, "<span class=\"input-group-text\" id=\"basic-addon3\" style=\"width:120px\">Multi-View</span>");
            _RenderNumberSelect(builder, 37, _image_quality, () => _image_quality, value => _image_quality = value, 10);
            builder.AddMarkupContent(38, "<span class=\"input-group-text\" id=\"basic-addon3\" style=\"width:120px\">Single-View</span>");
            _RenderNumberSelect(builder, 39, _image_quality_singleview, () => _image_quality_singleview, value => _image_quality_singleview = value, 10);
            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "input-group mb-3");
            _RenderLabel(builder, 42, "Group");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "text");
            builder.AddAttribute(45, "class", "form-control");
            builder.AddAttribute(46, "aria-label", "Sizing example input");
            builder.AddAttribute(47, "aria-describedby", "inputGroup-sizing-default");
            // The box has no change handler, so typing in it never alters _group; only the Clear
            // and Change buttons do.
            builder.AddAttribute(48, "value", _group == null ? "None" : _group.Name);
            builder.CloseElement();
            if (_group != null)
            {
                _RenderGroupButton(builder, 49, "Clear", _OnClearGroup);
            }
            _RenderGroupButton(builder, 50, "Change", _OnChangeGroup);
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(51, "<div><p>&nbsp;</p>\r\n    <p>&nbsp;</p></div>");

            // The selector and dialog components are rendered on every pass but stay hidden until
            // their Show methods are called. The captures keep the fields pointing at the live
            // instances.
            builder.OpenComponent<ConnectionSelector>(52);
            builder.AddComponentReferenceCapture(53, component => _connection_selector = (ConnectionSelector)component);
            builder.CloseComponent();

            builder.OpenComponent<GroupSelector>(54);
            // The group selector reports the user's choice back through this callback, not through
            // a return value of Show.
            builder.AddComponentParameter(55, "OnGroupSelected", EventCallback.Factory.Create<GroupItem>(this, _OnGroupSelected));
            builder.AddComponentReferenceCapture(56, component => _group_selector = (GroupSelector)component);
            builder.CloseComponent();

            builder.OpenComponent<DialogContent>(57);
            // The copy dialog's body is _RenderCopySiteContent. The captured DialogContent is
            // later handed to SGDialog.Show when Copy is pressed.
            builder.AddComponentParameter(58, "ChildContent", (RenderFragment)_RenderCopySiteContent);
            builder.AddComponentReferenceCapture(59, component => _dialog_content_copysite = (DialogContent)component);
            builder.CloseComponent();

            builder.OpenComponent<DialogContentPending>(60);
            builder.AddComponentReferenceCapture(61, component => dialog_pleasewait = (DialogContentPending)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the copy dialog body: a name box bound to _site_copy_name_suggest and a note to
        /// save pending edits first.
        /// </summary>
        private void _RenderCopySiteContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");
            _RenderLabel(builder, 2, "New Name");
            _RenderBoundInput(builder, 3, _site_copy_name_suggest, value => _site_copy_name_suggest = value);
            builder.AddMarkupContent(4, "<div><br>\r\n        <p>If any changes were made, save original site first.</p>\r\n        \r\n        <p>Copy will be added to your site list.</p></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Emits an input-group label span, 150px wide through the attributes from
        /// ConditionalAttributes.
        /// </summary>
        private void _RenderLabel(RenderTreeBuilder builder, int sequence, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "input-group-text");
            builder.AddAttribute(2, "id", "inputGroup-sizing-default");
            builder.AddMultipleAttributes(3, ConditionalAttributes());
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void _RenderBoundInput(RenderTreeBuilder builder, int sequence, string? value, Action<string?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "type", "text");
            builder.AddAttribute(2, "class", "form-control");
            builder.AddAttribute(3, "aria-label", "Sizing example input");
            builder.AddAttribute(4, "aria-describedby", "inputGroup-sizing-default");
            builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps a label and a bound text box in one input-group row.
        /// </summary>
        private void _RenderTextInput(RenderTreeBuilder builder, int sequence, string label, string? value, Action<string?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");
            _RenderLabel(builder, 2, label);
            _RenderBoundInput(builder, 3, value, setter);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws a read-only caption box beside a checkbox whose click reports its type index to
        /// CheckBoxChanged.
        /// </summary>
        private void _RenderConnectionTypeOption(RenderTreeBuilder builder, int sequence, string caption, bool selected, int type)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "readonly", true);
            builder.AddAttribute(2, "type", "text");
            builder.AddAttribute(3, "value", caption);
            builder.AddAttribute(4, "class", "form-control");
            builder.AddAttribute(5, "aria-label", "Text input with checkbox");
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "input-group-text");
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "checked", selected);
            // The lambda captures type, so both options share one handler and differ only by
            // index.
            builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => CheckBoxChanged(type)));
            builder.SetUpdatesAttributeName("checked");
            builder.AddAttribute(11, "class", "form-check-input mt-0");
            builder.AddAttribute(12, "type", "checkbox");
            builder.AddAttribute(13, "aria-label", "Checkbox for following text input");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void _RenderNumberSelect(RenderTreeBuilder builder, int sequence, string value, Expression<Func<string>> valueExpression, Action<string> setter, int maximum)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<InputSelect<string>>(0);
            builder.AddComponentParameter(1, "class", "form-control");
            builder.AddComponentParameter(2, nameof(InputSelect<string>.Value), value);
            builder.AddComponentParameter(3, nameof(InputSelect<string>.ValueExpression), valueExpression);
            builder.AddComponentParameter(4, nameof(InputSelect<string>.ValueChanged), EventCallback.Factory.Create<string>(this, setter));
            builder.AddComponentParameter(5, nameof(InputSelect<string>.ChildContent), (RenderFragment)(options =>
            {
                for (var option = 1; option <= maximum; option++)
                {
                    options.OpenElement(0, "option");
                    options.AddAttribute(1, "value", option);
                    options.AddContent(2, option);
                    options.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders an outline button whose click runs onClick through an EventCallback, so this
        /// page re-renders afterwards.
        /// </summary>
        private void _RenderGroupButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "btn btn-outline-secondary");
            builder.AddAttribute(2, "type", "button");
            builder.AddAttribute(3, "id", "button-addon2");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddContent(5, text);
            builder.CloseElement();
            builder.CloseRegion();
        }
        #endregion

        #region UI FUNCTIONS
        /// <summary>
        /// Loads every saved site and opens the connection selector with the current member IDs.
        /// The callback accepts a selection only when it holds two or more sites. A smaller
        /// selection shows an error and leaves the previous members untouched.
        /// </summary>
        private async void OnAddConnectionsButtonClicked()
        {
            var connections = await SGConfig.LoadSites();
            await _connection_selector!.Show(connections, _connection.Sites, true, null, async (connection, state) =>
            {
                if(connection.Count >= 2)
                {
                    // The full objects drive the list display, while the derived ID list on the
                    // next step is what Save persists.
                    _multi_site_connections = connection;

                    _connection.Sites = _multi_site_connections.Select(c => c.ID).ToList();

                    // The selector calls this as a plain delegate rather than an EventCallback on
                    // this page, so no re-render happens unless it is requested here.
                    StateHasChanged();
                }
                else
                {
                    await SGDialog.Show("Error", "Must select 2 or more connections");
                }
            });
        }

        /// <summary>
        /// Index 0 selects single-connection mode; any other value selects multi-connection mode.
        /// </summary>
        private void CheckBoxChanged(int type)
        {
            _connection_type_single = type == 0;
        }
        #endregion
        #region " CONDITIONAL ATTRIBUTES "
        /// <summary>
        /// Returns the extra attributes merged into every label by _RenderLabel.
        /// </summary>
        public Dictionary<string, object> ConditionalAttributes()
        {
            return new Dictionary<string, object>
            {
                { "style", "width:150px" }
            };
        }
        #endregion
        #region BLAZOR METHODS
        /// <summary>
        /// All setup runs once, after the first render. The page first renders with the defaults,
        /// then loads data, registers the bottom bar, and calls StateHasChanged so the loaded
        /// values appear.
        /// </summary>
        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                NavUI.NotifyPageRendering("addeditsite");

                // All buttons are collected into one message, sent to the navigation UI by
                // UpdateBottomBar near the end of this method.
                var nav_update_msg = new FixedNavigationUI.UpdateNavigationBottomBarEventArgs();
                var nav_button1 = new FixedNavigationUI.FixedNavigationSelectionButton("Save");
                nav_button1.ButtonVariant = "success";
                // Every bottom-bar button shares buttonclick, which tells them apart by their
                // caption.
                nav_button1.Callback = buttonclick;
                nav_button1.ClosesDialog = false;
                nav_update_msg.SelectionButtons.Add(nav_button1);

                nav_button1 = new FixedNavigationUI.FixedNavigationSelectionButton("Cancel");
                nav_button1.ButtonVariant = "success";
                nav_button1.Callback = buttonclick;
                nav_button1.ClosesDialog = false;
                nav_update_msg.SelectionButtons.Add(nav_button1);

                if (!string.IsNullOrEmpty(SiteID))
                {
                    var connection = await SGConfig.LoadSiteById(SiteID);
                    if (connection != null)
                    {
                        // Serialising and deserialising produces an independent copy, so edits on
                        // this page do not touch the object returned by LoadSiteById.
                        _connection = System.Text.Json.JsonSerializer.Deserialize<ConnectionInformation>(System.Text.Json.JsonSerializer.Serialize(connection))!;

                        // Numbers become strings for the form controls; for example, a port of
                        // 8080 becomes the text "8080".
                        _image_quality = _connection.ImageQuality.ToString();
                        _image_quality_singleview = _connection.ImageQualitySingleView.ToString();
                        _cameras_per_row = _connection.CamerasPerRow.ToString();
                        _port = _connection.Port.ToString();

                        // Two or more member IDs mean multi-connection mode. IDs whose site no
                        // longer loads are skipped, so the displayed list can be shorter than
                        // Sites.
                        if (_connection.Sites.Count >= 2)
                        {
                            _connection_type_single = false;
                            foreach (var site_id in _connection.Sites)
                            {
                                var site = await SGConfig.LoadSiteById(site_id);
                                if (site != null)
                                {
                                    _multi_site_connections.Add(site);
                                }
                            }
                        }

                        // Resolves the saved group mapping for this site into _group.
                        await _GetGroups(_connection);
                    }
                    else
                    {
                        // An unknown ID falls back to add mode, so the checks below set the add
                        // title and omit the Delete and Copy buttons.
                        SiteID = string.Empty;
                    }
                }

                if (string.IsNullOrEmpty(SiteID))
                {
                    _title = "Add New Site";
                }

                // Delete and Copy are offered only for a site that was found.
                if (!string.IsNullOrEmpty(SiteID))
                {
                    nav_button1 = new FixedNavigationUI.FixedNavigationSelectionButton("Delete");
                    nav_button1.ButtonVariant = "danger";
                    nav_button1.Callback = buttonclick;
                    nav_button1.ClosesDialog = false;
                    nav_update_msg.SelectionButtons.Add(nav_button1);
                    nav_button1 = new FixedNavigationUI.FixedNavigationSelectionButton("Copy");
                    nav_button1.ButtonVariant = "success";
                    nav_button1.Callback = buttonclick;
                    nav_button1.ClosesDialog = false;
                    nav_update_msg.SelectionButtons.Add(nav_button1);
                }

                NavUI.UpdateBottomBar("addeditsite", nav_update_msg);

                // Required here because the loaded values arrive after the first render; without
                // it, the default values would stay on screen until the next event.
                StateHasChanged();
            }
        }
        #endregion

        #region Dialog Events
        /// <summary>
        /// Receives every bottom-bar click. Save validates the form, checks that the name is
        /// unique, stores the site and its group mapping, and returns to the site list; each
        /// failure shows one error dialog instead.
        /// </summary>
        private async void buttonclick(string name)
        {
            if (name == "Save")
            {
                // The selects only offer 1 to N, so these strings always parse. The port uses
                // TryParse instead: "abc" becomes 0, which fails the range check below, as does
                // "70000" because it exceeds 65535.
                _connection.CamerasPerRow = Convert.ToInt32(_cameras_per_row);
                _connection.ImageQuality = Convert.ToInt32(_image_quality);
                _connection.ImageQualitySingleView = Convert.ToInt32(_image_quality_singleview);
                _connection.Port = int.TryParse(_port, out var port) ? port : 0;

                var continute_save = false;
                var message = "Invalid Entry";
                if (_connection_type_single == true)
                {
                    // Clearing the members means a site switched from multi to single mode is
                    // saved with no member sites.
                    _connection.Sites.Clear();
                    // Valid only when name, host, username and password are all non-empty and the
                    // port lies between 1 and 65535; otherwise the generic "Invalid Entry" message
                    // stays.
                    continute_save =
                        string.IsNullOrEmpty(_connection.SiteName) == true ||
                        string.IsNullOrEmpty(_connection.Host) == true ||
                        string.IsNullOrEmpty(_connection.Username) == true ||
                        string.IsNullOrEmpty(_connection.Password) == true ||
                        _connection.Port <= 0 ||
                        _connection.Port > 65535
                        ? false
                        : true;
                }
                else
                {

                    // Multi mode checks only the name and a member count of at least two. Only the
                    // count failure gets its own message; an empty name keeps "Invalid Entry".
                    continute_save =
                        string.IsNullOrEmpty(_connection.SiteName) == true ||
                        _connection.Sites.Count < 2
                        ? false
                        : true;
                    if (_connection.Sites.Count < 2)
                        message = "Add 2 or more sites to use for multi-site.";
                }

                // Editing path. When the working copy's key equals SiteID, the name is checked
                // against other sites with this key excluded, and the stored record is deleted so
                // that SaveSite below writes it again. If the keys differ, this step is skipped.
                if (continute_save && !string.IsNullOrEmpty(SiteID))
                {
                    if (_connection.GetKey() == SiteID)
                    {
                        var exists = await SGConfig.SiteExists(_connection.SiteName, _connection.GetKey());
                        continute_save = (exists == true) ? false : true;
                        if (continute_save)
                        {
                            await SGConfig.DeleteSiteByID(SiteID);
                        }
                        else
                        {
                            message = "A connection named, " + _connection.SiteName + " already exists.";
                        }
                    }
                }

                // Add path. Here the name must not match any existing site, since no key is
                // excluded.
                if (continute_save && string.IsNullOrEmpty(SiteID))
                {
                    var exists = await SGConfig.SiteExists(_connection.SiteName, String.Empty);
                    continute_save = (exists == true) ? false : true;
                    if (!continute_save)
                    {
                        message = "A connection named, " + _connection.SiteName + " already exists.";
                    }
                }

                // A single dialog shows whichever message was set last along the path.
                if (continute_save == false)
                {
                    await SGDialog.Show("Error", message);
                }
                else
                {
                    // After saving, the user's connection-to-group dictionary is read, this site's
                    // entry is overwritten with the current _group, and the whole dictionary is
                    // written back.
                    await SGConfig.SaveSite(_connection);
                    var group_dictionary = await SGConfig.GetSiteData(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem>());

                    group_dictionary[_connection.ID] = _group!;
                    await SGConfig.SetSiteData(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, group_dictionary);
                    PGManager.NavigateTo(PageManager.AppPages.SiteList);
                }
            }
            // Only asks for confirmation; the delete itself happens in dialog_buttonclick.
            if (name == "Delete")
            {
                await SGDialog.Show("Confirm Delete", _connection.SiteName, null, FixedNavigationUI.DialogButtons.YesNo, dialog_buttonclick);
            }

            if (name == "Cancel")
            {
                PGManager.NavigateTo(PageManager.AppPages.SiteList);
            }

            if (name == "Copy")
            {
                // For example, a site named "Office" gets the suggestion "Office (Copy of)", which
                // the user may edit in the dialog.
                _site_copy_name_suggest = _connection.SiteName + " (Copy of)";
                // The dialog body is the captured copy-site DialogContent, and the callback acts
                // only on "Yes".
                await SGDialog.Show("Copy Site : " + _connection.SiteName, string.Empty, _dialog_content_copysite, FixedNavigationUI.DialogButtons.YesNo, async (text) =>
                {
                    if (text == "Yes")
                    {

                        // The name is checked before the pending dialog opens, and again just
                        // before saving.
                        if (!await SGConfig.SiteExists(_site_copy_name_suggest, string.Empty))
                        {
                            await SGDialog.ShowActionPending("Copying Connection", dialog_pleasewait!.Content);

                            // Copies the stored record rather than the working copy, so unsaved
                            // edits are not carried over, as the dialog text warns.
                            var original_connection = await SGConfig.LoadSiteById(_connection.ID);
                            if (original_connection != null)
                            {
                                var json_connection = System.Text.Json.JsonSerializer.Serialize(original_connection);

                                var copy_connection = System.Text.Json.JsonSerializer.Deserialize<ConnectionInformation>(json_connection);
                                // Takes the ID a freshly constructed ConnectionInformation starts
                                // with, so the copy does not share the original's ID.
                                copy_connection!.ID = new ConnectionInformation().ID;

                                copy_connection.SiteName = _site_copy_name_suggest;

                                if (!await SGConfig.SiteExists(copy_connection.SiteName, string.Empty))
                                {
                                    await SGConfig.SaveSite(copy_connection);
                                    var group_dictionary = await SGConfig.GetSiteData(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem>());

                                    // The group is carried over only when the original site has a
                                    // mapping; otherwise the dictionary is not rewritten.
                                    if (group_dictionary.ContainsKey(original_connection.ID))
                                    {
                                        group_dictionary[copy_connection.ID] = group_dictionary[original_connection.ID];
                                        await SGConfig.SetSiteData(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, group_dictionary);
                                    }
                                    await SGDialog.CloseActionPending();
                                    PGManager.NavigateTo(PageManager.AppPages.SiteList);
                                }
                            }

                            // Reached on every path through this branch, so the pending dialog is
                            // closed even when the original cannot be loaded or the second name
                            // check fails.
                            await SGDialog.CloseActionPending();
                        }
                        else
                        {
                            await SGDialog.Show("Error", "Site name already in use");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs when the confirm dialog closes. Only "Yes" deletes, using the working copy's key,
        /// and then returns to the site list.
        /// </summary>
        private async void dialog_buttonclick(string name)
        {
            if (name == "Yes")
            {
                await SGConfig.DeleteSiteByID(_connection.GetKey());
                PGManager.NavigateTo(PageManager.AppPages.SiteList);
            }

        }
        #endregion

        #region " GROUPSELECTOR "
        /// <summary>
        /// A null item is ignored, so dismissing the selector without choosing keeps the current
        /// group.
        /// </summary>
        private async Task _OnGroupSelected(GroupSelector.GroupItem? item)
        {
            if (item != null)
            {
                _group = item;
            }
        }
        #endregion
        #region "BUTTONS"
        /// <summary>
        /// Opens the group selector; the choice arrives later through _OnGroupSelected.
        /// </summary>
        private async void _OnChangeGroup()
        {
            await _group_selector!.Show(null);
        }

        /// <summary>
        /// Clearing hides the Clear button on the re-render that the button's EventCallback
        /// triggers.
        /// </summary>
        private async void _OnClearGroup()
        {
            _group = null;
        }
        #endregion
        #region PRIVATE METHODS
        /// <summary>
        /// Reads the shared group list and, if it is non-empty, the user's connection-to-group
        /// dictionary. The stored entry is matched against the current list by ID, so the name
        /// shown comes from the list, and a mapped group whose ID is no longer listed leaves _group
        /// null.
        /// </summary>
        private async Task _GetGroups(ConnectionInformation connection)
        {
            var group_items = await SGConfig.GetSiteData(KEY_CONFIG_GROUP, SitedDataEnumeration.SiteGroups, new List<GroupItem>());
            if (group_items.Count > 0)
            {
                var Groups = await SGConfig.GetSiteData(SGConfig.GetUserID(), SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem>());

                GroupItem? connection_group = null;

                if (Groups.ContainsKey(connection.ID))
                {
                    connection_group = Groups[connection.ID];
                }

                if (connection_group != null)
                {
                    _group = group_items.FirstOrDefault(g => g.ID == connection_group.ID);
                }
            }
        }
        #endregion
    }
}
