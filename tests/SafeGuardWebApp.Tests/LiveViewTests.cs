/*
 * Drives the multi-camera live page end to end against the servers the base context exposes: each
 * test saves a site, renders the page through _Open and waits for the bottom bar to show its
 * connection buttons before acting. Helpers read the tile list from CameraSourceManager and the
 * tile names from the rendered grid. _Refresh proves the live loop is still fetching by blanking
 * every image and waiting for new ones. _Reopen disposes the page and clears its cache and bottom
 * bar, so anything asserted after it must have been stored per site. Tests that change a server
 * user, camera or cloud device put it back in finally.
 */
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
            // Every visibility check from the page answers true, so the page treats each element
            // as visible.
            JSInterop.Setup<bool>("sgHelper.isElementVisible", _ => true).SetResult(true);
            // Stored before any page renders, so every test starts with camera names shown, the
            // text _Names and the assertions read.
            StoreLocally("settings", "{\"ShowCameraNames\":true}");
        }

        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        /// <summary>Opens the page again, as after a reload: the page's storage cache and bottom bar are gone.</summary>
        private async Task<IRenderedComponent<MainLayout>> _Reopen(ConnectionInformation site)
        {
            // Disposes the rendered page so only the new render is live.
            await DisposeComponentsAsync();
            // Clearing this section makes the reopened page read what was stored, so assertions
            // after _Reopen check persistence rather than memory.
            Services.GetRequiredService<ISectionableCache>().Clear("config_buffer");
            // The bottom bar lives in the navigation service, not the page; left as it was,
            // _Open's bottom-bar wait would pass on the old buttons.
            Services.GetRequiredService<NavigationUI.FixedNavigationUI>().ClearBottomBar();
            return _Open(site);
        }

        private IRenderedComponent<MainLayout> _Open(ConnectionInformation site, bool connects = true)
        {
            var cut = RenderPage<MultiCameraView>(("SiteID", site.ID), ("CameraID", null));
            // A failed connection never fills the bottom bar, so those tests pass false and wait
            // for the error dialog instead.
            if (connects)
            {
                // The button texts join without separators: "Connections" + "Search" + "Options".
                cut.WaitForAssertion(() => Assert.Equal("ConnectionsSearchOptions", cut.Find("#navui_bottombar").TextContent), TimeSpan.FromSeconds(10));
            }
            return cut;
        }

        /// <summary>
        /// Spacer entries are left out so counts and orders match the real cameras; the list is
        /// read fresh on every call.
        /// </summary>
        private List<CameraSourceManager.CameraSource> _Tiles => Services.GetRequiredService<CameraSourceManager>().Sources.Where(s => !s.IsSpacer()).ToList();

        /// <summary>Waits for the live loop to fetch each tile again; returns the names the tiles show.</summary>
        private List<string> _Refresh(IRenderedComponent<MainLayout> cut)
        {
            // Tiles must exist before they can be blanked.
            cut.WaitForAssertion(() => Assert.NotEmpty(_Tiles), TimeSpan.FromSeconds(5));
            // Blanked on the renderer's dispatcher so the change doesn't race the page's own
            // updates; after this, only a new fetch can satisfy the next wait.
            cut.InvokeAsync(() => _Tiles.ForEach(t => t.ImageURL = string.Empty)).Wait();
            // Each tile must again hold a JPEG data URL, which shows the live loop fetched every
            // camera after the blanking.
            cut.WaitForAssertion(() => Assert.All(_Tiles, t => Assert.StartsWith("data:image/jpeg;base64,iVBORw0KGgo", t.ImageURL)), TimeSpan.FromSeconds(5));
            // Waits for the rendered names to catch up with the tile order before returning them.
            cut.WaitForAssertion(() => Assert.Equal(_Tiles.Select(t => t.Name), _Names(cut)));
            return _Names(cut);
        }

        private static List<string> _Names(IRenderedComponent<MainLayout> cut)
        {
            // The camera name is the text of the left-positioned div inside each draggable tile,
            // in grid order.
            return cut.FindAll("[draggable=true] div[style*=left]").Select(d => d.TextContent.Trim()).ToList();
        }

        /// <summary>
        /// Title, message and buttons come out joined without separators, e.g. "No Access" + "User
        /// Not Authorized" + "Ok".
        /// </summary>
        private string _RootDialog(IRenderedComponent<MainLayout> cut) => cut.Find("#navui_root_dialog .modal-content").TextContent;

        private void _Option(IRenderedComponent<MainLayout> cut, string item)
        {
            Click(cut, "#navui_bottombar", "Options");
            // Retried because the menu dialog appears only after the Options click has been
            // handled.
            cut.WaitForAssertion(() => Click(cut, "#menudialog", item));
        }

        [Fact]
        public void Connect_shows_the_cameras_the_user_may_see_with_live_images()
        {
            var user = Server.Nvrs[0].Users.Single(u => u.Username == "user");
            // Camera ID 1 is hidden from this user, so three of the four tiles remain: Camera 1, 3
            // and 4.
            user.CameraAccess[1] = false;
            try
            {
                var site = SaveSite(user: "user", password: "user");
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
            // Copied before clearing so finally can restore each entry.
            var access = user.CameraAccess.ToDictionary(a => a.Key, a => a.Value);
            // With no camera allowed, the third case logs in but is refused with the no-cameras
            // reason.
            user.CameraAccess.Keys.ToList().ForEach(k => user.CameraAccess[k] = false);
            try
            {
                // The three cases are a wrong password, port 9 giving a network error, and a valid
                // user without camera rights.
                foreach (var (site, reason) in new[] { (SaveSite(password: "wrong"), "Not Authorized"), (SaveSite(port: 9), "Network Error"), (SaveSite(user: "user", password: "user"), "Not Authorized For Any Cameras.") })
                {
                    var cut = _Open(site, false);
                    // Expected text is title, site name, reason and button joined, e.g.
                    // "Connection Failed" + name + "Network Error" + "Ok".
                    cut.WaitForAssertion(() => Assert.Equal("Connection Failed" + site.SiteName + reason + "Ok", _RootDialog(cut)), TimeSpan.FromSeconds(8));
                    Click(cut, "#navui_root_dialog", "Ok");
                    AssertNavigatedTo("sitelist");
                    // Disposed so the next case renders a fresh page.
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
            // The serial number as host makes the page look the NVR up through the cloud; this
            // first connection goes through the device monitor.
            var cut = _Open(SaveSite(host: nvr.SerialNumber, port: 1));
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(5));

            var device = Server.Cloud.Devices[nvr.SerialNumber];
            // The record copy points the device at port 9, so the monitor route fails and the page
            // has to fall back to the gateway.
            Server.Cloud.Devices[nvr.SerialNumber] = device with { Port = 9 };
            try
            {
                await DisposeComponentsAsync();
                var site = SaveSite(host: nvr.SerialNumber, port: 1);
                cut = _Open(site);
                // A longer timeout, as the failed monitor attempt comes before the gateway.
                cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(15));
                // The fallback is recorded on the site object itself: its host becomes the serial
                // number followed by "@gateway".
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
            var site = SaveSite();
            var cut = _Open(site);
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "Camera 1", "Camera 2", "Camera 3", "Camera 4" }, _Refresh(cut));

            // Clicking tile 2 (Camera 3) switches to single view, where no tile is draggable.
            Act(cut, () => cut.FindAll("[draggable=true]")[2].Click());
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[draggable=true]")));
            Assert.Equal("Camera 3", cut.Find("article div[style*=left]").TextContent.Trim());
            // Clicking the single camera returns to the grid.
            Act(cut, () => cut.Find("article div[id^=cameraelement]").Click());
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("[draggable=true]").Count));

            // Dragging tile 0 onto tile 1 swaps them, so camera IDs 0,1,2,3 become 1,0,2,3.
            Act(cut, () => cut.FindAll("[draggable=true]")[0].DragStart());
            Act(cut, () => cut.FindAll("[draggable=true]")[1].Drop());
            cut.WaitForAssertion(() => Assert.Equal(new[] { 1, 0, 2, 3 }, _Tiles.Select(t => t.CameraID)));

            // Reopening shows the swapped order was stored for the site, not just kept by the
            // page.
            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Assert.Equal(new[] { 1, 0, 2, 3 }, _Tiles.Select(t => t.CameraID)), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task Search_checks_the_user_right_and_opens_the_search_page_the_version_and_settings_choose()
        {
            var site = SaveSite();
            var cut = _Open(site);
            cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
            // With default settings, Search opens the legacy search page.
            AssertNavigatedTo($"search/{site.ID}/{site.ID}");

            // Turning legacy search off in the settings routes to the stream search page.
            StoreLocally("settings", "{\"UseLegacySearch\":false}");
            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
            AssertNavigatedTo($"searchstream/{site.ID}/{site.ID}");
            // A per-site key overrides the setting and brings back the legacy page.
            StoreLocally(site.ID + ".LegacySearch", "true");
            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
            AssertNavigatedTo($"search/{site.ID}/{site.ID}");

            var user = Server.Nvrs[0].Users.Single(u => u.Username == "user");
            // With no rights, Search answers with the No Access dialog instead of navigating.
            user.Authorization = 0;
            try
            {
                cut = await _Reopen(SaveSite(user: "user", password: "user"));
                cut.WaitForAssertion(() => Click(cut, "#navui_bottombar", "Search"), TimeSpan.FromSeconds(5));
                cut.WaitForAssertion(() => Assert.Equal("No AccessUser Not AuthorizedOk", _RootDialog(cut)));
            }
            finally
            {
                user.Authorization = 1 | 8 | 64;
            }
        }

        [Fact]
        public void Name_cameras_saves_the_changed_names_to_the_NVR_and_the_tiles_show_them()
        {
            var nvr = Server.Nvrs[1];
            var cut = _Open(SaveSite(nvr: 1));
            // Camera ID 1 shows as "Camera 2"; in the dialog its text box is input 2.
            Assert.Equal("Camera 2", _Refresh(cut)[1]);
            _Option(cut, "Name Cameras");
            cut.WaitForAssertion(() => Assert.Equal("Camera 2", cut.FindAll("#namecameras input.form-control")[2].GetAttribute("value")), TimeSpan.FromSeconds(5));
            Assert.All(cut.FindAll("#namecameras img"), i => Assert.StartsWith("data:image/jpeg;base64,", i.GetAttribute("src")));
            try
            {
                Act(cut, () => cut.FindAll("#namecameras input.form-control")[2].Change("Back Door"));
                // Counted before saving so the wait below sees a new close call, not an earlier
                // one.
                int closed = JSInterop.Invocations["sgHelper.closeRootDialog"].Count;
                Click(cut, "#namecameras .modal-footer", "Save");
                AssertEventually(() => JSInterop.Invocations["sgHelper.closeRootDialog"].Count > closed);
                // The new name reached the NVR, not only the page.
                Assert.Equal("Back Door", nvr.Cameras[1].Name);
                DialogHidden("namecameras");
                cut.WaitForAssertion(() => Assert.Equal("Back Door", _Names(cut)[1]), TimeSpan.FromSeconds(5));

                // the NVR refuses an empty name: the user is told
                _Option(cut, "Name Cameras");
                cut.WaitForAssertion(() => Assert.Equal("Back Door", cut.FindAll("#namecameras input.form-control")[2].GetAttribute("value")), TimeSpan.FromSeconds(5));
                // An empty name is sent; the NVR's refusal text appears in the error dialog and
                // the stored name stays as it was.
                Act(cut, () => cut.FindAll("#namecameras input.form-control")[2].Change(""));
                Click(cut, "#namecameras .modal-footer", "Save");
                cut.WaitForAssertion(() => Assert.Equal("ErrorInvalid camera 1 or empty nameOk", _RootDialog(cut)), TimeSpan.FromSeconds(5));
                Assert.Equal("Back Door", nvr.Cameras[1].Name);
            }
            finally
            {
                nvr.Cameras[1].Name = "Camera 2";
            }
        }

        [Fact]
        public void Name_cameras_refused_for_the_user_goes_on_with_the_live_images()
        {
            var cut = _Open(SaveSite(user: "user", password: "user"));
            _Refresh(cut);
            _Option(cut, "Name Cameras");
            cut.WaitForAssertion(() => Assert.Equal("No AccessUser Not AuthorizedOk", _RootDialog(cut)), TimeSpan.FromSeconds(5));
            // The live loop still refreshes after the refused dialog.
            _Refresh(cut);
        }

        [Fact]
        public async Task Show_hide_cameras_needs_one_camera_and_keeps_the_choice_per_site()
        {
            var site = SaveSite();
            var cut = _Open(site);
            _Refresh(cut);
            Act(cut, () => cut.FindAll("[draggable=true]")[0].DragStart());
            Act(cut, () => cut.FindAll("[draggable=true]")[1].Drop());
            _Option(cut, "Show/Hide Cameras");
            // All four cameras start checked.
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("#multicameraselector input[type=checkbox][checked]").Count), TimeSpan.FromSeconds(5));
            Click(cut, "#multicameraselector .modal-footer", "Clear All");
            Click(cut, "#multicameraselector .modal-footer", "Save");
            // Saving with none checked is refused with an error.
            cut.WaitForAssertion(() => Assert.Equal("ErrorMust select at least one cameraOk", _RootDialog(cut)));

            // Checkbox 3 is camera ID 3, the only one kept.
            Act(cut, () => cut.FindAll("#multicameraselector input[type=checkbox]")[3].Change(true));
            Click(cut, "#multicameraselector .modal-footer", "Save");
            cut.WaitForAssertion(() => Assert.Equal(new[] { 3 }, _Tiles.Select(t => t.CameraID)));
            // Stored per site as a list of camera IDs.
            Assert.Equal(new[] { 3 }, Config.GetSiteData<List<int>>(site.ID, SitedDataEnumeration.DisplayCameras).Result);
            cut = await _Reopen(site);
            cut.WaitForAssertion(() => Assert.Equal(new[] { 3 }, _Tiles.Select(t => t.CameraID)), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task Change_view_is_kept_per_site_and_system_information_and_settings_open()
        {
            var site = SaveSite();
            var cut = _Open(site);
            _Refresh(cut);
            _Option(cut, "Change View");
            // Checkbox 1 turns on the grid, and the selects set 1 row and 3 columns; four cameras
            // no longer fit a 3-tile page, so Back and Next buttons appear.
            Act(cut, () => cut.FindAll("#viewmodeoptions input[type=checkbox]")[1].Change(true));
            Act(cut, () => cut.FindAll("#viewmodeoptions select")[0].Change("1"));
            Act(cut, () => cut.FindAll("#viewmodeoptions select")[1].Change("3"));
            Click(cut, "#viewmodeoptions .modal-footer", "Save");
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("article button").Count(b => b.TextContent is "Back" or "Next")));
            var view = await Config.GetSiteData<ViewModeOptions.ViewChangeArgs>(site.ID, SitedDataEnumeration.SplitModeParams);
            Assert.Equal((true, 1, 3), (view.ViewModeGrid, view.Rows, view.Columns));

            _Option(cut, "System Information");
            cut.WaitForAssertion(() => Assert.Equal(Server.Nvrs[0].SerialNumber, Field(cut, "Serial Number").GetAttribute("value")), TimeSpan.FromSeconds(5));
            Assert.Equal(("10.240", "Direct (IP Address)"), (Field(cut, "Version").GetAttribute("value"), Field(cut, "Connection Mode").GetAttribute("value")));

            _Option(cut, "System Settings");
            AssertNavigatedTo($"settings/{site.ID}");
        }

        [Fact]
        public async Task A_start_camera_is_set_in_single_view_and_reset_in_the_grid()
        {
            var site = SaveSite();
            var cut = _Open(site);
            _Refresh(cut);
            // Single view on tile 2, camera ID 2, which becomes the start camera.
            Act(cut, () => cut.FindAll("[draggable=true]")[2].Click());
            _Option(cut, "Set As Start Camera");
            cut.WaitForAssertion(() => Click(cut, "#navui_root_dialog", "Yes"));
            // Polled because the site is saved after the dialog closes.
            AssertEventually(() => Config.LoadSiteById(site.ID).Result.StartCameraID == 2);

            cut = await _Reopen(site);
            _Refresh(cut);
            _Option(cut, "Reset Start Camera");
            cut.WaitForAssertion(() => Click(cut, "#navui_root_dialog", "Yes"));
            // After the reset the site holds -1 as its start camera.
            AssertEventually(() => Config.LoadSiteById(site.ID).Result.StartCameraID == -1);
        }

        [Fact]
        public void A_frame_cut_short_in_its_header_or_end_marker_gives_no_image()
        {
            // Both inputs end before the data they announce is complete: conversion yields an
            // empty first frame, and the search finds no match.
            Assert.Empty(StreamToByteUtilities.ConvertTo(new byte[] { 9, 8, 8, 9, 0, 0, 0, 1, 0, 0, 0 }).Data[0]);
            Assert.False(StreamToByteUtilities.ContainsBytes(new byte[] { 9, 8, 8, 9 }, new byte[] { 1, 9, 8 }, 1));
        }

        [Fact]
        public async Task A_multi_site_shows_the_cameras_of_all_its_sites_also_after_a_drag()
        {
            var first = SaveSite();
            var second = SaveSite(nvr: 1);
            // A multi-site entry has only a name and member site IDs; its tiles come from both
            // member sites.
            var multi = new ConnectionInformation { SiteName = "Both", Sites = new List<string> { first.ID, second.ID } };
            Config.SaveSite(multi).Wait();

            var cut = _Open(multi);
            // Four cameras from each NVR make eight tiles.
            cut.WaitForAssertion(() => Assert.Equal(8, cut.FindAll("[draggable=true]").Count), TimeSpan.FromSeconds(8));
            // Distinct keeps first-seen order, so the first site's cameras come before the
            // second's.
            Assert.Equal(new[] { first.ID, second.ID }, _Tiles.Select(t => t.connection.ID).Distinct());
            _Option(cut, "System Information");
            cut.WaitForAssertion(() => Assert.Equal(new[] { first.SiteName, second.SiteName }, cut.FindAll("#siteconnectionselector input[readonly]").Select(i => i.GetAttribute("value"))));
            // Picking the second site shows that NVR's information.
            Act(cut, () => cut.FindAll("#siteconnectionselector input[readonly]")[1].Click());
            cut.WaitForAssertion(() => Assert.Equal(Server.Nvrs[1].SerialNumber, Field(cut, "Serial Number").GetAttribute("value")), TimeSpan.FromSeconds(5));

            Act(cut, () => cut.FindAll("[draggable=true]")[0].DragStart());
            // A drag across sites: tile 0 of the first site is dropped on tile 5, which belongs to
            // the second.
            Act(cut, () => cut.FindAll("[draggable=true]")[5].Drop());
            cut = await _Reopen(multi);
            // After reopening all eight tiles still load, so the stored cross-site order lost no
            // camera.
            cut.WaitForAssertion(() => Assert.Equal(8, _Tiles.Count), TimeSpan.FromSeconds(8));
        }
    }
}
