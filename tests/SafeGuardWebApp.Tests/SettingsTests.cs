/*
 * Drives the Settings page against the NVR objects in Server.Nvrs. Each test opens a site through
 * _Open, picks one setting from the dropdown, and then works the bottom bar and the root dialog
 * the way a user would. _Open, _Answer, _Tab and _Choose hold the waits that the page's
 * asynchronous loading needs, so a test acts only once the expected text is on screen. The tests
 * change NVR users, devices, camera names and limits directly. Each test that does so puts them
 * back in a finally block, because later tests read the same objects.
 */
extern alias standin;
using Microsoft.Extensions.DependencyInjection;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Shared;
using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp.Tests
{
    public class SettingsTests : StandInTestContext
    {
        public SettingsTests(StandInFixture fixture) : base(fixture)
        {
        }

        /// <summary>Opens /settings/{site}, waits for the connection, picks the setting and waits for its bottom bar.</summary>
        private IRenderedComponent<MainLayout> _Open(ConnectionInformation site, string setting, string buttons = "SaveExitDelete")
        {
            var cut = RenderPage<Settings>(("SiteID", site.ID));
            // The h2 showing the site name is the first sign that the page found the site, and up
            // to 5 seconds are allowed for it.
            cut.WaitForAssertion(() => Assert.Equal(site.SiteName, cut.Find("article h2").TextContent), TimeSpan.FromSeconds(5));
            // A setting is picked only after BaseRemoteCalls reports this site as connected.
            AssertEventually(() => Services.GetRequiredService<BaseRemoteCalls>().IsConnected(site));
            Act(cut, () => cut.FindAll("a.dropdown-item").First(a => a.TextContent == setting).Click());
            // The bottom bar's text is its button labels run together. For example,
            // "SaveExitDelete" means Save, Exit and Delete in that order, and Quick Camera Setup
            // passes "SaveExit" instead.
            cut.WaitForAssertion(() => Assert.Equal(buttons, cut.Find("#navui_bottombar").TextContent), TimeSpan.FromSeconds(5));
            return cut;
        }

        /// <summary>
        /// Title, message and button labels come back joined with no separator. For example, "User
        /// ManagerPlease enter a usernameOk" is the title "User Manager", the message "Please enter
        /// a username" and the button "Ok".
        /// </summary>
        private static string _Dialog(IRenderedComponent<MainLayout> cut) => cut.Find("#navui_root_dialog .modal-content").TextContent;

        /// <summary>Waits for the root dialog to say this (title, text, buttons) and answers it.</summary>
        private static void _Answer(IRenderedComponent<MainLayout> cut, string text, string button = "Ok")
        {
            // Because the full text is matched first, a different dialog is never answered by
            // mistake; the test fails after 5 seconds instead.
            cut.WaitForAssertion(() => Assert.Equal(text, _Dialog(cut)), TimeSpan.FromSeconds(5));
            Click(cut, "#navui_root_dialog", button);
        }

        /// <summary>
        /// Switches to the user editor tab whose link text matches exactly, such as "Cameras" or
        /// "System". First throws if no link matches.
        /// </summary>
        private static void _Tab(IRenderedComponent<MainLayout> cut, string tab) => Act(cut, () => cut.FindAll("a.nav-link").First(a => a.TextContent == tab).Click());

        [Fact]
        public void Settings_shows_the_site_and_its_settings_and_Quick_Camera_Setup_exits_to_live_view()
        {
            var site = SaveSite();
            var cut = _Open(site, "Quick Camera Setup", "SaveExit");
            // The setting menu must list exactly these four entries, in this order.
            Assert.Equal(new[] { "User Manager", "Quick Camera Setup", "Restart Option", "Camera Management" }, cut.FindAll("a.dropdown-item").Select(a => a.TextContent));
            cut.WaitForAssertion(() => Assert.Equal("QuickCameraSetup", cut.Find("article h3").TextContent));
            Click(cut, "#navui_bottombar", "Exit");
            AssertNavigatedTo($"multicameraview/{site.ID}");

            // A SiteID that matches no saved site sends the user back to the site list.
            RenderPage<Settings>(("SiteID", "unknown"));
            AssertNavigatedTo("sitelist");
        }

        [Fact]
        public void User_Manager_adds_a_user_after_checking_name_and_passwords_and_deletes_it_when_confirmed()
        {
            // SaveSite without an nvr argument is paired with Nvrs[0] here, just as SaveSite(nvr:
            // 1) is paired with Nvrs[1] further down.
            var nvr = Server.Nvrs[0];
            var cut = _Open(SaveSite(), "User Manager");
            // Index 1 is the second dropdown-menu in the article, which lists the add entry
            // followed by the existing users.
            cut.WaitForAssertion(() => Assert.Equal(new[] { "ADD NEW USER", "admin", "user" }, cut.FindAll("article ul.dropdown-menu")[1].Children.Select(li => li.TextContent)), TimeSpan.FromSeconds(5));
            try
            {
                Act(cut, () => cut.FindAll("a.dropdown-item").First(a => a.TextContent == "ADD NEW USER").Click());
                // Saving the blank form is refused first because the username is missing.
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "User ManagerPlease enter a usernameOk");
                Act(cut, () => Field(cut, "Username").Change("carl"));
                Act(cut, () => Field(cut, "Password").Change("pw1"));
                // With a username present, differing passwords (pw1 and pw2) are refused next.
                Act(cut, () => Field(cut, "Re-enter Password").Change("pw2"));
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "User ManagerPasswords do not matchOk");

                Act(cut, () => Field(cut, "Re-enter Password").Change("pw1"));
                // Standard, camera 2 on the Cameras tab and SearchView alone on the System tab are
                // the choices that should produce AuthorityLevel 1, Authorization 1 and camera
                // access {2} below.
                Act(cut, () => cut.Find("input#Standard").Change("on"));
                _Tab(cut, "Cameras");
                Act(cut, () => cut.Find("input[id='2']").Change(true));
                _Tab(cut, "System");
                Act(cut, () => cut.Find("input#SearchView").Change(true));
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "User ManagerUser carl addedOk");
                // Single also fails the test if the save added carl more than once.
                var carl = nvr.Users.Single(u => u.Username == "carl");
                Assert.Equal(("pw1", 1, 1), (carl.Password, carl.AuthorityLevel, carl.Authorization));
                Assert.Equal(new[] { 2 }, carl.CameraAccess.Where(a => a.Value).Select(a => a.Key));
                // After the add, the editor shows carl in its second read-only input.
                cut.WaitForAssertion(() => Assert.Equal("carl", cut.FindAll("article input[readonly]")[1].GetAttribute("value")));

                Click(cut, "#navui_bottombar", "Delete");
                // Cancel on the confirmation must leave the user on the NVR. Only the second
                // Delete, answered with Ok, removes it, and success is then reported in a second
                // dialog.
                _Answer(cut, "ConfirmDelete : carlOkCancel", "Cancel");
                Assert.Contains(nvr.Users, u => u.Username == "carl");
                Click(cut, "#navui_bottombar", "Delete");
                _Answer(cut, "ConfirmDelete : carlOkCancel");
                _Answer(cut, "User ManagerUser deleted successfullyOk");
                Assert.DoesNotContain(nvr.Users, u => u.Username == "carl");
                // After the delete, the user list is back to its starting three entries.
                cut.WaitForAssertion(() => Assert.Equal(new[] { "ADD NEW USER", "admin", "user" }, cut.FindAll("article ul.dropdown-menu")[1].Children.Select(li => li.TextContent)));
            }
            finally
            {
                // This runs even when an assertion fails, so a half-finished run never leaves carl
                // on the NVR for the next test.
                nvr.Users.RemoveAll(u => u.Username == "carl");
            }
        }

        [Fact]
        public void User_Manager_edits_rights_and_the_default_user_refuses_to_delete_it_and_exits_to_live_view()
        {
            var nvr = Server.Nvrs[0];
            // The NVR's own user objects are held here, so the assertions and the finally block
            // read and reset the same instances the page changes.
            var (admin, user) = (nvr.Users.Single(u => u.Username == "admin"), nvr.Users.Single(u => u.Username == "user"));
            var site = SaveSite();
            var cut = _Open(site, "User Manager");
            try
            {
                Act(cut, () => cut.FindAll("a.dropdown-item").First(a => a.TextContent == "user").Click());
                _Tab(cut, "System");
                Act(cut, () => cut.Find("input#ExportVideo").Change(false));
                Act(cut, () => cut.Find("input#Shutdown").Change(true));
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "User ManagerUser user updated successfullyOk");
                // Authorization is a bit set. The finally block writes back 1 | 8 | 64 (73).
                // Clearing ExportVideo and setting Shutdown is expected to give 1 | 16 | 64 (81).
                Assert.Equal(1 | 16 | 64, user.Authorization);

                _Tab(cut, "Authority");
                Act(cut, () => cut.Find("#flexSwitchCheckCheckedDefaultUser").Change(true));
                // Making user the default is expected to take the flag off admin. The switch then
                // becomes disabled, so it cannot be toggled back from this page.
                AssertEventually(() => user.DefaultUser && !admin.DefaultUser);
                cut.WaitForAssertion(() => Assert.True(cut.Find("#flexSwitchCheckCheckedDefaultUser").HasAttribute("disabled")));
                Click(cut, "#navui_bottombar", "Delete");
                // Delete is refused for the default user with a single Ok dialog and no
                // confirmation step, and the user stays on the NVR.
                _Answer(cut, "User ManagerCannot delete default user, set another user as the default.Ok");
                Assert.Contains(user, nvr.Users);

                Click(cut, "#navui_bottombar", "Exit");
                AssertNavigatedTo($"multicameraview/{site.ID}");
            }
            finally
            {
                (user.Authorization, user.DefaultUser, admin.DefaultUser) = (1 | 8 | 64, false, true);
            }
        }

        [Fact]
        public void Camera_Management_saves_an_edited_device_through_the_conversion_API_and_restarts_capture()
        {
            var nvr = Server.Nvrs[1];
            // Copies of the device list and the camera names are taken up front, so the finally
            // block can restore the second NVR position by position.
            var (devices, names) = (nvr.CaptureDevices.ToList(), nvr.Cameras.Select(c => c.Name).ToList());
            var cut = _Open(SaveSite(nvr: 1), "Camera Management");
            try
            {
                // The first card is the add entry, followed by one card per camera. Loading the
                // devices is given 8 seconds.
                cut.WaitForAssertion(() => Assert.Equal(new[] { "Add New Camera", "Camera 1", "Camera 2", "Camera 3", "Camera 4" }, cut.FindAll("#cameraselector .card-title").Select(t => t.TextContent)), TimeSpan.FromSeconds(8));
                // The selector is already listed when the page opens, so the first pick needs no
                // tap on the camera card.
                _Choose(cut, "Camera 2", false);
                cut.WaitForAssertion(() => Assert.Equal("rtsp://127.0.0.1/cam1", Field(cut, "Stream URL").GetAttribute("value")));
                // The form shows the recording option as "SaveContinously", while the saved device
                // further down holds "Continuous" in SaveMode.
                Assert.Equal(("Camera 2", "1280x720", "SaveContinously"), (Field(cut, "Camera Name").GetAttribute("value"), Field(cut, "Decode Resolution").GetAttribute("value"), Field(cut, "Recording Option").GetAttribute("value")));

                // A URL that cannot be parsed is refused with "Invalid Entry".
                Act(cut, () => Field(cut, "Stream URL").Change("rtsp://[bad"));
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "SaveInvalid EntryOk");
                Act(cut, () => Field(cut, "Stream URL").Change("rtsp://10.0.0.2/live"));
                Act(cut, () => Field(cut, "Camera Name").Change("Garage"));
                // Counting restarts before the save lets the check below require exactly one new
                // restart, of kind RestartCapture.
                int restarts = nvr.Restarts.Count;
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "SaveSuccessfulOk");
                // Index 1 is Camera 2. Its decode size is unchanged while the name and URL take
                // the edited values, and the camera list's name follows the device name.
                Assert.Equal(("Garage", "rtsp://10.0.0.2/live", "1280x720", "Continuous"), (nvr.CaptureDevices[1].DeviceName, nvr.CaptureDevices[1].StreamUrl, nvr.CaptureDevices[1].DecodeSize, nvr.CaptureDevices[1].SaveMode));
                Assert.Equal("Garage", nvr.Cameras[1].Name);
                Assert.Equal("RestartCapture", nvr.Restarts.Skip(restarts).Single().Kind);

                // a second save in the same visit keeps the first
                _Choose(cut, "Camera 3");
                cut.WaitForAssertion(() => Assert.Equal("Camera 3", Field(cut, "Camera Name").GetAttribute("value")));
                Act(cut, () => Field(cut, "Camera Name").Change("Porch"));
                Click(cut, "#navui_bottombar", "Save");
                _Answer(cut, "SaveSuccessfulOk");
                // Only indexes 1 and 2 changed, and the other device names are untouched.
                Assert.Equal(new[] { "Camera 1", "Garage", "Porch", "Camera 4" }, nvr.CaptureDevices.Select(d => d.DeviceName));
            }
            finally
            {
                // Restores the recorded devices and names by position, even after a failure.
                nvr.CaptureDevices.Clear();
                nvr.CaptureDevices.AddRange(devices);
                for (int i = 0; i < names.Count; i++)
                {
                    nvr.Cameras[i].Name = names[i];
                }
            }
        }

        [Fact]
        public void Camera_Management_asks_before_leaving_unsaved_changes_cannot_add_when_all_slots_are_taken_and_exits()
        {
            var nvr = Server.Nvrs[1];
            var site = SaveSite(nvr: 1);
            // With four cameras already present, a limit of 4 leaves no slot for Add New Camera.
            // The finally block writes 8 back.
            nvr.MaximumSupportedCameras = 4;
            try
            {
                var cut = _Open(site, "Camera Management");
                _Choose(cut, "Camera 1", false);
                cut.WaitForAssertion(() => Assert.Equal("Camera 1", Field(cut, "Camera Name").GetAttribute("value")));
                Act(cut, () => Field(cut, "Camera Name").Change("Changed"));
                // Switching cameras with an unsaved edit asks first. The dialog has the title
                // "Continue ?", a message naming Camera 1, and the buttons Yes and No.
                _Choose(cut, "Camera 4");
                _Answer(cut, "Continue ?Camera 1(Select No, to save first)YesNo", "No");
                // No cancels the switch and keeps the edited name in the form.
                Assert.Equal("Changed", Field(cut, "Camera Name").GetAttribute("value"));
                _Choose(cut, "Camera 4");
                _Answer(cut, "Continue ?Camera 1(Select No, to save first)YesNo", "Yes");
                cut.WaitForAssertion(() => Assert.Equal("Camera 4", Field(cut, "Camera Name").GetAttribute("value")));
                // After Yes, going back to Camera 1 shows its stored name, so the discarded edit
                // was never saved.
                _Choose(cut, "Camera 1");
                cut.WaitForAssertion(() => Assert.Equal("Camera 1", Field(cut, "Camera Name").GetAttribute("value")));

                _Choose(cut, "Add New Camera");
                cut.WaitForAssertion(() => Assert.Equal("New Camera", Field(cut, "Camera Name").GetAttribute("value")));
                Act(cut, () => Field(cut, "Stream URL").Change("rtsp://10.0.0.5/live"));
                Click(cut, "#navui_bottombar", "Save");
                // At the limit, saving a new camera is refused and the device count stays at 4.
                _Answer(cut, "SaveCannot Add New DeviceOk");
                Assert.Equal(4, nvr.CaptureDevices.Count);

                Click(cut, "#navui_bottombar", "Exit");
                AssertNavigatedTo($"multicameraview/{site.ID}");
            }
            finally
            {
                nvr.MaximumSupportedCameras = 8;
            }
        }

        [Fact]
        public void Camera_Management_adds_each_new_camera_from_its_own_defaults_on_a_free_number()
        {
            var nvr = Server.Nvrs[1];
            var devices = nvr.CaptureDevices.ToList();
            var cut = _Open(SaveSite(nvr: 1), "Camera Management");
            try
            {
                _Choose(cut, "Camera 2", false);
                cut.WaitForAssertion(() => Assert.Equal("Camera 2", Field(cut, "Camera Name").GetAttribute("value")), TimeSpan.FromSeconds(8));
                foreach (var name in new[] { "Side Gate", "Garden" })
                {
                    _Choose(cut, "Add New Camera");
                    // Every pass must show the same defaults: "New Camera", 5 fps, SaveOnMotion, 1
                    // second before and 10 seconds after. This holds even after the previous pass
                    // saved an edited camera, so a new form is never prefilled from the last one.
                    cut.WaitForAssertion(() => Assert.Equal(("New Camera", "5", "SaveOnMotion", "1", "10"), (Field(cut, "Camera Name").GetAttribute("value"), Field(cut, "Maximum FPS").GetAttribute("value"),
                        Field(cut, "Recording Option").GetAttribute("value"), Field(cut, "Pre-Record Seconds").GetAttribute("value"), Field(cut, "Post-Record Seconds").GetAttribute("value"))));
                    Act(cut, () => Field(cut, "Camera Name").Change(name));
                    Act(cut, () => Field(cut, "Stream URL").Change("rtsp://10.0.0.5/live"));
                    Click(cut, "#navui_bottombar", "Save");
                    _Answer(cut, "SaveSuccessfulOk");
                    // After the save, the card the user taps to change cameras carries the new
                    // name.
                    Assert.Equal(name, cut.FindAll(".card").First(c => c.TextContent.Contains("Tap to change")).QuerySelector(".card-title").TextContent);
                }
                // New devices are appended after the existing four, in the order they were added.
                Assert.Equal(new[] { "Camera 1", "Camera 2", "Camera 3", "Camera 4", "Side Gate", "Garden" }, nvr.CaptureDevices.Select(d => d.DeviceName));
            }
            finally
            {
                nvr.CaptureDevices.Clear();
                nvr.CaptureDevices.AddRange(devices);
                // Removes cameras whose ID is at or beyond the original device count. With four
                // devices that means IDs 4 and up, which is where the added cameras are expected
                // to land.
                nvr.Cameras.RemoveAll(c => c.ID >= devices.Count);
            }
        }

        /// <summary>Taps the camera card and picks a camera in the selector.</summary>
        private static void _Choose(IRenderedComponent<MainLayout> cut, string camera, bool tap = true)
        {
            // Later picks first open the selector through the card showing "Tap to change". The
            // first pick on a page passes false because the selector is already listed.
            if (tap)
            {
                Act(cut, () => cut.FindAll(".card").First(c => c.TextContent.Contains("Tap to change")).Click());
            }
            // The null-conditional skips selector cards that have no title instead of throwing.
            Act(cut, () => cut.FindAll("#cameraselector .card").First(c => c.QuerySelector(".card-title")?.TextContent == camera).Click(), 8);
        }
    }
}
