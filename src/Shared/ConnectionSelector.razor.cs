/*
 * Shows a dialog listing connections that the user can filter by site name and pick from, either
 * one at a time by clicking a row or several at once through checkboxes and a Save button. Show
 * loads the list into ConnectionItem wrappers, sets the mode and buttons, opens the dialog through
 * the JavaScript helper and asks for a render. The render tree then reads the shared _connections,
 * _multiselect and _find state. Picks are reported both to the OnConnectionSelected parameter and
 * to the optional callback passed to Show, together with its state object.
 */
using static SafeGuardWebApp.BaseRemoteCalls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using NavigationUI;
using static NavigationUI.FixedNavigationUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SafeGuardWebApp.Shared
{
    public class ConnectionSelector : ComponentBase, IDisposable
    {
        /// <summary>
        /// Wraps one connection with per-dialog UI state: Selected holds the checkbox value and
        /// Show whether the find filter lets the row be drawn.
        /// </summary>
        private class ConnectionItem
        {
            public ConnectionItem(ConnectionInformation connection)
            {
                Connection = connection;
                // New items start visible so the full list appears until a find term is typed.
                Show = true;
            }

            public bool Selected { get; set; }
            public ConnectionInformation Connection { get; set; }
            public bool Show { get; set; }
        }

        [Inject]
        IByteArrayToImageSource ImgFromBytes { get; set; }
        [Inject]
        PageManager SGPageManager { get; set; }
        [Inject]
        JavascriptHelper JSHelper { get; set; }
        [Inject]
        FixedNavigationUI NavUI { get; set; }
        [Parameter]
        public EventCallback<List<ConnectionInformation>> OnConnectionSelected { get; set; }

        /// <summary>
        /// Footer buttons handed to the dialog; filled only in multiselect mode, so single-select
        /// dialogs get an empty list.
        /// </summary>
        private List<FixedNavigationUI.FixedNavigationSelectionButton> buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();



        /// <summary>
        /// Name shared by ShowDialog, CloseDialog and the dialog component's Name parameter, so all
        /// three must agree.
        /// </summary>
        private const string DIALOG_NAME = "siteconnectionselector";
        private List<ConnectionItem> _connections = new List<ConnectionItem>();
        /// <summary>
        /// Optional callback and its state, both set by each Show call; the state object is passed
        /// back unchanged with every pick.
        /// </summary>
        private Action<List<ConnectionInformation>, object>? _callback;
        private object? _state;
        private RemoteCallsUI _remote_callsUI;
        private string _find = string.Empty;

        /// <summary>
        /// Shown in the placeholder card when there are no connections or the filter hides all of
        /// them.
        /// </summary>
        private string _wait_message = "Please Wait...";

        /// <summary>
        /// Replaces any previous list and settings, so a second call discards earlier selections.
        /// Example: with connections A, B, C and selected_ids ["B"], three visible items are
        /// created and only B starts checked; in single-select mode that preset has no visible
        /// effect because checkboxes are drawn only when _multiselect is true.
        /// </summary>
        public async Task Show(List<ConnectionInformation> connections, List<string>? selected_ids = null, bool multiselect = false, object? state = null, Action<List<ConnectionInformation>, object>? callback = null)
        {
            _callback = callback;
            _state = state;
            _connections.Clear();
            _multiselect = multiselect;
            connections.ForEach(c => _connections.Add(new ConnectionItem(c)));
            if (selected_ids != null)
                _connections.ForEach(c => { if (selected_ids.Contains(c.Connection.ID)) { c.Selected = true; } });
            // Cleared on every call so buttons from an earlier multiselect run do not linger in
            // single-select mode.
            buttons.Clear();
            if (multiselect)
            {
                buttons.Add(new FixedNavigationSelectionButton("Save", null, async (text) =>
                {
                    // Collected at click time, in the original list order, from the checkbox
                    // states kept by CheckBoxChanged, including rows currently hidden by the
                    // filter.
                    List<ConnectionInformation> list = _connections.Where(c => c.Selected).Select(c=>c.Connection).ToList();
                    // The parameter callback is awaited before the Action callback runs.
                    await OnConnectionSelected.InvokeAsync(list);
                    _callback?.Invoke(list, _state);
                }));
                // Cancel does no work of its own here.
                buttons.Add(new FixedNavigationSelectionButton("Cancel", null, async (text) => { }));
            }

            await JSHelper.ShowDialog(DIALOG_NAME);

            // Show is a public method rather than a component event handler, so Blazor does not
            // re-render on its own after it; this call draws the new list.
            StateHasChanged();
        }
        /// <summary>
        /// Row click handler that acts only in single-select mode, where a click closes the dialog
        /// and reports that one connection. In multiselect mode clicks on the name do nothing, and
        /// choices go through the checkboxes and Save.
        /// </summary>
        private async void ConnectionSelected(string id)
        {
            if (!_multiselect)
            {
                await JSHelper.CloseDialog(DIALOG_NAME);
                // Takes the first loaded connection whose ID equals the clicked row's id.
                var i = _connections.Where(c => c.Connection.ID == id).Select(c => c.Connection).ToList()[0];
                // Here the Action callback runs before the parameter callback, the reverse of the
                // Save button's order.
                _callback?.Invoke(new List<ConnectionInformation> { i }, _state);
                await OnConnectionSelected.InvokeAsync(new List<ConnectionInformation> { i });
            }

        }
        private void OnClrClicked()
        {
            // _find feeds the input's value attribute, so clearing it also empties the text shown
            // in the find box.
            _find = string.Empty;
            _connections.ForEach(c => c.Show = true);
            StateHasChanged();
        }
        private void CheckBoxChanged(string id, ChangeEventArgs e)
        {
            var index = _connections.FindIndex(c => c.Connection.ID == id);
            // An id not found in the list leaves every selection unchanged.
            if (index != -1)
            {
                // For a checkbox input the change event's value is a bool, matching the checked
                // state after the click.
                _connections[index].Selected = (bool)e.Value;
            }
        }
        /// <summary>
        /// Live filter run on each keystroke through the oninput handler. Matching is a
        /// case-insensitive substring test: typing "north" keeps a site named "Northgate" and hides
        /// "Southport". An empty box shows every row again.
        /// </summary>
        private void OnFindChange(ChangeEventArgs e)
        {
            string find = (string)e.Value;
            if (!string.IsNullOrEmpty(find))
            {
                _connections.ForEach(c =>
                {
                    c.Show = c.Connection.SiteName.ToLower().Contains(find.ToLower());
                });
            }
            else
            {
                _connections.ForEach(c => c.Show = true);
            }
        }

        private bool _multiselect;
        /// <summary>
        /// Used as a 0/1 flag changed through Interlocked in the timer callback.
        /// </summary>
        private int _is_busy = 0;
        private System.Threading.Timer _timer;

        /// <summary>
        /// Draws the dialog with the find bar, a placeholder card and one row per visible
        /// connection, followed by a RemoteCallsUI whose instance is kept in _remote_callsUI. The
        /// constant sequence numbers let Blazor's diff match elements between renders, so each must
        /// stay unique and fixed for its position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<DialogComponent>(0);
            __builder.AddComponentParameter(1, "ShowHeader", (object)RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(2, "Buttons", (object)RuntimeHelpers.TypeCheck<List<FixedNavigationUI.FixedNavigationSelectionButton>>(this.buttons));
            __builder.AddComponentParameter(3, "Name", (object)RuntimeHelpers.TypeCheck<string>(DIALOG_NAME));
            __builder.AddComponentParameter(4, "Title", (object)"Select Connection");
            __builder.AddComponentParameter(5, "ScrollableContent", (object)RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(6, "StaticBackdrop", (object)RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(7, "PositionAtBottom", (object)RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 =>
            {
                // The find bar appears only once there is at least one connection.
                if (_connections.Count > 0)
                {
                    __builder2.OpenElement(9, "div");
                    __builder2.AddAttribute(10, "class", "input-group mb-3");
                    __builder2.AddMarkupContent(11, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">Find</span>\r\n            ");
                    __builder2.OpenElement(12, "input");
                    __builder2.AddAttribute(13, "type", "text");
                    __builder2.AddAttribute(14, "class", "form-control");
                    __builder2.AddAttribute(15, "aria-label", "Sizing example input");
                    __builder2.AddAttribute(16, "aria-describedby", "inputGroup-sizing-default");
                    // oninput applies the filter per keystroke, while the onchange binder below
                    // copies the text into _find when the input commits; both are created with
                    // this as receiver, so each event re-renders the component.
                    __builder2.AddAttribute<ChangeEventArgs>(17, "oninput", (EventCallback.Factory.Create<ChangeEventArgs>((object)this, new Action<ChangeEventArgs>(OnFindChange))));
                    __builder2.AddAttribute(18, "value", BindConverter.FormatValue(_find, (System.Globalization.CultureInfo)null));
                    __builder2.AddAttribute<ChangeEventArgs>(19, "onchange", EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, (object)this, (string __value) => _find = __value, _find, (System.Globalization.CultureInfo)null));
                    // Marks value as the attribute the bound event updates, keeping the browser's
                    // text and _find in step.
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\r\n            ");
                    __builder2.OpenElement(21, "button");
                    __builder2.AddAttribute(22, "class", "btn btn-outline-secondary");
                    __builder2.AddAttribute(23, "type", "button");
                    __builder2.AddAttribute(24, "id", "button-addon2");
                    __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(25, "onclick", (EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Action(OnClrClicked))));
                    __builder2.AddContent(26, "Clr");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // With an empty list this shows the loading card; when a filter matches nothing,
                // the same card appears.
                if (_connections.Count == 0 || _connections.All(c => !c.Show))
                {
                    __builder2.OpenElement(27, "div");
                    __builder2.AddAttribute(28, "class", "card mb-3");
                    __builder2.AddAttribute(29, "style", "max-width: 540px;max-height:140px");
                    __builder2.OpenElement(30, "div");
                    __builder2.AddAttribute(31, "class", "row g-0");
                    __builder2.AddMarkupContent(32, "<div class=\"col-md-4\"><img style=\"max-height:120px;max-width:120px;\" src=\"/images/loading_bars_narrow.gif\" class=\"img-fluid rounded-start\"></div>\r\n                ");
                    __builder2.OpenElement(33, "div");
                    __builder2.AddAttribute(34, "class", "col-md-8");
                    __builder2.OpenElement(35, "div");
                    __builder2.AddAttribute(36, "class", "card-body");
                    __builder2.OpenElement(37, "h5");
                    __builder2.AddAttribute(38, "class", "card-title");
                    __builder2.AddContent(39, (object)this._wait_message);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                // Hidden items are skipped but kept in _connections, so their Selected state
                // survives filtering and still counts on Save.
                foreach (var item in _connections)
                {
                    if (item.Show)
                    {
                        __builder2.OpenElement(40, "div");
                        __builder2.AddAttribute(41, "class", "input-group mb-3");
                        __builder2.OpenElement(42, "input");
                        // Each closure captures its own item from the foreach, so a click reports
                        // the row it was drawn for.
                        __builder2.AddAttribute(43, "onclick", (Action)(() => this.ConnectionSelected(item.Connection.ID)));
                        __builder2.AddAttribute(44, "readonly");
                        __builder2.AddAttribute(45, "type", "text");
                        __builder2.AddAttribute(46, "value", item.Connection.SiteName);
                        __builder2.AddAttribute(47, "class", "form-control");
                        __builder2.AddAttribute(48, "aria-label", "Text input with checkbox");
                        __builder2.AddAttribute(49, "style", "background-color:lightgray;cursor:pointer;border-block-width:thin;border-color:gray");
                        __builder2.CloseElement();
                        if (_multiselect)
                        {
                            __builder2.OpenElement(50, "div");
                            __builder2.AddAttribute(51, "class", "input-group-text");
                            __builder2.OpenElement(52, "input");
                            // Reflects the stored Selected flag so checkboxes keep their state
                            // when rows are redrawn after filtering.
                            __builder2.AddAttribute(53, "checked", item.Selected);
                            __builder2.AddAttribute<ChangeEventArgs>(54, "onchange", (EventCallback.Factory.Create<ChangeEventArgs>((object)this, (Action<ChangeEventArgs>)((e) => this.CheckBoxChanged(item.Connection.ID, e)))));
                            __builder2.AddAttribute(55, "class", "form-check-input mt-0");
                            __builder2.AddAttribute(56, "type", "checkbox");
                            __builder2.AddAttribute(57, "aria-label", "Checkbox for following text input");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }
                }
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(58, "\r\n\r\n");
            __builder.OpenComponent<RemoteCallsUI>(59);
            // Stores the rendered RemoteCallsUI instance once it is created.
            __builder.AddComponentReferenceCapture(60, (__value) => { _remote_callsUI = (RemoteCallsUI)__value; });
            __builder.CloseComponent();
        }

        /// <summary>
        /// Halts any further timer callbacks by setting due time and period to infinite; does
        /// nothing when no timer exists.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_timer != null)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
        private async void _timer_cb(object? state)
        {
            // Sets _is_busy to 1 only if it is currently 0, leaving it unchanged otherwise.
            System.Threading.Interlocked.CompareExchange(ref _is_busy, 1, 0);
        }
    }
}
