/*
 * Tests the Search page, which steps through recorded still frames of a camera, and its Cameras,
 * Time, Date and Options dialogs, including resolution, clip creation and the clip list. The
 * constructor sets the recordings of the first four cameras, clears the cloud's clips and saves a
 * site. _Open renders the page as the live view does and can wait for the first frame. A frame is
 * checked by the time in the second label together with the start of the image source, and
 * _FrameSize reads the image's width and height. Tests that change the NVR user's rights undo the
 * change in finally, since the server outlives each test.
 */
extern alias standin;
using System.Buffers.Binary;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Shared;
using standin::SafeGuardStandIn;
using static SafeGuardWebApp.BaseRemoteCalls;
using Page = Bunit.IRenderedComponent<SafeGuardWebApp.Shared.MainLayout>;

namespace SafeGuardWebApp.Tests
{
    public class SearchTests : StandInTestContext
    {
        private static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// A different day of this month: yesterday, or on the 1st the 2nd, so the Date test finds
        /// both days marked in one month.
        /// </summary>
        private static readonly DateTime Other = Today.Day > 1 ? Today.AddDays(-1) : Today.AddDays(1);
        private readonly ConnectionInformation _site;

        /// <summary>Camera 1 recorded today 05:20-05:50 and another day 08:10-08:40, Camera 2 from yesterday to the end of today, Camera 3 only yesterday, Camera 4 today 05:30-05:40.</summary>
        public SearchTests(StandInFixture fixture) : base(fixture)
        {
            var nvr = Server.Nvrs[0];
            // Each tuple is (day, start minute, length in minutes); e.g. (Today, 320, 30) is 05:20
            // to 05:50 and (yesterday, 0, 2879) runs from midnight yesterday to 23:59 today.
            var recorded = new[] { new[] { (Today, 320, 30), (Other, 490, 30) }, new[] { (Today.AddDays(-1), 0, 2879) }, new[] { (Today.AddDays(-1), 600, 30) }, new[] { (Today, 330, 10) } };
            lock (nvr)
            {
                for (int id = 0; id < 4; id++)
                {
                    nvr.Cameras[id].Recordings.Clear();
                    nvr.Cameras[id].Recordings.AddRange(recorded[id].Select(r => new NvrRecording(r.Item1.AddMinutes(r.Item2), r.Item1.AddMinutes(r.Item2 + r.Item3))));
                }
            }
            // Cleared so that the clip tests find only the clips they make.
            Server.Cloud.Clips.Clear();
            _site = SaveSite();
        }

        private ISafeGuardConfiguration Config => Services.GetRequiredService<ISafeGuardConfiguration>();

        /// <summary>Opens the page as the live view does and waits for the first frame (at that time).</summary>
        private Page _Open(DateTime? first, string camera = null, ConnectionInformation site = null)
        {
            // Without a site the one saved in the constructor is used.
            site ??= _site;
            var cut = RenderPage<Search>(("SiteID", site.ID), ("CallerSiteID", site.ID), ("CameraID", camera));
            if (first != null)
            {
                _AssertFrame(cut, first.Value);
            }
            return cut;
        }

        /// <summary>
        /// Single throws unless the first NVR has exactly one user named "user".
        /// </summary>
        private NvrUser User => Server.Nvrs[0].Users.Single(u => u.Username == "user");

        /// <summary>
        /// Index 0 is the camera name label, index 1 the frame time label.
        /// </summary>
        private static string _Label(Page cut, int index) => cut.FindAll("div[style*='top:60px']")[index].TextContent;

        private static DateTime _Time(Page cut) => DateTime.ParseExact(_Label(cut, 1), "yyyy MM dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        private static void _AssertFrame(Page cut, DateTime time)
        {
            // Time and the first 34 characters of the source are compared as one pair, so the
            // assertion retries until both match the same frame.
            cut.WaitForAssertion(() => Assert.Equal((time, "data:image/jpeg;base64,iVBORw0KGgo"), (_Time(cut), cut.Find("#playerimg").GetAttribute("src")[..34])), TimeSpan.FromSeconds(10));
        }

        private static (int, int) _FrameSize(Page cut)
        {
            var png = Convert.FromBase64String(cut.Find("#playerimg").GetAttribute("src").Split(',')[1]);
            // In a PNG, the width and height are big-endian 32-bit integers at bytes 16 and 20,
            // inside the IHDR chunk.
            return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        }

        /// <summary>Player buttons: 0 step back, 1 reverse, 2 stop, 3 play, 4 step forward.</summary>
        private static void _Press(Page cut, int button) => Act(cut, () => cut.FindAll(".btn-group button")[button].Click());

        private void _Option(Page cut, string item)
        {
            Click(cut, "#navui_bottombar", "Options");
            // Retried until the options menu has opened and holds the item.
            cut.WaitForAssertion(() => Click(cut, "#searchoptionsmenu", item));
        }

        private static string _RootDialog(Page cut) => cut.Find("#navui_root_dialog .modal-content").TextContent;

        /// <summary>
        /// Collapses every run of whitespace into one space, e.g. "View\n  Share Delete" becomes
        /// "View Share Delete".
        /// </summary>
        private static string _Text(AngleSharp.Dom.IElement element) => string.Join(" ", element.TextContent.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        [Fact]
        public async Task Search_opens_at_the_nearest_recorded_frame_and_refuses_a_camera_the_user_may_not_see()
        {
            // With no camera given, the page opens on Camera 1 at 05:20, the start of its
            // recording today.
            var cut = _Open(Today.AddMinutes(320));
            Assert.Equal("Camera 1", _Label(cut, 0));
            // Without a saved resolution a frame is 160 by 120.
            Assert.Equal((160, 120), _FrameSize(cut));
            Assert.Equal(new[] { "Cameras", "Time", "Date", "Options" }, cut.FindAll("#navui_bottombar button").Select(b => b.TextContent));
            await DisposeComponentsAsync();

            // Camera index 3 is denied to "user", and a site logged in as that user opens it.
            User.CameraAccess[3] = false;
            try
            {
                var site = SaveSite(user: "user", password: "user");
                cut = _Open(null, "3", site);
                cut.WaitForAssertion(() => Assert.Equal("ErrorCamera Authorization FailureOk", _RootDialog(cut)), TimeSpan.FromSeconds(10));
                AssertNavigatedTo($"multicameraview/{site.ID}");
                Thread.Sleep(1000); // the page left goes no further: nothing fails
            }
            finally
            {
                User.CameraAccess[3] = true;
            }
        }

        [Fact]
        public void Player_buttons_step_play_reverse_and_stop_at_the_speed_set()
        {
            var start = Today.AddMinutes(320);
            var cut = _Open(start);
            // Step forward moves one second and step back returns to the start.
            _Press(cut, 4);
            _AssertFrame(cut, start.AddSeconds(1));
            _Press(cut, 0);
            _AssertFrame(cut, start);

            // Speed 3 makes each step three seconds: 05:20:00 becomes 05:20:03.
            JSInterop.Setup<double>("sgHelper.getSliderValue", "speedsliderid").SetResult(3);
            Act(cut, () => cut.Find("#speedsliderid").MouseUp());
            cut.WaitForAssertion(() => Assert.Contains("Speed 3", cut.Markup));
            _Press(cut, 4);
            _AssertFrame(cut, start.AddSeconds(3));

            _Press(cut, 3);
            // Playing at speed 3 must pass nine seconds after the start within five seconds.
            cut.WaitForAssertion(() => Assert.True(_Time(cut) >= start.AddSeconds(9)), TimeSpan.FromSeconds(5));
            _Press(cut, 2);
            var stopped = _Time(cut);
            Thread.Sleep(1500);
            // After Stop the time stays the same for 1.5 seconds.
            Assert.Equal(stopped, _Time(cut));

            _Press(cut, 1);
            // Reverse must go back at least six seconds from where it stopped.
            cut.WaitForAssertion(() => Assert.True(_Time(cut) <= stopped.AddSeconds(-6)), TimeSpan.FromSeconds(5));
            _Press(cut, 2);
        }

        [Fact]
        public void A_step_across_an_hour_shows_the_time_of_the_frame()
        {
            // The hour is 05:00 or, when the clock is in that hour, 17:00, so it differs from the
            // opening hour; camera "1" records all of today, so either hour has frames.
            var start = Today.AddHours(DateTime.Now.Hour == 5 ? 17 : 5);         // another hour than the one the page opens on
            var cut = _Open(null, "1");
            cut.WaitForAssertion(() => Assert.StartsWith("data:image/jpeg", cut.Find("#playerimg").GetAttribute("src")), TimeSpan.FromSeconds(10));
            string first = cut.Find("#playerimg").GetAttribute("src");
            Click(cut, "#navui_bottombar", "Time");
            // Hours are listed like "05:00 AM"; minute "00:00" is the first minute of that hour.
            cut.WaitForAssertion(() => Click(cut, "#timeselector #left", start.ToString("hh:mm tt")));
            cut.WaitForAssertion(() => Click(cut, "#timeselector #right", "00:00"));
            Click(cut, "#timeselector .modal-footer", "Go To");
            cut.WaitForAssertion(() => Assert.NotEqual(first, cut.Find("#playerimg").GetAttribute("src")), TimeSpan.FromSeconds(5));
            _AssertFrame(cut, start);
            // Step back from the hour's first frame crosses into the hour before, e.g. 05:00:00 to
            // 04:59:59.
            _Press(cut, 0);
            _Press(cut, 2);
            _AssertFrame(cut, start.AddSeconds(-1));
            Click(cut, "#navui_bottombar", "Time");
            // The Time dialog now shows the frame's new time.
            cut.WaitForAssertion(() => Assert.Contains("Selected Time : " + start.AddSeconds(-1).ToString("yyyy MMM dd, hh:mm tt"), cut.Find("#timeselector").TextContent));
        }

        [Fact]
        public void Cameras_lists_the_cameras_with_images_finds_by_name_and_opens_the_one_picked()
        {
            var cut = _Open(Today.AddMinutes(320));
            Click(cut, "#navui_bottombar", "Cameras");
            // Only cards with a pointer cursor are selectable cameras.
            var cards = "#cameraselector .card[style*=pointer]";
            // All four cameras are listed, each with a JPEG image.
            cut.WaitForAssertion(() => Assert.Equal(new[] { "Camera 1", "Camera 2", "Camera 3", "Camera 4" }, cut.FindAll(cards).Select(c => c.TextContent.Trim())), TimeSpan.FromSeconds(5));
            Assert.All(cut.FindAll(cards + " img"), i => Assert.StartsWith("data:image/jpeg;base64,", i.GetAttribute("src")));

            Act(cut, () => cut.Find("#cameraselector input").Input("4"));
            cut.WaitForAssertion(() => Assert.Equal("Camera 4", cut.Find(cards).TextContent.Trim()));
            Click(cut, "#cameraselector", "Clr");
            cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll(cards).Count));

            // Card 3 is Camera 4, recorded today only from 05:30, so its first frame is 05:30.
            Act(cut, () => cut.FindAll(cards)[3].Click());
            _AssertFrame(cut, Today.AddMinutes(330));
            Assert.Equal("Camera 4", _Label(cut, 0));
        }

        [Fact]
        public async Task Time_lists_the_recorded_hours_and_minutes_and_goes_to_the_one_picked()
        {
            var cut = _Open(Today.AddMinutes(320));
            Click(cut, "#navui_bottombar", "Time");
            string hour = Today.AddHours(5).ToString("hh:mm tt");
            // Camera 1 recorded only during 05:00 today, in minutes 20 to 49, which is Range(20,
            // 30).
            cut.WaitForAssertion(() => Assert.Equal(new[] { hour }, cut.FindAll("#timeselector #left button").Select(b => b.TextContent)));
            Click(cut, "#timeselector #left", hour);
            cut.WaitForAssertion(() => Assert.Equal(Enumerable.Range(20, 30).Select(m => $"00:{m:00}"), cut.FindAll("#timeselector #right button").Select(b => b.TextContent)));
            Click(cut, "#timeselector #right", "00:35");
            Click(cut, "#timeselector .modal-footer", "Go To");
            // Minute 35 of hour 05 is 335 minutes after midnight.
            _AssertFrame(cut, Today.AddMinutes(335));
            await DisposeComponentsAsync();

            // Camera "2" recorded only yesterday, so it opens on the no-images picture and the
            // Time dialog has nothing to list.
            cut = _Open(null, "2");
            cut.WaitForAssertion(() => Assert.Equal("/images/noimages.png", cut.Find("#playerimg").GetAttribute("src")), TimeSpan.FromSeconds(10));
            Click(cut, "#navui_bottombar", "Time");
            cut.WaitForAssertion(() => Assert.Contains("No Image Data Found", cut.Find("#timeselector").TextContent));
        }

        [Fact]
        public void Date_marks_the_recorded_days_of_the_month_shown_and_loads_only_a_recorded_day()
        {
            var cut = _Open(Today.AddMinutes(320));
            // Green marks the selected day, red marks days with recordings.
            Func<IEnumerable<string>> picked = () => cut.FindAll("#CalendarDialog td[style*='background:green']").Select(d => d.TextContent);
            Assert.Empty(picked());
            Click(cut, "#navui_bottombar", "Date");
            Func<IEnumerable<string>> marked = () => cut.FindAll("#CalendarDialog td[style*='background:red']").Select(d => d.TextContent);
            // In the current month only Other is red; Today is green instead.
            cut.WaitForAssertion(() => Assert.Equal(new[] { Other.Day.ToString() }, marked()));
            Assert.Equal(new[] { Today.Day.ToString() }, picked());
            // Header 2 moves to next month, which has no recorded day; header 0 moves back.
            Act(cut, () => cut.FindAll("#CalendarDialog th")[2].Click());
            cut.WaitForAssertion(() => Assert.Equal((Today.AddMonths(1).ToString("MMMM"), 0), (cut.Find("#CalendarDialog select").GetAttribute("value"), marked().Count())));
            Act(cut, () => cut.FindAll("#CalendarDialog th")[0].Click());
            // Back in the current month both recorded days show red, in day order.
            cut.WaitForAssertion(() => Assert.Equal(new[] { Today.Day, Other.Day }.Order().Select(d => d.ToString()), marked()));

            int closed = JSInterop.Invocations["sgHelper.closeDialog"].Count;
            // A day from 1 to 28 that is neither Today nor Other exists in every month.
            var blank = Enumerable.Range(1, 28).First(d => d != Today.Day && d != Other.Day).ToString();
            Act(cut, () => cut.FindAll("#CalendarDialog td").First(d => d.TextContent == blank).Click());
            Thread.Sleep(500);
            // Clicking an unrecorded day neither closes the dialog nor moves the frame.
            Assert.Equal(closed, JSInterop.Invocations["sgHelper.closeDialog"].Count);
            Assert.Equal(Today.AddMinutes(320), _Time(cut));

            Act(cut, () => cut.FindAll("#CalendarDialog td").First(d => d.TextContent == Other.Day.ToString()).Click());
            // Other's recording runs 08:10 to 08:40 and the frame expected is 08:20, minute 500.
            _AssertFrame(cut, Other.AddMinutes(500));
        }

        [Fact]
        public async Task Options_change_resolution_for_the_site_and_go_back_to_live_view()
        {
            var cut = _Open(Today.AddMinutes(320));
            _Option(cut, "Change Resolution");
            Click(cut, "#resolutionsmenu", "640x480");
            // The resolution is saved per site; AssertEventually polls it until it reads
            // "640x480".
            AssertEventually(() => Config.GetSiteData<string>(_site.ID, SitedDataEnumeration.SearchResolution).Result == "640x480");
            _Press(cut, 4);
            _AssertFrame(cut, Today.AddMinutes(320).AddSeconds(1));
            // The next frame after a step has the new size.
            Assert.Equal((640, 480), _FrameSize(cut));

            await DisposeComponentsAsync();
            cut = _Open(Today.AddMinutes(320));
            // A new page on the same site opens at the saved resolution.
            Assert.Equal((640, 480), _FrameSize(cut));
            _Option(cut, "Live View");
            AssertNavigatedTo($"multicameraview/{_site.ID}");
        }

        [Fact]
        public async Task Create_a_clip_asks_the_NVR_for_the_duration_set_and_says_whether_it_started()
        {
            var cut = _Open(Today.AddMinutes(320));
            _Option(cut, "Create A Clip");
            "---".ToList().ForEach(_ => Click(cut, "#clipcreator", "-"));
            Act(cut, () => cut.FindAll("#clipcreator li")[1].Click());
            "+++++".ToList().ForEach(_ => Click(cut, "#clipcreator", "+"));
            Click(cut, "#clipcreator .modal-footer", "Create Clip");
            cut.WaitForAssertion(() => Assert.Equal("Video ClipClip creation started successfullyOk", _RootDialog(cut)), TimeSpan.FromSeconds(5));
            var clip = Server.Cloud.Clips.Values.Single();
            // The clip is for the NVR "SG1000", camera 0, starting at the frame shown.
            Assert.Equal(("SG1000", 0, Today.AddMinutes(320), 240), (clip.Serialnumber, clip.CameraNumber, clip.StartTime, clip.Duration));
            await DisposeComponentsAsync();

            // With these rights the user's clip request fails; the rights are restored in finally.
            User.Authorization = 1;
            try
            {
                cut = _Open(Today.AddMinutes(320), site: SaveSite(user: "user", password: "user"));
                _Option(cut, "Create A Clip");
                Click(cut, "#clipcreator .modal-footer", "Create Clip");
                cut.WaitForAssertion(() => Assert.Equal("Video ClipClip creation failed to startOk", _RootDialog(cut)), TimeSpan.FromSeconds(5));
                // The failed request adds no clip.
                Assert.Single(Server.Cloud.Clips);
            }
            finally
            {
                User.Authorization = 1 | 8 | 64;
            }
        }

        [Fact]
        public void View_clips_lists_the_clips_with_share_links_and_deletes_one_after_asking()
        {
            string done = Server.Cloud.AddClip("SG1000", 1, "Camera 2", Today.AddHours(3), 90);
            // The first clip is backdated five minutes and gets View, Share and Delete; the one
            // just added shows "Processing".
            Server.Cloud.Clips[done] = Server.Cloud.Clips[done] with { Created = DateTime.Now.AddMinutes(-5) };
            Server.Cloud.AddClip("SG1000", 0, "Camera 1", Today.AddHours(5), 5);
            var cut = _Open(Today.AddMinutes(320));
            _Option(cut, "View Clips");
            cut.WaitForAssertion(() => Assert.Equal(new[] { "View Share Delete", "Processing" }, cut.FindAll("#clipviewer .card-header").Select(_Text)), TimeSpan.FromSeconds(5));

            Click(cut, "#clipviewer", "View");
            // The link points to the cloud's clip share page with the clip's video address escaped
            // as the url parameter.
            string url = $"{Server.CloudUrl}/clipshare?extlink=1&serialnumber=SG1000&url={Uri.EscapeDataString(Server.CloudUrl + "/clips/video/" + done)}";
            var view = (string)JSInterop.Invocations["sgHelper.openInNewWindow"].Single().Arguments[0];
            Assert.StartsWith(url, view);
            // Name, camera number and the 90-minute duration, written as "1 Hour, 30 Minutes", end
            // the link in form encoding.
            Assert.EndsWith("&name=Camera+2&number=1&duration=1+Hour%2C+30+Minutes", view);
            Click(cut, "#clipviewer", "Share");
            // Share passes the same link with a fixed title and text.
            Assert.Equal(new object[] { "SafeGuard", "Video Clip Share", view }, JSInterop.Invocations["sgHelper.webShare"].Single().Arguments);

            Click(cut, "#clipviewer", "Delete");
            // The confirmation names the clip and its start time to the millisecond.
            cut.WaitForAssertion(() => Assert.StartsWith("Confirm Delete Name : Camera 2 Start Time : " + Today.AddHours(3).ToString("yyyy MM dd HH:mm:ss.fff"), _Text(cut.Find("#navui_root_dialog .modal-content"))), TimeSpan.FromSeconds(5));
            Click(cut, "#navui_root_dialog", "Yes");
            cut.WaitForAssertion(() => Assert.Equal("ClipDelete SuccessfullyOk", _RootDialog(cut)), TimeSpan.FromSeconds(5));
            Assert.False(Server.Cloud.Clips.ContainsKey(done));
            Click(cut, "#navui_root_dialog", "Ok");
            // After the dialog is closed only the processing clip is left in the list.
            cut.WaitForAssertion(() => Assert.Equal(new[] { "Processing" }, cut.FindAll("#clipviewer .card-header").Select(_Text)), TimeSpan.FromSeconds(5));
        }
    }
}
