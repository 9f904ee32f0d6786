/*
 * Checks the MainLayout shell: the title bar carrying the version read from JavaScript, the
 * hamburger menu's links, the fallback to the site list, Refreshing's render count, and the
 * inactivity fade of the navigation bars driven by FixedNavigationUI. JavaScript calls are
 * answered or recorded by the test context's JSInterop, so assertions read its Invocations.
 */
using Microsoft.Extensions.DependencyInjection;
using NavigationUI;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Shared;

namespace SafeGuardWebApp.Tests
{
    public class ShellTests : AppTestContext
    {
        [Fact]
        public void Shell_shows_the_versioned_title_the_hamburger_menu_and_the_bottom_bar()
        {
            // The version string this call returns is shown in the title after a "v".
            JSInterop.Setup<string>("sgHelper.getCurrentPwaVersion").SetResult("1.100");

            var cut = Render<MainLayout>();

            cut.WaitForAssertion(() => Assert.Equal("CALLENEX Digital v1.100", cut.Find("#navui_titlebar .navbar-brand").TextContent));
            // dropdown-menu-end aligns the hamburger menu to the right edge of its toggle.
            Assert.Contains("dropdown-menu-end", cut.Find("#navui_titlebar .dropdown-menu").ClassName);
            Assert.NotNull(cut.Find("#navui_bottombar"));
        }

        [Fact]
        public void Hamburger_menu_items_open_their_pages()
        {
            var cut = Render<MainLayout>();
            var expected = new Dictionary<string, string> { ["Connections"] = "sitelist", ["App Settings"] = "systemsettings", ["Login"] = "login" };

            foreach (var item in expected)
            {
                cut.FindAll("#navui_titlebar .dropdown-item").Single(b => b.TextContent == item.Key).Click();
                Assert.Equal("http://localhost/" + item.Value, Navigation.Uri);
            }
        }

        [Fact]
        public void Root_and_unknown_addresses_land_on_the_site_list()
        {
            Render<SafeGuardWebApp.Pages.Index>();
            AssertNavigatedTo("sitelist");

            Navigation.NavigateTo("/no/such/page");
            // App routes the unknown address and also ends on the site list.
            Render<App>();
            AssertNavigatedTo("sitelist");
        }

        [Fact]
        public void Refreshing_redraws_once_a_navigation_however_often_its_parameters_are_set()
        {
            var cut = Render<Refreshing>();
            // The count is taken after an extra render, and one navigation must then add exactly
            // one more render.
            cut.Render();
            int renders = cut.RenderCount;
            Navigation.NavigateTo("sitelist");
            Assert.Equal(renders + 1, cut.RenderCount);
        }

        [Fact]
        public void Bars_fade_after_the_timeout_only_on_pages_that_ask_and_return_on_mouse_move()
        {
            // A 1-second timeout keeps the sleep below short while still running well past it.
            StoreLocally("settings", "{\"AutoHideTopMenu\":true,\"AutoHideTimeout\":1}");
            var cut = Render<MainLayout>();
            var nav = Services.GetRequiredService<FixedNavigationUI>();
            cut.WaitForAssertion(() => Assert.True(nav.FadeOnInactivity));

            nav.NotifyPageRendering("sitelist", false);
            // 2.5 seconds is past the 1-second timeout, so a page that asked for fading would have
            // faded by now.
            Thread.Sleep(2500);
            Assert.Empty(JSInterop.Invocations["sgHelper.navigationBarFade"]);

            nav.NotifyPageRendering("imagetest", true);
            // The enum values are cast to int because the expected call arguments are compared as
            // ints.
            cut.WaitForAssertion(() => Assert.Equal(new object[] { (int)NavigationBarType.Top, (int)FadeType.Fade },
                JSInterop.Invocations["sgHelper.navigationBarFade"].Last().Arguments), TimeSpan.FromSeconds(5));

            cut.Find("div.page").MouseMove();
            cut.WaitForAssertion(() => Assert.Equal(new object[] { (int)NavigationBarType.Top, (int)FadeType.UnFade },
                JSInterop.Invocations["sgHelper.navigationBarFade"].Last().Arguments));
        }
    }
}
