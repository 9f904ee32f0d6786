/*
 * Drives a dialog for choosing an hour and minute for one camera, listing only the hours and
 * minutes flagged true in the availability lists it receives. Show must be called first: it stores
 * the connection, camera and starting time, builds the hour and minute lists, opens the dialog,
 * and then fetches a sample image if no URL was supplied. Clicking an hour fetches that hour's
 * minute availability through the remote calls and rebuilds the minute list; clicking a minute
 * only updates the chosen time. The Go To button closes the dialog and raises OnTimeSelected with
 * the time held in _selected_day.
 */
using Microsoft.AspNetCore.Components;

namespace SafeGuardWebApp.Shared;

public partial class TimeSelector : ComponentBase
{
    private string DIALOG_NAME = "timeselector";
    private string _sample_imageurl = "";
    private string _cameraname = "Camera #1";
    private int _cameraid;
    private List<bool> _selected_hours = new();
    private List<bool> _selected_minutes = new();
    private DateTime _selected_day = DateTime.Now;
    private int _selected_hour;
    private int _selected_minute;
    /// <summary>
    /// Keys are hour or minute numbers and values are button labels; only available entries get a
    /// key.
    /// </summary>
    private Dictionary<int, string> _hours = new();
    private Dictionary<int, string> _minutes = new();

   

    async private void OnHourClicked(int hour)
    {
        //Update Hour
        _selected_hour = hour;

        //Assume that the time will be one that is set, so refresh the minutes list
        _selected_day = new DateTime(DateOnly.FromDateTime(_selected_day), new TimeOnly(_selected_hour, _selected_minute, 0));
        // The availability request uses the new hour combined with the minute chosen earlier,
        // which may not be available in the new hour.
        bool[] selected_minutes = await SGRemoteCalls.GetMinutes(_connection, _cameraid, _selected_day);
        _UpdateMinutes(new List<bool>(selected_minutes));

        //Assume the previously selected minute, will still be set, so just update the selected day
        _selected_day = new DateTime(DateOnly.FromDateTime(_selected_day), new TimeOnly(_selected_hour, _selected_minute, 0));

        StateHasChanged();

        // Scrolls after StateHasChanged so the minute buttons for the new hour have a chance to be
        // rendered before the scroll.
        await JSHelper.ScrollTo($"minutebutton{_selected_minute}");
    }

    async private void OnMinuteClicked(int minute)
    {
        //Update minute
        _selected_minute = minute;

        //Just update the selected day, to the selected minute
        _selected_day = new DateTime(DateOnly.FromDateTime(_selected_day), new TimeOnly(_selected_hour, _selected_minute, 0));

        StateHasChanged();
    }


    private BaseRemoteCalls.ConnectionInformation? _connection;
    public async Task Show(BaseRemoteCalls.ConnectionInformation connection, DateTime selected_date_time, int camera_id, string camera_name, string sampleimage_url, List<bool> hours, List<bool> minutes_for_selected_hour)
    {
        _connection = connection;

        // Hour and minute are taken from the given date-time so the dialog opens on that time.
        _selected_day = selected_date_time;
        _selected_hour = _selected_day.Hour;
        _selected_minute = _selected_day.Minute;

        _cameraid = camera_id;
        _cameraname = camera_name;
        _sample_imageurl = sampleimage_url;

        _selected_hours = hours;
        _selected_minutes = minutes_for_selected_hour;

        _UpdateHours(_selected_hours);
        _UpdateMinutes(_selected_minutes);

        // The dialog is opened and re-rendered before scrolling, so the target minute button
        // exists when ScrollTo runs.
        await JSHelper.ShowDialog(DIALOG_NAME, null);
        StateHasChanged();

        await JSHelper.ScrollTo($"minutebutton{_selected_minute}");

        // The image is fetched last, so the dialog is already visible while it downloads.
        await _GetSampleImage();

        

    }


    private async Task _GetSampleImage()
    {
        // A supplied URL is kept; the remote call is made only when it is empty.
        if (string.IsNullOrEmpty(_sample_imageurl))
        {
            byte[] jpgarray = await SGRemoteCalls.GetSampleImage(_connection, _cameraid, 2);
            // An empty byte array leaves the URL empty and skips the re-render.
            if (jpgarray.Length != 0)
            {
                _sample_imageurl = ImgFromBytes.GetURL(jpgarray);
                if (!string.IsNullOrEmpty(_sample_imageurl))
                    StateHasChanged();
            }
        }
    }




    protected override void OnAfterRender(bool firstRender)
    {
        //Only do this at the first render
        if (firstRender)
        {
            // On the first render the chosen time is reset to now and the lists are rebuilt from
            // whatever availability lists are held.
            _selected_day = DateTime.Now;

            _UpdateHours(_selected_hours);
            _UpdateMinutes(_selected_minutes);

            StateHasChanged();
        }
    }

    private void _UpdateHours(List<bool> hours)
    {
        // False when no hour is flagged.
        _camera_has_time_data = hours.Any(h => h);

        // The fixed date is used only to format labels, e.g. hour 13 becomes "01:00 PM".
        DateTime base_time = new(2000, 1, 1, 0, 0, 0);
        _hours.Clear();
        for (int i = 0; i < 24; i++)
        {
            // A list shorter than 24 entries treats the missing hours as unavailable.
            if (hours.Count > i && hours[i])
            { 
                //show the time
                _hours[i] = base_time.AddHours(i).ToString("hh:mm tt");
            }
        }
    }

    private void _UpdateMinutes(List<bool> minutes)
    {
        _minutes.Clear();
        for (int i = 0; i < 60; i++)
        { 
            // Minute labels take the form "00:05" for minute 5; missing entries past the list's
            // end count as unavailable.
            if (minutes.Count > i && minutes[i])
            {
                //show the time
                _minutes[i] = $"00:{i.ToString().PadLeft(2, '0')}";
            }
        }
    }

    [Parameter]
    public EventCallback<TimeSelectedEventArgs> OnTimeSelected { get; set; }


    public class TimeSelectedEventArgs
    {
        public DateTime Time { get; set; }

        public TimeSelectedEventArgs(DateTime time)
        {
            Time = time;
        }
    }

    [Inject]
    RemoteCalls SGRemoteCalls { get; set; } = null!;

    [Inject]
    IByteArrayToImageSource ImgFromBytes { get; set; } = null!;

    [Inject]
    PageManager SGPageManager { get; set; } = null!;

    [Inject]
    JavascriptHelper JSHelper { get; set; } = null!;

    List<NavigationUI.FixedNavigationUI.FixedNavigationSelectionButton> buttons = new();

    protected override void OnInitialized()
    {
        // Cancel has a no-op callback, so nothing is selected and OnTimeSelected is not raised.
        buttons.Add(new NavigationUI.FixedNavigationUI.FixedNavigationSelectionButton("Cancel", null, text => { }, null, true));
        buttons.Add(new NavigationUI.FixedNavigationUI.FixedNavigationSelectionButton("Go To", null, async text =>
        {
            // The dialog is closed before the event is raised, so the handler runs with the dialog
            // already dismissed.
            await JSHelper.CloseDialog(DIALOG_NAME);
            await OnTimeSelected.InvokeAsync(new TimeSelectedEventArgs(_selected_day));
        }, null, true));
    }

    [Inject]
    NavigationUI.FixedNavigationUI NavUI { get; set; } = null!;


    private bool _camera_has_time_data = true;
}
