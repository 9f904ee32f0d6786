/*
 * Exercises the login dialog and the account flows built on it against a simulated server whose
 * cloud accounts, tables, queues and verification codes each test seeds and then inspects
 * directly. The helpers drive the rendered MainLayout: _LoginPage waits past the first render,
 * _Login fills and submits the form, _Type and _Click do the lookup and the event in one
 * dispatcher call, and _Placeholder reads status messages shown as input placeholders. A second
 * context, Browser, shares the same fixture to model another start of the app. Tests either copy
 * the localStorage writes across to it or give it the same user ID, and then check what carries
 * over.
 */
extern alias standin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NavigationUI;
using SafeGuard.Core.Utilities.Logging;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Pages.Login;
using SafeGuardWebApp.Shared;
using standin::SafeGuardStandIn;

namespace SafeGuardWebApp.Tests
{
    public class LoginTests : StandInTestContext
    {
        /// <summary>
        /// Kept so that tests can build a Browser on the same fixture, and so on the same server,
        /// as this context.
        /// </summary>
        private readonly StandInFixture _fixture;

        public LoginTests(StandInFixture fixture) : base(fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Resolved from this context's services on each access, so it is never the configuration
        /// of a Browser context.
        /// </summary>
        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        /// <summary>Another start of the app (or another browser profile) against the same stand-in.</summary>
        private class Browser : StandInTestContext
        {
            public Browser(StandInFixture fixture) : base(fixture)
            {
            }

            public ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();
        }

        private string _Account(string password = "secret1")
        {
            string email = Guid.NewGuid().ToString("N")[..8] + "@example.com";
            Server.Cloud.Accounts[email] = new CloudAccount { EmailAddress = email, Password = password, UserKey = CloudService.UserKeyOf(email) };
            return email;
        }

        /// <summary>The login page, once it has loaded the settings and drawn its bottom bar.</summary>
        private IRenderedComponent<MainLayout> _LoginPage()
        {
            var cut = RenderPage<LoginDialog>();
            var page = cut.FindComponent<LoginDialog>();
            // RenderCount counts renders of LoginDialog itself; waiting for more than one skips
            // the first render, before the page has settled, so later button lookups find the bar
            // and form.
            page.WaitForState(() => page.RenderCount > 1);
            return cut;
        }

        private IRenderedComponent<MainLayout> _Login(string email, string password, bool remember = false)
        {
            var cut = _LoginPage();
            if (remember)
            {
                // The first checkbox on the login page is taken to be Remember Me; it is set
                // before typing so the submit sees it.
                cut.Find("input[type=checkbox]").Change(true);
            }
            _Type(cut, "eMail", email.ToUpper());
            _Type(cut, "Password", password);
            _Click(cut, "Login");
            return cut;
        }

        /// <summary>Finds and acts on the dispatcher, so that no render comes in between.</summary>
        private static void _Click(IRenderedComponent<MainLayout> cut, string text, string scope = ".page .page")
        {
            // Wait blocks until the dispatcher has run the click handler. The default scope ".page
            // .page" keeps the search inside the nested page; dialog buttons pass ".modal-footer"
            // instead.
            cut.InvokeAsync(() => Button(cut, scope, text).Click()).Wait();
        }

        private static void _Type(IRenderedComponent<MainLayout> cut, string label, string value)
        {
            // The label "code" is special: the verification code box is found by its placeholder
            // text, every other field by its label.
            cut.InvokeAsync(() => (label == "code" ? cut.Find("input[placeholder='Enter code here']") : Field(cut, label)).Change(value)).Wait();
        }

        private string _Placeholder(IRenderedComponent<MainLayout> cut, string label)
        {
            // Messages appear as the placeholder of the input in the .input-group whose
            // .input-group-text equals the label, e.g. "ERROR" or "Alert"; First throws while no
            // such group exists, which lets WaitForAssertion retry.
            return cut.FindAll(".input-group").First(g => g.QuerySelector(".input-group-text")?.TextContent.Trim() == label).QuerySelector("input").GetAttribute("placeholder");
        }

        private void _BottomBar<T>(IRenderedComponent<T> cut, string text) where T : IComponent
        {
            // Invokes the bottom bar button's callback through FixedNavigationUI rather than
            // through markup; Single needs exactly one button with that text. The task is not
            // awaited, so callers wait on the result with WaitForAssertion.
            cut.InvokeAsync(() => Services.GetRequiredService<FixedNavigationUI>().GetBottomBarButtons().SelectionButtons.Single(b => b.DisplayText == text).Callback(text));
        }

        private static string[] _SiteNames<T>(IRenderedComponent<T> cut) where T : IComponent
        {
            // Each listed site is an input in an accordion body whose placeholder holds the site
            // name, in page order.
            return cut.FindAll(".accordion-body input.form-control").Select(i => i.GetAttribute("placeholder")).ToArray();
        }

        [Fact]
        public void Login_shows_the_services_error_then_lists_the_sites_kept_in_the_cloud_for_the_account()
        {
            string email = _Account();
            // Before login the browser's own storage holds one site, "Local"; the cloud table for
            // the account holds a different one, "Cloud", so the list shows which source is used.
            StoreLocally("settings", "{\"ShowConnectionVitals\":false}");
            StoreLocally("sites", "[{\"ID\":\"l1\",\"SiteName\":\"Local\"}]");
            Server.Cloud.Tables[CloudService.UserKeyOf(email) + "/sites"] = "[{\"ID\":\"c1\",\"SiteName\":\"Cloud\",\"Host\":\"127.0.0.1\"}]";
            var list = Render<SiteList>();
            list.WaitForAssertion(() => Assert.Equal(new[] { "Local" }, _SiteNames(list)), TimeSpan.FromSeconds(5));

            var cut = _Login(email, "wrong-password");
            cut.WaitForAssertion(() => Assert.Equal("Invalid email or password", _Placeholder(cut, "ERROR")));
            _Type(cut, "Password", "secret1");
            _Click(cut, "Login");
            AssertNavigatedTo("sitelist");
            // A successful login stores the account's user key as the configuration's user ID.
            Assert.Equal(CloudService.UserKeyOf(email), Config.GetUserID());

            list = Render<SiteList>();
            list.WaitForAssertion(() => Assert.Equal(new[] { "Cloud" }, _SiteNames(list)), TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void Remember_Me_logs_in_on_the_next_start_and_Logout_returns_to_the_browsers_own_storage()
        {
            string email = _Account();
            _Login(email, "secret1", remember: true);
            AssertNavigatedTo("sitelist");

            using var next = new Browser(_fixture);
            // Replays every localStorage.setItem call of this context into the new Browser in the
            // same order, so later writes to a key win as they did here.
            foreach (var write in JSInterop.Invocations["localStorage.setItem"])
            {
                next.JSInterop.JSRuntime.InvokeVoidAsync("localStorage.setItem", write.Arguments[0], write.Arguments[1]);
            }
            next.Render<SiteList>();
            // SpinUntil returns false on timeout without throwing; the next Assert.Equal is what
            // reports a failure.
            SpinWait.SpinUntil(() => next.Config.GetUserID() != "", TimeSpan.FromSeconds(5));
            Assert.Equal(CloudService.UserKeyOf(email), next.Config.GetUserID());

            var cut = _LoginPage();
            // While logged in, the login page shows the account's address in its h4 and offers
            // Logout.
            Assert.Equal(email, cut.Find("h4").TextContent);
            _Click(cut, "Logout");
            AssertEventually(() => Config.GetUserID() == "");
            // The last write to "stashed_userid" is the JSON form of an empty string, the two
            // characters "".
            Assert.Equal("\"\"", JSInterop.Invocations["localStorage.setItem"].Last(i => (string)i.Arguments[0] == "stashed_userid").Arguments[1]);
        }

        [Fact]
        public void New_Account_checks_the_form_sends_a_code_and_creates_the_account_with_it()
        {
            string email = Guid.NewGuid().ToString("N")[..8] + "@example.com";
            var cut = _LoginPage();
            _BottomBar(cut, "New Account");
            // Passes once a "Create Account" button can be found, i.e. the dialog has switched to
            // the new account form.
            cut.WaitForAssertion(() => Button(cut, ".page .page", "Create Account"));
            _Type(cut, "eMail", email);
            _Type(cut, "Password", "secret1");
            _Type(cut, "Re-enter Password", "secret2");
            _Click(cut, "Create Account");
            // The two passwords differ ("secret1" and "secret2"), and the form is refused with
            // this message.
            cut.WaitForAssertion(() => Assert.Equal("Email or password invalid.", _Placeholder(cut, "ERROR")));

            _Type(cut, "Re-enter Password", "secret1");
            _Click(cut, "Create Account");
            cut.WaitForAssertion(() => Assert.Equal("Code sent, check your email.", _Placeholder(cut, "Alert")));
            _Click(cut, "Re-Send Code");
            // Only the start of the re-send message is checked.
            cut.WaitForAssertion(() => Assert.StartsWith("Code send again, ", _Placeholder(cut, "Alert")));

            _Type(cut, "code", "000000x");
            _Click(cut, "Verify");
            cut.WaitForAssertion(() => Assert.Equal("Invalid Code", _Placeholder(cut, "ERROR")));
            // The valid code is read from the cloud's record for the address.
            _Type(cut, "code", Server.Cloud.VerificationCodes[email].Code);
            _Click(cut, "Verify");
            cut.WaitForAssertion(() => Assert.Equal("Account created, please login.", _Placeholder(cut, "Alert")));
            // The created account carries the password typed in the form.
            Assert.Equal("secret1", Server.Cloud.Accounts[email].Password);
        }

        [Fact]
        public void Forgot_Password_verifies_the_emailed_code_and_sets_the_new_password()
        {
            string email = _Account("oldpass1");
            var cut = _LoginPage();
            _Click(cut, "Forgot Password");
            _Type(cut, "eMail", email);
            _Click(cut, "Send Code");
            cut.WaitForAssertion(() => Assert.Equal("Code sent, check your email.", _Placeholder(cut, "Alert")));

            // "x" is a wrong code, so Verify must fail before the real code is tried.
            _Type(cut, "code", "x");
            _Click(cut, "Verify");
            cut.WaitForAssertion(() => Assert.Equal("Invalid Code", _Placeholder(cut, "ERROR")));
            _Type(cut, "code", Server.Cloud.VerificationCodes[email].Code);
            _Click(cut, "Verify");
            cut.WaitForAssertion(() => Button(cut, ".page .page", "Reset"));

            _Type(cut, "Password", "newpass1");
            _Type(cut, "Re-enter Password", "newpass2");
            _Click(cut, "Reset");
            // "newpass1" and "newpass2" differ, so Reset is refused and the stored password stays
            // "oldpass1".
            cut.WaitForAssertion(() => Assert.Equal("Passwords do not match.", _Placeholder(cut, "ERROR")));
            _Type(cut, "Password", "newpass1");
            _Type(cut, "Re-enter Password", "newpass1");
            _Click(cut, "Reset");
            cut.WaitForAssertion(() => Assert.Equal("Password reset, please login.", _Placeholder(cut, "Alert")));
            Assert.Equal("newpass1", Server.Cloud.Accounts[email].Password);
        }

        [Fact]
        public async Task Delete_Account_asks_for_the_password_and_deletes_the_account_on_OK()
        {
            string email = _Account();
            _Login(email, "secret1", remember: true);
            AssertNavigatedTo("sitelist");
            // The login rendered above is disposed, so the next _LoginPage renders afresh in the
            // same context.
            await DisposeComponentsAsync();

            var cut = _LoginPage();
            _BottomBar(cut, "Delete Account");
            // The delete form opens with the logged-in address already filled in.
            cut.WaitForAssertion(() => Assert.Equal(email, Field(cut, "eMail").GetAttribute("value")));
            _Type(cut, "Password", "secret1");
            _Click(cut, "Delete Account");
            // Delete Account asks first: the modal footer holds Ok and Cancel, in that order.
            cut.WaitForAssertion(() => Assert.Equal(new[] { "Ok", "Cancel" }, cut.FindAll(".modal-footer button").Select(b => b.TextContent)));
            _Click(cut, "Ok", ".modal-footer");

            cut.WaitForAssertion(() => Assert.Equal("Account Deleted", _Placeholder(cut, "Alert")));
            Assert.False(Server.Cloud.Accounts.ContainsKey(email));
            // Deleting also logs out: the user ID is empty and the stashed user ID is cleared.
            Assert.Equal("", Config.GetUserID());
            Assert.Equal("\"\"", JSInterop.Invocations["localStorage.setItem"].Last(i => (string)i.Arguments[0] == "stashed_userid").Arguments[1]);
        }

        [Fact]
        public async Task Remote_debugging_sends_the_log_lines_of_the_next_Connect_to_the_queue_of_the_Remote_Log_ID()
        {
            string email = _Account();
            // AutoHideTimeout 20 in the cloud settings is a marker: seeing "20" in the select
            // shows the settings page has loaded them before anything is changed.
            Server.Cloud.Tables[CloudService.UserKeyOf(email) + "/settings"] = "{\"AutoHideTimeout\":20,\"ShowConnectionVitals\":false}";
            _Login(email, "secret1");
            AssertNavigatedTo("sitelist");
            await DisposeComponentsAsync();
            var cut = Render<SystemSettings>();
            cut.WaitForAssertion(() => Assert.Equal("20", cut.Find("select").GetAttribute("value")));
            // The Remote Debugging checkbox is found through its sibling input whose value is
            // "Enable Remote Debugging".
            cut.Find("input[value='Enable Remote Debugging']").ParentElement.QuerySelector("input[type=checkbox]").Change(true);
            _BottomBar(cut, "Save");
            // Waits until the saved settings reach the cloud table with RemoteDebugging set.
            SpinWait.SpinUntil(() => Server.Cloud.Tables.GetValueOrDefault(CloudService.UserKeyOf(email) + "/settings", "").Contains("\"RemoteDebugging\":true"), TimeSpan.FromSeconds(5));
            Server.Cloud.Tables[CloudService.UserKeyOf(email) + "/sites"] = "[{\"ID\":\"c1\",\"SiteName\":\"Office\",\"Host\":\"127.0.0.1\"}]";

            var list = Render<SiteList>();
            list.WaitForAssertion(() => Button(list, ".accordion-body", "Connect"), TimeSpan.FromSeconds(5));
            await list.InvokeAsync(() => Button(list, ".accordion-body", "Connect").Click());
            AssertNavigatedTo("multicameraview/c1");
            var logger = (RemoteLogging)Services.GetRequiredService<ILogger>();
            // The log ID is exactly six digits.
            Assert.Matches("^[0-9]{6}$", logger.GetLogID());
            logger.Write(Loglevel.Info, "Test", "remote line");

            // The queue is named "remotelogging-" plus the log ID; this waits until the written
            // line has arrived.
            SpinWait.SpinUntil(() => Server.Cloud.Queues.TryGetValue("remotelogging-" + logger.GetLogID(), out var q) && q.Any(m => m.EndsWith("Test: remote line")), TimeSpan.FromSeconds(5));
            // Each queued line starts with a bracketed number and a comma and ends with "[Info]
            // Test: remote line".
            Assert.Matches(@"^\[\d+\],.*\[Info\] Test: remote line$", Server.Cloud.Queues["remotelogging-" + logger.GetLogID()].Last(m => m.Contains("remote line")));
            // After the Connect the cloud settings hold RemoteDebugging false again, so the
            // setting covers one Connect.
            Assert.Contains("\"RemoteDebugging\":false", Server.Cloud.Tables[CloudService.UserKeyOf(email) + "/settings"]);
        }

        [Fact]
        public async Task Camera_positions_written_to_the_cloud_read_back_the_same_on_another_start()
        {
            string email = _Account();
            // No login UI is used here: the user ID is set directly, and the Browser below sets
            // the same one.
            Config.SetUserID(CloudService.UserKeyOf(email), email);
            var positions = new List<(string, int)> { ("c1", 2), ("c2", 0) };
            await Config.SetSiteData("site1", SitedDataEnumeration.CameraPositions, positions);

            using var next = new Browser(_fixture);
            next.Config.SetUserID(CloudService.UserKeyOf(email), email);
            // The empty list is the fallback; reading back an equal list of (camera, position)
            // pairs shows the data came from the cloud, not from this context.
            Assert.Equal(positions, await next.Config.GetSiteData("site1", SitedDataEnumeration.CameraPositions, new List<(string, int)>()));
        }
    }
}
