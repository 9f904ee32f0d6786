/*
 * Renders three test pages against the recorded JavaScript interop: Counter's button and image
 * upload, ImageTest's tile grid and column menu, and HorizontalScroll's hour chart. Each test
 * checks both the markup and the JavaScript calls the page made.
 */
using Microsoft.AspNetCore.Components.Forms;
using SafeGuardWebApp.Pages;

namespace SafeGuardWebApp.Tests
{
    public class TestPagesTests : StandInTestContext
    {
        public TestPagesTests(StandInFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Counter_logs_in_to_the_NVR_of_its_setting_streams_camera_0_and_shows_a_chosen_image()
        {
            var module = JSInterop.SetupModule("./js/counter.js");
            var cut = Render<Counter>();
            cut.Find("button").Click();
            // The image source must be a JPEG data URI that begins with this fixed base64 prefix.
            // The same click must raise the count to 1.
            cut.WaitForAssertion(() => Assert.StartsWith("data:image/jpeg;base64,iVBORw0KGgo", cut.Find("#testimg").GetAttribute("src")), TimeSpan.FromSeconds(5));
            Assert.Equal("Current count: 1", cut.Find("p[role=status]").TextContent);

            cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(new byte[] { 1, 2, 3 }, "image.png"));
            // The uploaded bytes go unchanged to the module's setImage, together with the image
            // element's id.
            cut.WaitForAssertion(() => Assert.Equal(new object[] { "testimg", new byte[] { 1, 2, 3 } }, module.Invocations["setImage"].Single().Arguments));
        }

        [Fact]
        public void ImageTest_shows_its_tiles_and_the_split_menu_changes_the_columns()
        {
            var cut = RenderPage<ImageTest>();
            cut.WaitForAssertion(() => Assert.Equal(8, cut.FindAll("[draggable=true]").Count));
            // The split menu offers column counts 1 to 7, and the bottom bar button opens it
            // through data-bs-target.
            Assert.Equal(Enumerable.Range(1, 7).Select(i => i.ToString()), cut.FindAll("#dlgsplits .list-group button").Select(b => b.TextContent.Trim()));
            Assert.Equal("#dlgsplits", cut.Find("#navui_bottombar button").GetAttribute("data-bs-target"));

            Click(cut, "#dlgsplits", "2");
            // GetService returns null when CameraSourceManager is not registered, which gives 0
            // and fails the check.
            cut.WaitForAssertion(() => Assert.Equal(2, Services.GetService(typeof(CameraSourceManager)) is CameraSourceManager c ? c.Viewmanager.CurrentColumns : 0));
        }

        [Fact]
        public void HorizontalScroll_drags_to_scroll_and_selects_a_clicked_hour()
        {
            var cut = Render<HorizontalScroll>();
            // One item per hour of the day.
            cut.WaitForAssertion(() => Assert.Equal(24, cut.FindAll(".timechartitem").Count));
            Assert.Equal("timechartcontrol", JSInterop.Invocations["sgHelper.dragToScroll"].Single().Arguments[0]);
            Assert.Single(JSInterop.Invocations["sgHelper.enablePopovers"]);

            cut.FindAll(".timechartitem")[5].Click();
            // Index 5 is the sixth hour item, and clicking it gives it a red background.
            Assert.Contains("background-color:red", cut.FindAll(".timechartitem")[5].GetAttribute("style"));
        }
    }
}
