/*
 * Checks the app settings page. It must show the stored settings JSON, and its bottom bar Save and
 * Cancel callbacks, called directly through FixedNavigationUI, must store or skip storing the
 * settings and return to the site list. Save also has to pass the new timeout and the bar to fade
 * on to MouseActivityMonitor.
 */
using Microsoft.Extensions.DependencyInjection;
using NavigationUI;
using SafeGuardWebApp.Pages;

namespace SafeGuardWebApp.Tests
{
    public class SystemSettingsTests : AppTestContext
    {
        [Fact]
        public void Saved_settings_are_shown_and_Save_stores_and_applies_the_changes()
        {
            StoreLocally("settings", "{\"ShowTime\":true,\"AutoHideTimeout\":20}");
            var cut = Render<SystemSettings>();
            cut.WaitForAssertion(() => Assert.Equal("20", cut.Find("select").GetAttribute("value")));
            Assert.True(_Checkbox(cut, "Show Date and Time").HasAttribute("checked"));

            _Checkbox(cut, "Auto Hide Bottom Menu").Change(true);
            cut.Find("select").Change("15");
            // Save is run through its registered callback rather than a rendered button, with the
            // button text passed as the argument.
            Services.GetRequiredService<FixedNavigationUI>().GetBottomBarButtons().SelectionButtons.Single(b => b.DisplayText == "Save").Callback("Save");

            AssertNavigatedTo("sitelist");
            // The last localStorage write under the "settings" key holds the JSON the page saved.
            var saved = JSInterop.Invocations["localStorage.setItem"].Last(i => (string)i.Arguments[0] == "settings");
            var settings = System.Text.Json.JsonSerializer.Deserialize<SystemConfigurationSettings>((string)saved.Arguments[1]);
            Assert.True(settings.AutoHideBottomMenu && settings.ShowTime);
            Assert.Equal(15, settings.AutoHideTimeout);
            Assert.Equal(15, Services.GetRequiredService<MouseActivityMonitor>().InactiveSeconds);
            // Turning on Auto Hide Bottom Menu makes Bottom the bar that fades.
            Assert.Equal(NavigationBarType.Bottom, Services.GetRequiredService<MouseActivityMonitor>().BarToFade);
        }

        [Fact]
        public void Cancel_goes_back_without_saving()
        {
            var cut = Render<SystemSettings>();
            // Waits until the page has registered its two bottom bar buttons before using Cancel.
            cut.WaitForAssertion(() => Assert.Equal(2, Services.GetRequiredService<FixedNavigationUI>().GetBottomBarButtons().SelectionButtons.Count));
            Services.GetRequiredService<FixedNavigationUI>().GetBottomBarButtons().SelectionButtons.Single(b => b.DisplayText == "Cancel").Callback("Cancel");

            AssertNavigatedTo("sitelist");
            Assert.Empty(JSInterop.Invocations["localStorage.setItem"]);
        }

        private static AngleSharp.Dom.IElement _Checkbox(IRenderedComponent<SystemSettings> cut, string label)
        {
            // Each label is rendered as an input whose value is the label text, and the checkbox
            // is found under that input's parent.
            return cut.Find($"input[value='{label}']").ParentElement.QuerySelector("input[type=checkbox]");
        }
    }
}
