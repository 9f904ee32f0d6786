/*
 * A Blazor settings page builds its form by hand in a render tree and edits one
 * SystemConfigurationSettings object held in _settings. On first render it puts Save and Cancel
 * buttons in the shared bottom navigation bar, loads the stored settings and re-renders with them.
 * Checkbox and colour rows write straight into _settings, while the timeout dropdown writes to a
 * string that is parsed back only on Save. Save pushes the settings to the configuration manager
 * and remote-call layer and then stores them; both buttons then go to the site list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NavigationUI;
using static NavigationUI.FixedNavigationUI;

namespace SafeGuardWebApp.Pages
{
  [Route("/systemsettings")]
  public class SystemSettings : ComponentBase
  {
    [Inject]
    private PageManager SGPageManager { get; set; }

    [Inject]
    private RemoteCalls SGRemote { get; set; }

    [Inject]
    private SystemConfigurationManager SGConfigManager { get; set; }

    [Inject]
    private FixedNavigationUI NavUI { get; set; }

    [Inject]
    private ISafeGuardConfiguration SGConfig { get; set; }

    private string _text = string.Empty;
    /// <summary>
    /// Kept as a string because the dropdown is an InputSelect&lt;string&gt;; "10" shows only until
    /// the stored settings load, and it is copied into AutoHideTimeout only when Save is pressed.
    /// </summary>
    private String _selection_timeout = "10";
    /// <summary>
    /// Starts with default values so the first render, which runs before the load in
    /// OnAfterRenderAsync, has something to show.
    /// </summary>
    private SystemConfigurationSettings _settings = new SystemConfigurationSettings();

    /// <summary>
    /// Each row helper gets its own outer sequence number and opens a region, so the helpers can
    /// number their inner frames from 0 again without the diff mixing up rows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "page");
      builder.AddAttribute(2, "style", "max-width:600px;margin: 0px auto;");
      builder.AddMarkupContent(3, "<h3>SystemSettings</h3>\r\n    <p></p>\r\n    ");

      // The name argument must match a branch in CheckBoxChanged, or ticking that box changes
      // nothing.
      AddCheckBoxRow(builder, 4, "Auto Hide Top Menu", "AutoHideTopMenu", _settings.AutoHideTopMenu);
      AddCheckBoxRow(builder, 5, "Auto Hide Bottom Menu", "AutoHideBottomMenu", _settings.AutoHideBottomMenu);
      AddTimeoutRow(builder, 6);
      AddCheckBoxRow(builder, 7, "Fancy Borders", "FancyBorders", _settings.FancyBorders);
      AddCheckBoxRow(builder, 8, "Show Camera Name", "ShowCameraNames", _settings.ShowCameraNames);
      AddCheckBoxRow(builder, 9, "Show Date and Time", "ShowTime", _settings.ShowTime);
      AddColourRow(builder, 10, "Camera Display Background", _settings.CameraCanvasBackgroundColour, value => _settings.CameraCanvasBackgroundColour = value);
      AddColourRow(builder, 11, "Camera Display Text Colour", _settings.CameraCanvasTextColour, value => _settings.CameraCanvasTextColour = value);
      AddCheckBoxRow(builder, 12, "Show Connection Details", "ShowConnectionVitals", _settings.ShowConnectionVitals);
      AddCheckBoxRow(builder, 13, "Always Use Legacy Search", "UseLegacySearch", _settings.UseLegacySearch);
      AddCheckBoxRow(builder, 14, "Enable Remote Debugging", "RemoteDebugging", _settings.RemoteDebugging);

      builder.AddMarkupContent(15, "<div style=\"height:100px;color:transparent\">intentional blank space at bottom</div>");
      builder.CloseElement();
    }

    /// <summary>
    /// Not two-way bound: the checked attribute is read from _settings on each render, and changes
    /// come back through CheckBoxChanged keyed by name.
    /// </summary>
    private void AddCheckBoxRow(RenderTreeBuilder builder, int sequence, string label, string name, bool value)
    {
      builder.OpenRegion(sequence);
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "input-group mb-3");
      builder.AddMarkupContent(2, "<input readonly type=\"text\" value=\"" + label + "\" class=\"form-control\" aria-label=\"Text input with checkbox\">");
      builder.OpenElement(3, "div");
      builder.AddAttribute(4, "class", "input-group-text");
      builder.OpenElement(5, "input");
      builder.AddAttribute(6, "checked", value);
      builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CheckBoxChanged(name, e)));
      builder.AddAttribute(8, "class", "form-check-input mt-0");
      builder.AddAttribute(9, "type", "checkbox");
      builder.AddAttribute(10, "aria-label", "Checkbox for following text input");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseRegion();
    }

    private void AddTimeoutRow(RenderTreeBuilder builder, int sequence)
    {
      builder.OpenRegion(sequence);
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "input-group mb-3");
      builder.AddMarkupContent(2, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">Auto Hide Timeout</span>");
      builder.OpenComponent<InputSelect<string>>(3);
      builder.AddAttribute(4, "class", "form-control");
      builder.AddAttribute(5, "Value", _selection_timeout);
      // InputSelect needs ValueExpression as well as Value and ValueChanged; together the three do
      // the same job as @bind-Value.
      builder.AddAttribute(6, "ValueExpression", (Expression<Func<string>>)(() => _selection_timeout));
      builder.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _selection_timeout = value));
      builder.AddAttribute(8, "ChildContent", (RenderFragment)(options =>
      {
        // Gives six options, 5 through 30 seconds in steps of 5. A stored timeout outside that
        // list, such as 7, matches no option.
        for (int seconds = 5; seconds < 35; seconds += 5)
        {
          options.OpenElement(0, "option");
          options.AddAttribute(1, "value", seconds);
          options.AddContent(2, seconds);
          options.CloseElement();
        }
      }));
      builder.CloseComponent();
      builder.AddMarkupContent(9, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">Seconds</span>");
      builder.CloseElement();
      builder.CloseRegion();
    }

    /// <summary>
    /// Follows the usual bind pattern: BindConverter formats the shown value, CreateBinder turns
    /// the change into a string for setter, and SetUpdatesAttributeName tells the renderer that the
    /// browser updates "value".
    /// </summary>
    private void AddColourRow(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setter)
    {
      builder.OpenRegion(sequence);
      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "input-group mb-3");
      builder.AddMarkupContent(2, "<span class=\"input-group-text\" id=\"inputGroup-sizing-default\">" + label + "</span>");
      builder.OpenElement(3, "input");
      builder.AddAttribute(4, "type", "color");
      builder.AddAttribute(5, "style", "height:38px");
      builder.AddAttribute(6, "class", "form-control");
      builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
      builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
      builder.SetUpdatesAttributeName("value");
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseRegion();
    }

    /// <summary>
    /// For a checkbox onchange, Blazor sends a bool in e.Value, so the cast holds. The name picks
    /// the property to set, and an unknown name sets none.
    /// </summary>
    private void CheckBoxChanged(string name, ChangeEventArgs e)
    {
      if (name == "AutoHideTopMenu")
      {
        _settings.AutoHideTopMenu = (bool)e.Value;
      }
      if (name == "AutoHideBottomMenu")
      {
        _settings.AutoHideBottomMenu = (bool)e.Value;
      }
      if (name == "ShowCameraNames")
      {
        _settings.ShowCameraNames = (bool)e.Value;
      }
      if (name == "ShowTime")
      {
        _settings.ShowTime = (bool)e.Value;
      }
      if (name == "FancyBorders")
      {
        _settings.FancyBorders = (bool)e.Value;
      }
      if (name == "RemoteDebugging")
      {
        _settings.RemoteDebugging = (bool)e.Value;
      }
      if (name == "UseLegacySearch")
      {
        _settings.UseLegacySearch = (bool)e.Value;
      }
      if (name == "ShowConnectionVitals")
      {
        _settings.ShowConnectionVitals = (bool)e.Value;
      }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
      // Runs only once, so the bar is set up and the settings load a single time per visit to the
      // page.
      if (firstRender)
      {
        NavUI.NotifyPageRendering("systemsettings", false);
        UpdateNavigationBottomBarEventArgs eargs = new UpdateNavigationBottomBarEventArgs();

        // Both buttons use the same buttonclick callback, which tells them apart by the button
        // name it receives.
        FixedNavigationSelectionButton button = new FixedNavigationSelectionButton("Save", null);
        button.ButtonVariant = "success";
        button.ClosesDialog = false;
        button.Callback = buttonclick;
        eargs.SelectionButtons.Add(button);

        button = new FixedNavigationSelectionButton("Cancel", null);
        button.ButtonVariant = "success";
        button.ClosesDialog = false;
        button.Callback = buttonclick;
        eargs.SelectionButtons.Add(button);

        NavUI.UpdateBottomBar("systemsettings", eargs);

        // A null result falls back to defaults, so later reads of _settings never meet null.
        _settings = await SGConfig.LoadAppSettings();
        if (_settings == null)
        {
          _settings = new SystemConfigurationSettings();
        }

        // For example, a stored timeout of 15 becomes "15" and selects the 15-second option.
        _selection_timeout = _settings.AutoHideTimeout.ToString();

        // The load finishes after rendering, so without this call the page would keep showing
        // defaults until the next UI event.
        StateHasChanged();
      }
    }

    /// <summary>
    /// Every name except "Test" leads to the site list. Only "Save" applies and stores _settings
    /// first, so Cancel leaves the stored settings as they were.
    /// </summary>
    private async void buttonclick(string name)
    {

      if (name != "Test")
      {
        if (name == "Save")
        {
          // The dropdown only offers numeric option values, so the string parses to one of 5 to
          // 30.
          _settings.AutoHideTimeout = int.Parse(_selection_timeout);
          SGConfigManager.ApplySettings(_settings);
          // SecureNVRRequests has no control on this page, so the loaded value is passed on
          // unchanged.
          SGRemote.UseHttps(_settings.SecureNVRRequests);
          await SGConfig.SaveAppSettings(_settings);
        }
        // Reached after the awaited save when Save is pressed, and at once when Cancel is pressed.
        SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
      }
    }
  }
}
