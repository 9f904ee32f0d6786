/*
 * Drives the AddEditSite page through bUnit inside MainLayout and checks what the page validates
 * and stores. Each test seeds sites through ISafeGuardConfiguration and renders the page, passing
 * SiteID to edit a site. It then changes labelled fields and clicks bottom-bar or dialog buttons.
 * Finally it asserts on dialog text, on the address navigated to and on the sites read back
 * through the same service. WaitForAssertion retries the steps that need a later render.
 */
using Microsoft.Extensions.DependencyInjection;
using SafeGuardWebApp.Pages;
using static SafeGuardWebApp.BaseRemoteCalls;
using static SafeGuardWebApp.Shared.GroupSelector;

namespace SafeGuardWebApp.Tests
{
    public class AddEditSiteTests : AppTestContext
    {
        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        private async Task<ConnectionInformation> _SaveSite(string name)
        {
            var site = new ConnectionInformation { SiteName = name, Host = "127.0.0.1", Port = 1000, Username = "admin", Password = "admin", CamerasPerRow = 2, ImageQuality = 3 };
            await Config.SaveSite(site);
            return site;
        }

        /// <summary>
        /// Find throws until a dialog is rendered, so every caller wraps this in WaitForAssertion.
        /// </summary>
        private string _RootDialog(IRenderedComponent<SafeGuardWebApp.Shared.MainLayout> cut)
        {
            return cut.Find("#navui_root_dialog .modal-content").TextContent;
        }

        /// <summary>
        /// Field picks the input or select of the .input-group whose label text matches; a label
        /// with no group throws from First.
        /// </summary>
        private static void _Fill(IRenderedComponent<SafeGuardWebApp.Shared.MainLayout> cut, params (string Label, string Value)[] fields)
        {
            foreach (var field in fields)
            {
                Field(cut, field.Label).Change(field.Value);
            }
        }

        /// <summary>
        /// The checks come in this order. An empty form and a port of 70000, beyond the TCP range 0
        /// to 65535, both give Invalid Entry. Port 1001 passes, but the name Office clashes with
        /// the seeded site. Depot saves and goes to the site list.
        /// </summary>
        [Fact]
        public async Task Save_checks_the_fields_and_stores_the_new_site()
        {
            await _SaveSite("Office");
            var cut = RenderPage<AddEditSite>();
            cut.WaitForAssertion(() => Button(cut, "#navui_bottombar", "Save").Click());
            cut.WaitForAssertion(() => Assert.Contains("Invalid Entry", _RootDialog(cut)));

            _Fill(cut, ("Site Name", "Office"), ("Host", "192.0.2.7"), ("Username", "user"), ("Password", "secret"), ("Port", "70000"));
            Button(cut, "#navui_bottombar", "Save").Click();
            cut.WaitForAssertion(() => Assert.Contains("Invalid Entry", _RootDialog(cut)));

            _Fill(cut, ("Port", "1001"));
            Button(cut, "#navui_bottombar", "Save").Click();
            // The name clash is reported only once the fields are valid: the earlier clicks with
            // this same name gave Invalid Entry.
            cut.WaitForAssertion(() => Assert.Contains("A connection named, Office already exists.", _RootDialog(cut)));

            _Fill(cut, ("Site Name", "Depot"));
            Button(cut, "#navui_bottombar", "Save").Click();
            AssertNavigatedTo("sitelist");
            var saved = (await Config.LoadSites()).Single(s => s.SiteName == "Depot");
            Assert.Equal(("192.0.2.7", 1001, "user", "secret"), (saved.Host, saved.Port, saved.Username, saved.Password));
            // Saved sites reach localStorage under the key "sites"; AppTestContext answers getItem
            // from the last such setItem call.
            Assert.Contains(JSInterop.Invocations["localStorage.setItem"], i => (string)i.Arguments[0] == "sites" && ((string)i.Arguments[1]).Contains("Depot"));
        }

        /// <summary>
        /// With SiteID the fields show the stored site, and the bottom bar offers Save, Cancel,
        /// Delete and Copy in that order. Delete asks first: No keeps the site and Yes removes it.
        /// </summary>
        [Fact]
        public async Task Edit_shows_the_saved_site_and_Delete_asks_first()
        {
            var site = await _SaveSite("Office");
            var cut = RenderPage<AddEditSite>(("SiteID", site.ID));
            cut.WaitForAssertion(() => Assert.Equal("Office", Field(cut, "Site Name").GetAttribute("value")));
            Assert.Equal(("127.0.0.1", "admin", "1000"), (Field(cut, "Host").GetAttribute("value"), Field(cut, "Username").GetAttribute("value"), Field(cut, "Port").GetAttribute("value")));
            Assert.Equal(new[] { "Save", "Cancel", "Delete", "Copy" }, cut.FindAll("#navui_bottombar button").Select(b => b.TextContent));

            Button(cut, "#navui_bottombar", "Delete").Click();
            cut.WaitForAssertion(() => Assert.Contains("Confirm Delete", _RootDialog(cut)));
            Button(cut, "#navui_root_dialog", "No").Click();
            Assert.Single(await Config.LoadSites());

            Button(cut, "#navui_bottombar", "Delete").Click();
            cut.WaitForAssertion(() => Button(cut, "#navui_root_dialog", "Yes").Click());
            AssertNavigatedTo("sitelist");
            Assert.Empty(await Config.LoadSites());
        }

        [Fact]
        public async Task Cancel_leaves_the_saved_site_as_it_was()
        {
            var site = await _SaveSite("Office");
            var cut = RenderPage<AddEditSite>(("SiteID", site.ID));
            // Retried until the stored site has loaded into the form, so the change lands on the
            // loaded values.
            cut.WaitForAssertion(() => _Fill(cut, ("Site Name", "Changed")));
            Button(cut, "#navui_bottombar", "Cancel").Click();
            AssertNavigatedTo("sitelist");
            Assert.Equal("Office", (await Config.LoadSites()).Single().SiteName);
        }

        /// <summary>
        /// Copy proposes the current name with " (Copy of)" appended. A name already in use is
        /// refused, and a free one saves a new site with its own ID and the same host.
        /// </summary>
        [Fact]
        public async Task Copy_saves_the_site_under_a_new_name_that_is_not_in_use()
        {
            var site = await _SaveSite("Office");
            var cut = RenderPage<AddEditSite>(("SiteID", site.ID));
            cut.WaitForAssertion(() => Button(cut, "#navui_bottombar", "Copy").Click());
            cut.WaitForAssertion(() => Assert.Equal("Office (Copy of)", cut.Find("#navui_root_dialog input").GetAttribute("value")));
            cut.Find("#navui_root_dialog input").Change("Office");
            Button(cut, "#navui_root_dialog", "Yes").Click();
            cut.WaitForAssertion(() => Assert.Contains("Site name already in use", _RootDialog(cut)));

            Button(cut, "#navui_bottombar", "Copy").Click();
            cut.WaitForAssertion(() => cut.Find("#navui_root_dialog input").Change("Office 2"));
            Button(cut, "#navui_root_dialog", "Yes").Click();
            AssertNavigatedTo("sitelist");
            var copy = (await Config.LoadSites()).Single(s => s.SiteName == "Office 2");
            Assert.NotEqual(site.ID, copy.ID);
            Assert.Equal(site.Host, copy.Host);
        }

        /// <summary>
        /// Ticking the second checkbox of the article makes Save ask for two or more sites. The
        /// connection selector refuses a single pick. With both seeded sites picked, Both is saved
        /// with Sites holding their IDs, compared sorted because storage order is not checked.
        /// </summary>
        [Fact]
        public async Task A_multi_site_needs_two_or_more_picked_connections()
        {
            await _SaveSite("Office");
            await _SaveSite("Depot");
            var cut = RenderPage<AddEditSite>();
            cut.WaitForAssertion(() => cut.FindAll("article input[type=checkbox]")[1].Change(true));
            _Fill(cut, ("Site Name", "Both"));
            Button(cut, "#navui_bottombar", "Save").Click();
            cut.WaitForAssertion(() => Assert.Contains("Add 2 or more sites to use for multi-site.", _RootDialog(cut)));

            Button(cut, "article", "Add Connection").Click();
            cut.WaitForAssertion(() => cut.FindAll("#siteconnectionselector input[type=checkbox]")[0].Change(true));
            Button(cut, "#siteconnectionselector .modal-footer", "Save").Click();
            cut.WaitForAssertion(() => Assert.Contains("Must select 2 or more connections", _RootDialog(cut)));

            cut.FindAll("#siteconnectionselector input[type=checkbox]")[1].Change(true);
            Button(cut, "#siteconnectionselector .modal-footer", "Save").Click();
            cut.WaitForAssertion(() => Button(cut, "#navui_bottombar", "Save").Click());
            AssertNavigatedTo("sitelist");
            var sites = await Config.LoadSites();
            Assert.Equal(sites.Where(s => s.SiteName != "Both").Select(s => s.ID).OrderBy(i => i), sites.Single(s => s.SiteName == "Both").Sites.OrderBy(i => i));
        }

        /// <summary>
        /// Ticking the first checkbox of the article and giving host, port and credentials turns a
        /// stored multi-site into a single site, whose Sites list is then empty.
        /// </summary>
        [Fact]
        public async Task A_multi_site_saved_as_single_is_a_single_site()
        {
            var multi = new ConnectionInformation { SiteName = "Both", Sites = new List<string> { (await _SaveSite("Office")).ID, (await _SaveSite("Depot")).ID } };
            await Config.SaveSite(multi);
            var cut = RenderPage<AddEditSite>(("SiteID", multi.ID));
            cut.WaitForAssertion(() => cut.FindAll("article input[type=checkbox]")[0].Change(true));
            _Fill(cut, ("Host", "127.0.0.1"), ("Port", "1001"), ("Username", "admin"), ("Password", "admin"));
            Button(cut, "#navui_bottombar", "Save").Click();
            AssertNavigatedTo("sitelist");
            Assert.Empty((await Config.LoadSiteById(multi.ID)).Sites);
        }

        /// <summary>
        /// Group changes in #groupselector are stored at once under "site_groups", before the site
        /// itself is saved, and deleting a group takes X and then Confirm Delete. The group picked
        /// for the site is stored on save under ConnectionGroupID, keyed by the site's ID.
        /// </summary>
        [Fact]
        public async Task Groups_are_added_renamed_deleted_in_two_steps_and_picked_for_the_site()
        {
            var cut = RenderPage<AddEditSite>();
            cut.WaitForAssertion(() => Button(cut, "article", "Change").Click());
            foreach (var name in new[] { "North", "East" })
            {
                cut.WaitForAssertion(() => cut.Find("#groupselector input.form-control").Change(name));
                Button(cut, "#groupselector", "Add New").Click();
            }
            cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("#groupselector input[type=radio]").Count));

            cut.FindAll("#groupselector button").First(b => b.TextContent == "Edit").Click();
            cut.Find("#groupselector input.form-control").Change("South");
            Button(cut, "#groupselector", "Rename").Click();
            // The last X belongs to East, the second group added, so only South remains.
            cut.FindAll("#groupselector button").Last(b => b.TextContent == "X").Click();
            Button(cut, "#groupselector", "Confirm Delete").Click();
            cut.WaitForAssertion(() => Assert.Equal(new[] { "South" }, cut.FindAll("#groupselector input[readonly]").Select(i => i.GetAttribute("value"))));
            Assert.Equal(new[] { "South" }, (await Config.GetSiteData("site_groups", SitedDataEnumeration.SiteGroups, new List<GroupItem>())).Select(g => g.Name));

            cut.Find("#groupselector input[type=radio]").Click();
            Button(cut, "#groupselector .modal-footer", "Use Selected Group").Click();
            cut.WaitForAssertion(() => Assert.Equal("South", Field(cut, "Group").GetAttribute("value")));
            _Fill(cut, ("Site Name", "Office"), ("Host", "127.0.0.1"), ("Username", "admin"), ("Password", "admin"));
            Button(cut, "#navui_bottombar", "Save").Click();
            AssertNavigatedTo("sitelist");
            var site = (await Config.LoadSites()).Single();
            Assert.Equal("South", (await Config.GetSiteData("", SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem>()))[site.ID].Name);
        }
    }
}
