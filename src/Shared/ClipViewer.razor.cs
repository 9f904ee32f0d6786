/*
 * Lists video clips in a dialog named "clipviewer" and lets the user view, share or delete each
 * one. Show hands in the clip list, a base share URL and a delete callback, stores them and opens
 * the dialog. While a clip is in progress, its card shows a loading image and the start time. Once
 * it is not, the card shows the full details with View, Share and Delete buttons. View and Share
 * both use _BuildClipUrl, which puts the clip's details in a query string on the share URL. Delete
 * closes the dialog and hands the item to the stored callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NavigationUI;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using static SGAzure.Video.VideoClipStorage;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace SafeGuardWebApp.Shared;

public class ClipViewer : ComponentBase
{
    private string _title = "Video Clips";
    private List<FixedNavigationUI.FixedNavigationSelectionButton> buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();
    private List<ClipItem> _clips = new List<ClipItem>();
    /// <summary>
    /// Set by Show and invoked by _DeleteClip, so Show must run before any Delete click.
    /// </summary>
    private Func<ClipItem,Task> _delete_request_cb;
    private string _share_url = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogComponent>(0);
        builder.AddComponentParameter(1, "ShowHeader", true);
        builder.AddComponentParameter(2, "Buttons", buttons);
        builder.AddComponentParameter(3, "Name", "clipviewer");
        builder.AddComponentParameter(4, "Title", _title);
        builder.AddComponentParameter(5, "ScrollableContent", true);
        builder.AddComponentParameter(6, "StaticBackdrop", false);
        builder.AddComponentParameter(7, "PositionAtBottom", false);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
        {
            // The same sequence numbers are reused on every pass of the loop. Each lambda captures
            // its own loop item, so the handlers act on the clip they were drawn for.
            foreach (ClipItem item in _clips)
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "card mb-3");
                content.AddAttribute(11, "style", "max-width: 540px;max-height:180px;cursor:pointer;");

                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "card-header");
                content.AddContent(14, item.InProgress ? "Processing" : "");
                // In-progress clips get no header buttons. The body row below still has its own
                // click handler.
                if (!item.InProgress)
                {
                    content.OpenElement(15, "button");
                    content.AddAttribute(16, "type", "button");
                    content.AddAttribute(17, "class", "btn btn-primary btn-sm");
                    content.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ViewClip(item)));
                    content.AddContent(19, "View");
                    content.CloseElement();
                    content.AddMarkupContent(20, "\r\n");

                    content.OpenElement(21, "button");
                    content.AddAttribute(22, "style", "float:right");
                    content.AddAttribute(23, "type", "button");
                    content.AddAttribute(24, "class", "btn btn-primary btn-sm");
                    content.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _OnShareClick(item)));
                    content.AddContent(26, "Share");
                    content.CloseElement();
                    content.AddMarkupContent(27, "\r\n");

                    content.OpenElement(28, "button");
                    content.AddAttribute(29, "style", "float:right;margin-right:15px");
                    content.AddAttribute(30, "type", "button");
                    content.AddAttribute(31, "class", "btn btn-danger btn-sm");
                    content.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _DeleteClip(item)));
                    content.AddContent(33, "Delete");
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(34, "\r\n");

                content.OpenElement(35, "div");
                content.AddAttribute(36, "class", "row g-0 row-cols-2");
                // Clicking anywhere in the body row also opens the clip, and this handler is
                // attached for in-progress items too.
                content.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ViewClip(item)));

                content.OpenElement(38, "div");
                content.AddAttribute(39, "class", "col-md-4");
                content.OpenElement(40, "img");
                content.AddAttribute(41, "style", "height:130px;max-width:120px;");
                // In-progress items show the loading gif instead of their ImageURL.
                content.AddAttribute(42, "src", !item.InProgress ? item.ImageURL : "/images/loading_bars_narrow.gif");
                content.AddAttribute(43, "class", "img-fluid rounded-start");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(44, "\r\n");

                content.OpenElement(45, "div");
                content.AddAttribute(46, "class", "col-md-8");
                content.OpenElement(47, "div");
                // A clip in progress shows only its start time, because the name, duration and
                // size are left out until processing ends.
                if (item.InProgress)
                {
                    content.OpenElement(48, "p");
                    content.AddContent(49, "Start Time : ");
                    content.AddContent(50, BaseRemoteCalls.ConvertToNVRStringTime(item.StartTime));
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(51, "p");
                    content.AddContent(52, "Name : ");
                    content.AddContent(53, item.CameraName);
                    content.AddMarkupContent(54, "<br>\r\nStart Time : ");
                    content.AddContent(55, BaseRemoteCalls.ConvertToNVRStringTime(item.StartTime));
                    content.AddMarkupContent(56, "<br>\r\nDuration : ");
                    content.AddContent(57, item.Duration);
                    // Duration is always labelled in minutes here, even above 60, unlike the text
                    // that _BuildClipUrl builds for the link.
                    content.AddMarkupContent(58, " Minutes<br>\r\nSize : ");
                    content.AddContent(59, item.ClipSize);
                    content.CloseElement();
                }
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();

                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    public async Task Show(List<ClipItem> clips, string share_url, Func<ClipItem, Task> delete_request_cb)
    {
        // Keeps the caller's list instance, so changes the caller later makes to that list appear
        // on the next render.
        _clips = clips;
        _share_url = share_url;
        _delete_request_cb = delete_request_cb;
        await JSHelper.ShowDialog("clipviewer");
        StateHasChanged();
    }

    private async void _OnShareClick(ClipItem item)
    {
        // Shares the same link that View opens, built from the stored share URL.
        await JSHelper.WebShare("SafeGuard", "Video Clip Share", _BuildClipUrl(item,_share_url));
    }

    private async void _ViewClip(ClipItem item)
    {
        await JSHelper.OpenInNewWindow(_BuildClipUrl(item, _share_url));
    }

    private async void _DeleteClip(ClipItem item)
    {
        // Closes this dialog and waits 200 ms before running the callback, so the caller's work
        // begins after the close was requested.
        await JSHelper.CloseDialog("clipviewer");
        await Task.Delay(200);
        await _delete_request_cb.Invoke(item);
    }

    private string _BuildClipUrl(ClipItem item,string share_url)
    {
        TimeSpan duration = TimeSpan.FromMinutes(item.Duration);

        // Builds readable duration text. A value of 1 gives "1 Minute" and 45 gives "45 Minutes",
        // and anything up to 60 stays in minutes. Above 60, the TimeSpan hour and minute parts are
        // used, so 90 becomes "1 Hour, 30 Minutes".
        string duration_string = item.Duration.ToString() + " Minute" + (item.Duration > 1 ? "s" : "");

        if (item.Duration > 60)
        {
            duration_string = $"{duration.Hours} Hour{(duration.Hours > 1 ? "s" : "")}, {duration.Minutes} Minute{(duration.Minutes > 1 ? "s" : "")}";
        }

        // The clip URL, subtitle URL, start time, camera name and duration text are URL-encoded so
        // that spaces or "&" do not split the query. The serial number is upper-cased, and the
        // camera number is inserted as is.
        return $"{share_url}?extlink=1&serialnumber={item.Serialnumber.ToUpper()}&url={WebUtility.UrlEncode(item.URL)}&vtt={WebUtility.UrlEncode(item.SubtitleFileURL)}&start={WebUtility.UrlEncode(BaseRemoteCalls.ConvertToNVRStringTime(item.StartTime))}&name={WebUtility.UrlEncode(item.CameraName)}&number={item.CameraNumber}&duration={WebUtility.UrlEncode(duration_string)}";
    }
   
    protected override void OnInitialized()
    {
        // The Close button's handler does no work of its own.
        buttons.Add(new FixedNavigationUI.FixedNavigationSelectionButton("Close", null, (string text) =>
        {
        }, null, true));
    }

    /// <summary>
    /// Among the injected services, only JSHelper is called by this component's methods.
    /// </summary>
    [Inject] ICacheStorage CacheStorage { get; set; }
    [Inject] ILogger Logger { get; set; }
    [Inject] ISafeGuardConfiguration SGConfig { get; set; }
    [Inject] RemoteCalls SGRemoteCalls { get; set; }
    [Inject] IByteArrayToImageSource ImgFromBytes { get; set; }
    [Inject] PageManager SGPageManager { get; set; }
    [Inject] JavascriptHelper JSHelper { get; set; }
    [Inject] FixedNavigationUI NavUI { get; set; }

}
