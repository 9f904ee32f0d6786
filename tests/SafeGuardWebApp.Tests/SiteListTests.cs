extern alias standin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using SafeGuardWebApp.Pages;
using static SafeGuardWebApp.BaseRemoteCalls;
using static SafeGuardWebApp.Shared.GroupSelector;

namespace SafeGuardWebApp.Tests
{
    public class SiteListTests : StandInTestContext
    {
        public SiteListTests(StandInFixture fixture) : base(fixture)
        {
        }

        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        private ConnectionInformation Site(string name, int port = 0, string password = "admin", params ConnectionInformation[] sites)
        {
            // A port of 0 means the first NVR's port. Any other value is used as given, for
            // example 9 for the site expected to show "No Connection".
            var site = new ConnectionInformation { SiteName = name, Host = "127.0.0.1", Port = port == 0 ? Server.Nvrs[0].Port : port, Username = "admin", Password = password };
            // Child sites are stored by key, which makes this entry a group of connections, as
            // with "Both" below.
            site.Sites = sites.Select(s => s.GetKey()).ToList();
            // The result is discarded here, and the tests read site.ID after this call.
            site.GetKey();
            return site;
        }

        [Fact]
        public async Task Sites_are_listed_by_group_and_Find_filters_them_by_name()
        {
            var sites = new[] { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot" }.Select(n => Site(n)).ToList();
            var north = new GroupItem { ID = Guid.NewGuid().ToString(), Name = "North" };
            await Config.SaveSites(sites);
            await Config.SetSiteData("site_groups", SitedDataEnumeration.SiteGroups, new List<GroupItem> { north });
            // Only Foxtrot (index 5) is assigned to North, so the other five stay under the
            // Connections group.
            await Config.SetSiteData("", SitedDataEnumeration.ConnectionGroupID, new Dictionary<string, GroupItem> { [sites[5].ID] = north });
            StoreLocally("settings", "{\"ShowConnectionVitals\":false}");

            var cut = Render<SiteList>();
            cut.WaitForAssertion(() => Assert.Equal(new[] { "Connections", "North" }, cut.FindAll(".accordion-header").Select(h => h.TextContent.Trim())), TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "Foxtrot" }, cut.FindAll(".accordion-item")[1].QuerySelectorAll("input.form-control").Select(i => i.GetAttribute("placeholder")));
            // Each site has one Connect and one Edit button, so six of each means Foxtrot is not
            // also listed under Connections.
            Assert.Equal(6, cut.FindAll("button").Count(b => b.TextContent == "Connect"));
            Assert.Equal(6, cut.FindAll("button").Count(b => b.TextContent == "Edit"));

            // The Find input is used only after the page has called closeRootDialog at least once.
            cut.WaitForAssertion(() => Assert.NotEmpty(JSInterop.Invocations["sgHelper.closeRootDialog"]), TimeSpan.FromSeconds(5));
            cut.Find("input[type=text]").Input("ha");
            // Matching is by substring: "ha" occurs in Alpha and Charlie and in no other name.
            Assert.Equal(new[] { "Alpha", "Charlie" }, cut.FindAll("#findresults input.form-control").Select(i => i.GetAttribute("placeholder")));
            cut.Find("input[type=text]").Input("zulu");
            Assert.Contains("No Matches", cut.Markup);
            Button(cut, ".input-group", "Clr").Click();
            Assert.DoesNotContain("No Matches", cut.Markup);
            Assert.Empty(cut.FindAll("#findresults"));

            cut.FindAll(".accordion-button").Single(b => b.TextContent.Contains("North")).Click();
            // Disposing and rendering again checks that the open state of the North section is
            // kept across visits.
            await DisposeComponentsAsync();
            cut = Render<SiteList>();
            cut.WaitForAssertion(() => Assert.Contains("show", cut.FindAll(".accordion-item")[1].QuerySelector(".accordion-collapse").ClassName), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task Vitals_badges_and_the_summary_come_from_what_the_stand_in_found()
        {
            var good = Site("Good");
            var bad_login = Site("Bad Login", password: "wrong");
            var gone = Site("Gone", port: 9);
            await Config.SaveSites(new List<ConnectionInformation> { good, bad_login, gone, Site("Both", 0, "admin", good, bad_login) });
            // This stored entry names a connection ID that matches no saved site, so it must add
            // no badge and must not change the summary.
            StoreLocally("", "{\"deleted\":{\"ConnectionID\":\"deleted\",\"Connectable\":true}}");
            var nvr = Server.Nvrs[0];
            // Adding 1 - Day days to today gives the first of the month. For example, on the 17th
            // it moves back 16 days.
            var month = DateTime.Today.AddDays(1 - DateTime.Today.Day);
            // Counts the days of this month on which any camera of the first NVR has a recording
            // between that midnight and the next. The badge of the Good site must show this count.
            int days = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Count(d => nvr.Cameras.Any(c => c.HasRecording(month.AddDays(d), month.AddDays(d + 1))));

            var cut = RenderPage<SiteList>();
            var page = cut.FindComponent<SiteList>();
            cut.WaitForAssertion(() =>
            {
                // Badges follow the site names in alphabetical order: Bad Login, Both, Gone, Good.
                // Both reports on its two child sites, and one of them has the wrong password.
                Assert.Equal(new[] { "Invalid Login", "2 Connections, 1 Not Ok", "No Connection", "Version 10.240, Days : " + days },
                    page.FindAll(".badge").Select(b => b.TextContent));
                Assert.Contains("bg-success", page.FindAll(".badge")[3].ClassName);
                // Only Good counts as Ok; the other three, including the group, count as Not Ok.
                Assert.Equal("1 Ok, 3 Not Ok", Button(cut, "#navui_bottombar", "1 Ok, 3 Not Ok").TextContent);
            }, TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task A_vitals_check_the_browser_fails_leaves_the_page_without_an_unhandled_error()
        {
            // Only the encrypt call made with "no-crypto" throws. The site's password is that same
            // value, so its vitals check hits the failure.
            JSInterop.Setup<string>("sgHelper.encrypt", "no-crypto").SetException(new JSException("crypto.subtle is undefined"));
            await Config.SaveSites(new List<ConnectionInformation> { Site("Plain HTTP", password: "no-crypto") });

            var cut = RenderPage<SiteList>();
            AssertEventually(() => JSInterop.Invocations["sgHelper.encrypt"].Any(i => (string)i.Arguments[0] == "no-crypto"), 10);
            await cut.InvokeAsync(() => { });        // what the failed check posted to the browser thread has run by the next round trip
            // Finding the "Waiting..." button on the renderer's dispatcher, after the failed check
            // has run, shows the page is still rendered.
            await cut.InvokeAsync(() => Button(cut, "#navui_bottombar", "Waiting..."));
        }

        [Fact]
        public async Task Connect_opens_the_live_view_of_the_site_and_its_start_camera()
        {
            var site = Site("Office");
            site.StartCameraID = 2;
            await Config.SaveSites(new List<ConnectionInformation> { site });
            StoreLocally("settings", "{\"ShowConnectionVitals\":false}");

            var cut = Render<SiteList>();
            // Clicking inside WaitForAssertion retries until the Connect button exists.
            // StartCameraID becomes the last segment of the live view address.
            cut.WaitForAssertion(() => Button(cut, ".accordion-body", "Connect").Click(), TimeSpan.FromSeconds(5));
            AssertNavigatedTo($"multicameraview/{site.ID}/2");

            Button(cut, ".accordion-body", "Edit").Click();
            AssertNavigatedTo($"addeditsite/{site.ID}");
        }
    }
}
