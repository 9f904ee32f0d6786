extern alias standin;
using Microsoft.Extensions.DependencyInjection;
using SafeGuard.Core.Utilities;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Shared;
using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp.Tests
{
    public class LiveViewTests : StandInTestContext
    {
        public LiveViewTests(StandInFixture fixture) : base(fixture)
        {
            JSInterop.Setup<bool>("sgHelper.isElementVisible", _ => true).SetResult(true);
            StoreLocally("settings", "{\"ShowCameraNames\":true}");
        }

        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        private ConnectionInformation _Site(string host = "127.0.0.1", int nvr = 0, string user = "admin", string password = "admin", int port = 0)
        {
            var site = new ConnectionInformation { SiteName = "Site " + Guid.NewGuid().ToString("N").Substring(0, 6), Host = host, Port = port == 0 ? Server.Nvrs[nvr].Port : port, Username = user, Password = password, CamerasPerRow = 2, ImageQuality = 3 };
            Config.SaveSite(site).Wait();
            return site;
        }

        /// <summary>Opens the page again, as after a reload: the page's storage cache and bottom bar are gone.</summary>
        private async Task<IRenderedComponent<MainLayout>> _Reopen(ConnectionInformation site)
        {
            await DisposeComponentsAsync();
            Services.GetRequiredService<ISectionableCache>().Clear("config_buffer");
            Services.GetRequiredService<NavigationUI.FixedNavigationUI>().ClearBottomBar();
            return _Open(site);
        }

        private IRenderedComponent<MainLayout> _Open(ConnectionInformation site, string camera = null)
        {
            var cut = RenderPage<MultiCameraView>(("SiteID", site.ID), ("CameraID", camera));
            Tick(cut.FindComponent<MultiCameraView>(), "_time_cb");
            return cut;
        }

        private List<CameraSourceManager.CameraSource> _Tiles => Services.GetRequiredService<CameraSourceManager>().Sources.Where(s => !s.IsSpacer()).ToList();

        /// <summary>Lets the live loop fetch each tile once; returns the names the tiles show.</summary>
        private List<string> _Refresh(IRenderedComponent<MainLayout> cut)
        {
            var page = cut.FindComponent<MultiCameraView>();
            cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll("article img")), TimeSpan.FromSeconds(5));
            foreach (var tile in _Tiles)
            {
                tile.ImageURL = string.Empty;
                Tick(page, "_time_cb");
                cut.WaitForAssertion(() => Assert.StartsWith("data:image/jpeg;base64,iVBORw0KGgo", tile.ImageURL));
            }
            return cut.FindAll("[draggable=true] div[style*=left]").Select(d => d.TextContent.Trim()).ToList();
        }

        private string _RootDialog(IRenderedComponent<MainLayout> cut) => cut.Find("#navui_root_dialog .modal-content").TextContent;

        private void _Option(IRenderedComponent<MainLayout> cut, string item)
        {
            Button(cut, "#navui_bottombar", "Options").Click();
            Button(cut, "#menudialog", item).Click();
        }

        [Fact]
        public void Connect_shows_the_cameras_the_user_may_see_with_live_images()
        {
            var user = Server.Nvrs[0].Users.Single(u => u.Username == "user");
            user.CameraAccess[1] = false;
            try
            {
                var site = _Site(user: "user", password: "user");
                var cut = _Open(site);
                cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(5));
                Assert.Equal(site.SiteName, cut.Find("#navui_titlebar .navbar-brand").TextContent);
                Assert.Equal(new[] { "Connections", "Search", "Options" }, cut.FindAll("#navui_bottombar button").Select(b => b.TextContent));
                Assert.Equal(new[] { "Camera 1", "Camera 3", "Camera 4" }, _Refresh(cut));
                Assert.StartsWith("data:image/jpeg;base64,iVBORw0KGgo", cut.Find("#cameraimage_0").GetAttribute("src"));
            }
            finally
            {
                user.CameraAccess[1] = true;
            }
        }

        [Fact]
        public async Task Failed_connections_say_why_and_OK_goes_back_to_the_site_list()
        {
            var user = Server.Nvrs[0].Users.Single(u => u.Username == "user");
            var access = user.CameraAccess.ToDictionary(a => a.Key, a => a.Value);
            user.CameraAccess.Keys.ToList().ForEach(k => user.CameraAccess[k] = false);
            try
            {
                foreach (var (site, reason) in new[] { (_Site(password: "wrong"), "Not Authorized"), (_Site(port: 9), "Network Error"), (_Site(user: "user", password: "user"), "Not Authorized For Any Cameras.") })
                {
                    var cut = _Open(site);
                    cut.WaitForAssertion(() => Assert.Equal("Connection Failed" + site.SiteName + reason + "Ok", _RootDialog(cut)), TimeSpan.FromSeconds(8));
                    Click(cut, "#navui_root_dialog", "Ok");
                    AssertNavigatedTo("sitelist");
                    await DisposeComponentsAsync();
                }
            }
            finally
            {
                access.ToList().ForEach(a => user.CameraAccess[a.Key] = a.Value);
            }
        }

        [Fact]
        public async Task A_serial_number_host_connects_through_the_device_monitor_or_else_the_gateway()
        {
            var nvr = Server.Nvrs[1];
            var cut = _Open(_Site(host: nvr.SerialNumber, port: 1));
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(5));

            var device = Server.Cloud.Devices[nvr.SerialNumber];
            Server.Cloud.Devices[nvr.SerialNumber] = device with { Port = 9 };
            try
            {
                await DisposeComponentsAsync();
                var site = _Site(host: nvr.SerialNumber, port: 1);
                cut = _Open(site);
                cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(15));
                Assert.Equal(nvr.SerialNumber + "@gateway", site.Host);
                Assert.Equal(4, _Refresh(cut).Count(n => n.StartsWith("Camera")));
            }
            finally
            {
                Server.Cloud.Devices[nvr.SerialNumber] = device;
            }
        }

        [Fact]
        public async Task A_click_toggles_single_view_and_a_drag_swaps_tiles_for_good()
        {
            var site = _Site();
            var cut = _Open(site);
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "Camera 1", "Camera 2", "Camera 3", "Camera 4" }, _Refresh(cut));

            cut.InvokeAsync(() => cut.FindAll("[draggable=true]")[2].Click()).Wait();
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[draggable=true]")));
            Assert.Equal("Camera 3", cut.Find("article div[style*=left]").TextContent.Trim());
            cut.InvokeAsync(() => cut.Find("article div[id^=cameraelement]").Click()).Wait();
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count));

            cut.InvokeAsync(() => cut.FindAll("[draggable=true]")[0].DragStart()).Wait();
            cut.InvokeAsync(() => cut.FindAll("[draggable=true]")[1].Drop()).Wait();
            cut.WaitForAssertion(() => Assert.Equal(new[] { 1, 0, 2, 3 }, _Tiles.Select(t => t.CameraID)));

            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Assert.Equal(new[] { 1, 0, 2, 3 }, _Tiles.Select(t => t.CameraID)), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task Search_checks_the_user_right_and_opens_the_search_page_the_version_and_settings_choose()
        {
            var site = _Site();
            var cut = _Open(site);
            cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
            AssertNavigatedTo($"search/{site.ID}/{site.ID}");

            StoreLocally("settings", "{\"UseLegacySearch\":false}");
            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
            AssertNavigatedTo($"searchstream/{site.ID}/{site.ID}");

            var user = Server.Nvrs[0].Users.Single(u => u.Username == "user");
            user.Authorization = 0;
            try
            {
                cut = await _Reopen(_Site(user: "user", password: "user"));
                cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
                cut.WaitForAssertion(() => Assert.Equal("No AccessUser Not AuthorizedOk", _RootDialog(cut)));
            }
            finally
            {
                user.Authorization = 1 | 8 | 64;
            }
        }
    }
}
