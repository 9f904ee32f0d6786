/*
 * Tests the SearchStream page, which plays recorded minutes of a camera as MP4 files: opening on a
 * camera, refusing a camera the user may not see, the player controls and picking a minute. The
 * constructor gives the first two cameras of the first NVR one four-hour recording starting at
 * 00:10 today and makes every visibility check in the browser answer true. _Open renders the page
 * with the site as both SiteID and CallerSiteID, and _Playing reads the source of the video that
 * is playing. Browser-side player actions are checked through the recorded JS interop calls.
 */
extern alias standin;
using Microsoft.Extensions.DependencyInjection;
using SafeGuardWebApp.Pages;
using SafeGuardWebApp.Shared;
using standin::SafeGuardStandIn;
using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp.Tests
{
    public class SearchStreamTests : StandInTestContext
    {
        public SearchStreamTests(StandInFixture fixture) : base(fixture)
        {
            JSInterop.Setup<bool>("sgHelper.isElementVisible", _ => true).SetResult(true);
            // Camera 1 and 2 recorded four hours of today, whatever the hour: just after midnight the NVR's own recordings hold no whole minute of today yet
            var nvr = Server.Nvrs[0];
            // Clear and Add run under one lock on the NVR object.
            lock (nvr)
            {
                foreach (var camera in nvr.Cameras.Take(2))
                {
                    camera.Recordings.Clear();
                    // One recording from 00:10 to 04:10 today per camera.
                    camera.Recordings.Add(new NvrRecording(_FirstRecorded, _FirstRecorded.AddHours(4)));
                }
            }
        }

        /// <summary>The first minute Camera 1 and 2 recorded today: the MP4 the page opens on.</summary>
        private static DateTime _FirstRecorded => DateTime.Today.AddMinutes(10);

        private IRenderedComponent<MainLayout> _Open(ConnectionInformation site, string camera)
        {
            return RenderPage<SearchStream>(("SiteID", site.ID), ("CallerSiteID", site.ID), ("CameraID", camera));
        }

        /// <summary>
        /// Returns the first non-empty video src, or null while none is set.
        /// </summary>
        private static string _Playing(IRenderedComponent<MainLayout> cut) => cut.FindAll("video").Select(v => v.GetAttribute("src")).FirstOrDefault(s => !string.IsNullOrEmpty(s));

        [Fact]
        public async Task Opens_on_the_camera_passed_in_with_its_hours_and_the_MP4_of_the_first_recorded_minute()
        {
            var first = _FirstRecorded;
            var cut = _Open(SaveSite(), "1");
            // The MP4 name holds the camera and the first recorded minute, e.g. for 00:10 it
            // contains "cam1_" plus today's date and "_0010".
            cut.WaitForAssertion(() => Assert.Contains($"cam1_{first:yyyyMMdd_HHmm}", _Playing(cut)), TimeSpan.FromSeconds(8));
            Assert.Contains("Camera 2", cut.Markup);
            // The hour chart lists the hour of that minute, here "00:00".
            Assert.Contains($"{first:HH}:00", cut.Find("#HourChart").TextContent);

            var mp4 = await new HttpClient().GetByteArrayAsync(_Playing(cut));
            // An MP4 file has its first box type "ftyp" at bytes 4 to 7.
            Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(mp4, 4, 4));
        }

        [Fact]
        public void A_camera_the_user_may_not_see_gives_an_error_and_goes_back()
        {
            var site = SaveSite();
            var cut = _Open(site, "7");
            // The dialog text runs title, message and button together with no spaces.
            cut.WaitForAssertion(() => Assert.Equal("ErrorCamera Authorization FailureOk", cut.Find("#navui_root_dialog .modal-content").TextContent), TimeSpan.FromSeconds(8));
            AssertNavigatedTo($"multicameraview/{site.ID}");
        }

        [Fact]
        public void Play_stop_and_speed_act_on_the_video_and_the_time_label_follows_it()
        {
            // The video reports 12 seconds played, so the time label must show the start of the
            // minute plus 12 seconds.
            JSInterop.Setup<double>("sgHelper.getVideoCurrentTime", _ => true).SetResult(12);
            var cut = _Open(SaveSite(), "0");
            cut.WaitForAssertion(() => Assert.NotNull(_Playing(cut)), TimeSpan.FromSeconds(8));
            var video = cut.FindAll("video").First(v => !string.IsNullOrEmpty(v.GetAttribute("src")));
            string id = video.Id;

            Click(cut, ".btn-group", "Play");
            Assert.Equal(id, JSInterop.Invocations["sgHelper.playVideo"].Last().Arguments[0]);
            Click(cut, ".btn-group", "Stop");
            Assert.Equal(id, JSInterop.Invocations["sgHelper.pauseVideo"].Last().Arguments[0]);
            JSInterop.Setup<double>("sgHelper.getSliderValue", _ => true).SetResult(2);
            Act(cut, () => cut.Find("#speedsliderid").MouseUp());
            // A slider value of 2 is passed on as the playback rate 2.0 for the same video
            // element.
            Assert.Equal(new object[] { id, 2.0 }, JSInterop.Invocations["sgHelper.setVideoPlaybackRate"].Last().Arguments);

            var start = _FirstRecorded;
            Act(cut, () => cut.Find("#" + id).TriggerEvent("ontimeupdate", EventArgs.Empty));
            cut.WaitForAssertion(() => Assert.Contains(start.AddSeconds(12).ToString("yyyy MM dd HH:mm:ss"), cut.Markup));
        }

        [Fact]
        public void A_picked_minute_loads_its_MP4_and_Options_lead_to_the_live_view_and_the_sites()
        {
            var site = SaveSite();
            var cut = _Open(site, "0");
            cut.WaitForAssertion(() => Assert.NotNull(_Playing(cut)), TimeSpan.FromSeconds(8));
            var hour = _FirstRecorded;
            // Rounds down to the start of the hour: 00:10 minus 10 minutes is 00:00.
            hour = hour.AddMinutes(-hour.Minute);
            // Takes the last minute block in the chart whose minute was recorded; with 00:10 to
            // 04:10 recorded that is a later minute than the one already playing.
            int minute = cut.FindAll("#MinuteChart [id^=tblock]").Select(b => int.Parse(b.TextContent)).Last(m => NvrDevice.IsRecordedMinute(Server.Nvrs[0].Cameras[0], hour.AddMinutes(m)));
            Act(cut, () => cut.Find("#MinuteChart #tblock" + minute).MouseDown());
            // The loaded MP4's name ends in that minute as two digits.
            cut.WaitForAssertion(() => Assert.Contains($"{minute:D2}.mp4", _Playing(cut)), TimeSpan.FromSeconds(5));

            Click(cut, "#searchoptionsmenu", "Live View");
            AssertNavigatedTo($"multicameraview/{site.ID}");
            Click(cut, "#searchoptionsmenu", "Sites");
            AssertNavigatedTo("sitelist");
        }
    }
}
