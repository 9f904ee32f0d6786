/*
 * A Blazor settings component that edits one capture device at a time. After the first render it
 * loads the device list and opens the camera selector. Picking a camera goes through
 * _BeginSetSelectedDevice, which asks before discarding unsaved edits, and then
 * _EndSetSelectedDevice, which loads a copy of the device into _capture_device and the string
 * fields the selects bind to. Saving runs BottomButtonClicked: it validates the device, folds the
 * strings back in with _GetUIValues, gives a new camera a free ID, saves remotely and reloads. The
 * edited device, the bound strings and a JSON snapshot of the loaded state are shared across these
 * steps.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using static SafeGuardWebApp.BaseRemoteCalls;
using SafeGuard.Core.Utilities.Logging;
using Newtonsoft.Json;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SafeGuardWebApp.Shared
{
    public class CameraManagement : Microsoft.AspNetCore.Components.ComponentBase, ISettingsUIComponent
    {
        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree, so it is null until the
        /// first render has finished.
        /// </summary>
        private CameraSelector camera_selection;
        /// <summary>
        /// Clone of the camera picked in the selector. _EndSetSelectedDevice copies it into
        /// _camera, so it must be set before any call to that method.
        /// </summary>
        private CameraSelectionHandler.CameraItem _pending_camera;
        private CameraSelectionHandler.CameraItem _camera;
        /// <summary>
        /// Card title shown while no camera has been chosen yet.
        /// </summary>
        private string _wait_message = "Select A Camera";
        /// <summary>
        /// Display-only option texts for the resolution selects. _EndSetSelectedDevice puts them in
        /// place of empty resolution fields, and _GetUIValues turns them back into empty strings
        /// before comparing or saving.
        /// </summary>
        private string TEXT_USECAMERASETTINGS = "Use Camera Settings";
        private string TEXT_USEDECODED = "Use Decoded Resolution";

        private string[] _capture_type_names;
        private PWACaptureDevice _capture_device = new PWACaptureDevice();
        private string _capture_type = string.Empty;

        /// <summary>
        /// Decode options begin with the "Use Camera Settings" entry. The other list, shared by
        /// display and recording, begins with "Use Decoded Resolution".
        /// </summary>
        private List<string> _resolutions_decode = new List<string>();
        private List<string> _resolutions_other = new List<string>();

        private List<string> _recording_types = new List<string>();
        private string _recording_type = string.Empty;

        /// <summary>
        /// Select-bound strings for numeric device fields. _GetUIValues parses them back into
        /// _capture_device, so each must hold a number in the current culture's format.
        /// </summary>
        private string _prerecord_seconds = "1";
        private string _postrecord_seconds = "10";
        private string _fps = "1";

        private List<PWACaptureDevice> _devices = new List<PWACaptureDevice>();

        /// <summary>
        /// JSON of the device as loaded, taken before the option texts are put in place. An empty
        /// value means there is nothing to compare against, so switching cameras never prompts.
        /// </summary>
        private string _current_device_state_json = string.Empty;

        /// <summary>
        /// Reference to the "Continue ?" dialog body rendered in BuildRenderTree, passed to
        /// Dialogs.Show when unsaved changes would be lost.
        /// </summary>
        NavigationUI.DialogContent _dialog_content;

        [Microsoft.AspNetCore.Components.Inject]
        SafeGuard.Core.Utilities.ICacheStorage CacheStorage { get; set; }

        [Microsoft.AspNetCore.Components.Inject]
        IDialogHelper Dialogs { get; set; }

        [Microsoft.AspNetCore.Components.Inject]
        SafeGuard.Core.Utilities.Logging.ILogger Logger { get; set; }

        [Microsoft.AspNetCore.Components.Inject]
        RemoteCalls SGRemoteCalls { get; set; }


        [Microsoft.AspNetCore.Components.Parameter]
        public BaseRemoteCalls.ConnectionInformation Connection { get; set; }

        [Microsoft.AspNetCore.Components.Parameter]
        public Action<List<string>> SetupBottomButtonsCallback { get; set; }

        [Microsoft.AspNetCore.Components.Parameter]
        public Func<System.Threading.Tasks.Task> ExitRequestAsyncCallback { get; set; }

        [Microsoft.AspNetCore.Components.Parameter]
        public Action ExitRequestCallback { get; set; }


        /// <summary>
        /// Single extra entry handed to the CameraSelector as SpecialSelectionItems, so "Add New
        /// Camera" can be picked like a normal camera.
        /// </summary>
        List<CameraSelectionHandler.CameraItem> _addnew_camera_selection = new List<CameraSelectionHandler.CameraItem>();

        /// <summary>
        /// Marks a device that has not been saved yet. On save it is replaced by the lowest free
        /// camera number, and if none is free the device keeps this ID and the add is refused.
        /// </summary>
        private const int CAMERA_ID_ADDNEWCAMERA = 99999;

        /// <summary>
        /// Builds a fresh list each call. The first entry is the chosen option text, followed by
        /// fixed width-by-height resolutions in ascending order.
        /// </summary>
        public List<string> GetSupportedResolutions(bool start_with_usecamerasettings = true)
        {
            List<string> l = new List<string>();
            if (start_with_usecamerasettings)
            {
                l.Add(TEXT_USECAMERASETTINGS);
            }
            else
            {
                l.Add(TEXT_USEDECODED);
            }
            l.Add("80x60");
            l.Add("160x120");
            l.Add("240x180");
            l.Add("320x240");
            l.Add("480x360");
            l.Add("640x480");
            l.Add("800x600");
            l.Add("1024x768");
            l.Add("1280x720");
            l.Add("1440x810");
            l.Add("1600x900");
            l.Add("1920x1080");
            l.Add("2048x1080");
            l.Add("2560x2048");
            l.Add("3840x2160");
            l.Add("4096x2160");

            return l;

        }
        /// <summary>
        /// Attributes spread onto every row title by _RenderTitle so that all captions share one
        /// fixed width.
        /// </summary>
        public Dictionary<string, object> ConditionalInputTitleAttributes()
        {
            return new Dictionary<string, object>
            {
                { "style", $"width:200px" }
            };
        }
        /// <summary>
        /// The name keys must match the ones passed to _RenderCheckBoxRow in BuildRenderTree
        /// ("active", "aspect", "hide"). Any other name changes nothing. e.Value is cast straight
        /// to bool, as it is for a checkbox onchange.
        /// </summary>
        private void CheckBoxChanged(Microsoft.AspNetCore.Components.ChangeEventArgs e, string name)
        {
            if (name == "hide")
            {
                _capture_device.HideFromLiveDisplay = (bool)e.Value;
            }
            if (name == "aspect")
            {
                _capture_device.MaintainAspectRatio = (bool)e.Value;
            }
            if (name == "active")
            {
                _capture_device.Active = (bool)e.Value;
            }
        }
        /// <summary>
        /// Reopens the selector when the camera card is tapped. The result comes back later through
        /// OnCameraSelected.
        /// </summary>
        private async void _SelectCamera()
        {
            await camera_selection.Show(Connection);
        }
        /// <summary>
        /// Handles the bottom buttons set up in OnAfterRenderAsync. Save shows one result dialog in
        /// every case, whether it reports success, a failed save, a full camera table or invalid
        /// input.
        /// </summary>
        public async System.Threading.Tasks.Task BottomButtonClicked(string name)
        {
            if (name == "Save")
            {
                bool success = false;
                string message = string.Empty;
                if (_Validate(_capture_device))
                {
                    // The pending indicator opens only after validation passes, and the
                    // invalid-entry path never opens it.
                    await Dialogs.ShowActionPending("Saving Device...");
                    // Copies the bound select strings into _capture_device and clears the option
                    // texts, so the values sent match what the user sees.
                    _GetUIValues();

                    string action = "modify";
                    // Example: with capacity 8 and existing IDs 0, 1 and 3, the free numbers are
                    // 2, 4, 5, 6 and 7, so the new device gets ID 2.
                    if (_capture_device.ID == CAMERA_ID_ADDNEWCAMERA)
                    {
                        action = "add";

                        //server maximum capacity
                        int sg_camera_capacity = await SGRemoteCalls.GetMaximumSupportedCameras(Connection);
                        List<int> unassigned_nvr_camera_numbers = _GetUnassignedNVRCameraNumbers(sg_camera_capacity, _devices);

                        if (unassigned_nvr_camera_numbers.Count > 0)
                        {
                            _capture_device.ID = unassigned_nvr_camera_numbers[0];
                        }
                    }
                    // Still holding the sentinel here means no free number was found (or capacity
                    // was 0), so nothing is sent.
                    if (_capture_device.ID != CAMERA_ID_ADDNEWCAMERA)
                    {
                        var container = new BaseRemoteCalls.ConvertToContainer();
                        container.PWADevices = new List<PWACaptureDevice>();
                        container.PWADevices.Add(_capture_device);

                        // The last argument, action == "add", tells the remote call whether this
                        // is a new device or an update to an existing one.
                        success = await SGRemoteCalls.SavePWADevices(Connection, container, action == "add", this.CacheStorage);
                        if (!success)
                        {
                            message = "Save Failed.";
                        }
                    }
                    else
                    {
                        message = "Cannot Add New Device";
                    }
                    // After a successful save the list is reloaded and the pending camera takes
                    // the new ID and name, so the _EndSetSelectedDevice call below reloads the
                    // saved device and the card shows it.
                    if (success)
                    {
                        await _RefreshDevices();
                        _pending_camera.CameraID = _capture_device.ID;
                        _pending_camera.CameraName = _capture_device.Name;
                    }
                    // Runs on failure as well. It reloads the device from _devices when its ID is
                    // there, which also resets the snapshot.
                    _EndSetSelectedDevice(_capture_device.ID);
                    await Dialogs.CloseActionPending();
                }
                else
                {
                    message = "Invalid Entry";
                }
                await Dialogs.Show("Save", success ? "Successful" : message, null, NavigationUI.FixedNavigationUI.DialogButtons.OK, null, false, true);
            }
            // Both callbacks are called if both are set: the plain one first, then the async one,
            // which is awaited.
            if (name == "Exit")
            {
                if (this.ExitRequestCallback != null)
                {
                    this.ExitRequestCallback();
                }
                if (this.ExitRequestAsyncCallback != null)
                {
                    await this.ExitRequestAsyncCallback();
                }
            }
        }

        /// <summary>
        /// Returns every number from 0 to maximum_supported_cameras - 1 that no device uses as its
        /// ID, in ascending order. It is empty when the maximum is 0 or less, or when every number
        /// is taken.
        /// </summary>
        private List<int> _GetUnassignedNVRCameraNumbers(int maximum_supported_cameras, List<PWACaptureDevice> devices)
        {
            var l = new List<int>();

            for (int i = 0; i < maximum_supported_cameras; i++)
            {
                bool found = false;
                foreach (var d in devices)
                {
                    // found is overwritten on each device, so the early break is what keeps a
                    // match from being reset by later devices.
                    found = d.ID == i;
                    if (found) break;
                }
                if (!found)
                {
                    l.Add(i);
                }
            }

            return l;
        }
        /// <summary>
        /// A device is valid only when it is non-null, its URL (with any credentials removed)
        /// parses as an absolute URI, and its name is not blank.
        /// </summary>
        private bool _Validate(PWACaptureDevice device)
        {
            bool valid = false;

            if (device != null)
            {
                valid = this.ParseURL(device.URL).uri != null;
            }
            if (valid)
            {
                valid = !string.IsNullOrWhiteSpace(device.Name);
            }

            return valid;
        }

        public (string username, string password, Uri uri, string url_encoded_username, string url_encoded_password, string uri_cleaned) ParseURL(string url)
        {

            // The credentials are the text between the first "//" and the last "@". Using the last
            // "@" lets a password contain "@".
            int i = url.IndexOf("//");
            int j = url.LastIndexOf("@");

            string user_pass_combined = string.Empty;
            string username = string.Empty;
            string password = string.Empty;
            string url_encoded_username = string.Empty;
            string url_encoded_password = string.Empty;
            string url_cleaned = url;

            Uri? safe_uri = null;

            int index_start = (i + 2);
            int characters_to_copy = (j - i - 2);

            if (index_start >= 0 && characters_to_copy > 0)
            {
                user_pass_combined = url.Substring(index_start, characters_to_copy);

                if (!string.IsNullOrEmpty(user_pass_combined))
                {
                    // A credential block with no ":" is ignored entirely, so the URL is parsed
                    // with it still in place.
                    i = user_pass_combined.IndexOf(":");
                    if (i >= 0)
                    {
                        // Only the first ":" separates the user. The remaining parts are joined
                        // again, so in the example the password is "pa:ss".
                        var both = user_pass_combined.Split(':');
                        username = both[0];
                        if (both.Length > 1)
                        {
                            password = string.Join(":", both, 1, both.Length - 1);
                        }
                    }
                }
            }

            var remain = url;

            // Runs only when a user or a password was found. The cleaned URL always puts a ":"
            // between the encoded parts, even if one of them is empty.
            if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            {
                if (!string.IsNullOrEmpty(username))
                {
                    url_encoded_username = System.Web.HttpUtility.UrlEncode(username);
                }
                if (!string.IsNullOrEmpty(password))
                {
                    url_encoded_password = System.Web.HttpUtility.UrlEncode(password);
                }
                url_cleaned = url.Replace(user_pass_combined, url_encoded_username + ":" + url_encoded_password);
                remain = url.Replace(user_pass_combined + "@", string.Empty);
            }

            // TryCreate leaves its out value null on failure. The reset keeps the null explicit,
            // and callers treat a null Uri as an invalid URL.
            if (!Uri.TryCreate(remain, UriKind.Absolute, out safe_uri)) safe_uri = null;

            return (username, password, safe_uri, url_encoded_username, url_encoded_password, url_cleaned);
        }

        /// <summary>
        /// Runs when the CameraSelector reports a pick. Picking the camera already on screen does
        /// nothing. Otherwise the pick is kept as _pending_camera, and the switch may wait for a
        /// Yes in the continue dialog.
        /// </summary>
        private async void OnCameraSelected(CameraSelector.CameraSelectedEventArgs e)
        {
            Logger.Write(Loglevel.DEBUG, "CameraManagement", "OnCameraSelected", $"Selected camera : {e.CameraID}");

            if (_camera == null || _camera.CameraID != e.Camera.CameraID)
            {
                Logger.Write(Loglevel.DEBUG, "CameraManagement", "OnCameraSelected", "Calling _BeginSetSelectedDevice");
                _pending_camera = e.Camera.Clone();
                _BeginSetSelectedDevice(e.CameraID);
            }
        }

        /// <summary>
        /// Builds the option lists and defaults once, before the first render, so the select rows
        /// always have options to show.
        /// </summary>
        protected override void OnInitialized()
        {
            _capture_type_names = Enum.GetNames(typeof(PWACaptureType));

            _resolutions_decode = GetSupportedResolutions();
            _resolutions_other = GetSupportedResolutions(false);

            _recording_types = new List<string>(Enum.GetNames(typeof(ImageSaveType)));

            // The sentinel ID lets _EndSetSelectedDevice and the Save path tell a new device apart
            // from a stored one.
            var new_camera_selection = new CameraSelectionHandler.CameraItem();
            new_camera_selection.CameraName = "Add New Camera";
            new_camera_selection.CameraID = CAMERA_ID_ADDNEWCAMERA;
            _addnew_camera_selection.Add(new_camera_selection);

            _capture_type = PWACaptureType.IPCamera.ToString();
            _recording_type = ImageSaveType.SaveOnMotion.ToString();
        }
        /// <summary>
        /// The work waits until after the first render because camera_selection is captured during
        /// rendering and would be null any earlier.
        /// </summary>
        protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // -1 marks that no device is loaded yet, so the first selection switches at once
                // without comparing against a snapshot.
                _capture_device.ID = -1;
                _current_device_state_json = string.Empty;

                // Called without a null check, so the parent must supply this parameter.
                SetupBottomButtonsCallback(new List<string>() { "Save", "Exit", "Delete" });

                // -1 loads the list only and selects nothing. The user then picks a camera in the
                // selector opened on the next line.
                await _RefreshDevices(-1);

                await camera_selection.Show(Connection);

                this.StateHasChanged();
            }
        }
        /// <summary>
        /// Moves the bound strings back into _capture_device and turns the option texts back into
        /// empty strings, which is the stored form. Parse throws if a string is not a valid enum
        /// name or number. Both save and change detection depend on this running first.
        /// </summary>
        private void _GetUIValues()
        {
            _capture_device.CaptureType = Enum.Parse<PWACaptureType>(_capture_type);
            _capture_device.RecordingOption = Enum.Parse<ImageSaveType>(_recording_type);
            _capture_device.PreRecordSeconds = double.Parse(_prerecord_seconds);
            _capture_device.PostRecordSeconds = int.Parse(_postrecord_seconds);
            _capture_device.FPS = int.Parse(_fps);

            if (_capture_device.DecodeResolution == TEXT_USECAMERASETTINGS)
            {
                _capture_device.DecodeResolution = string.Empty;
            }
            if (_capture_device.DisplayResolution == TEXT_USEDECODED)
            {
                _capture_device.DisplayResolution = string.Empty;
            }
            if (_capture_device.RecordResolution == TEXT_USEDECODED)
            {
                _capture_device.RecordResolution = string.Empty;
            }

        }
        /// <summary>
        /// Switches the edited device to id, asking first if the current edits differ from the
        /// state last loaded.
        /// </summary>
        private async System.Threading.Tasks.Task _BeginSetSelectedDevice(int id)
        {
            Logger.Write(Loglevel.DEBUG, "CameraManagement", "_BeginSetSelectedDevice", $"_capture_device.ID : {_capture_device.ID}");
            // With ID -1 nothing has been loaded yet, so there are no edits to protect.
            if (_capture_device.ID != -1)
            {
                _GetUIValues();

                // Compared with the snapshot taken in _EndSetSelectedDevice. Both are in stored
                // form (option texts cleared), so an untouched device serializes the same and no
                // prompt appears.
                var current_state_json = JsonConvert.SerializeObject(_capture_device);

                if (!string.IsNullOrEmpty(_current_device_state_json) && current_state_json != _current_device_state_json)
                {
                    // Only a "yes" answer, in any letter case, completes the switch. Any other
                    // answer keeps the current device and its edits, so the user can save first.
                    await Dialogs.Show("Continue ?", string.Empty, _dialog_content, NavigationUI.FixedNavigationUI.DialogButtons.YesNo, delegate (string text)
                    {
                        if (text.ToLower() == "yes")
                        {
                            _EndSetSelectedDevice(id);
                        }
                    });
                }
                else
                {
                    Logger.Write(Loglevel.DEBUG, "CameraManagement", "_BeginSetSelectedDevice", "calling _EndSetSelectedDevice");
                    _EndSetSelectedDevice(id);
                }
            }
            else
            {
                _EndSetSelectedDevice(id);
            }                
        }

        /// <summary>
        /// Makes the pending camera current and loads device id for editing. Stored devices are
        /// found in _devices. The add-new sentinel gets a fresh device with defaults. For any other
        /// id that is not in the list, _camera changes but _capture_device stays as it was.
        /// </summary>
        private void _EndSetSelectedDevice(int id)
        {
            _camera = _pending_camera.Clone();

            if (_devices != null && _devices.Count > 0)
            {
                if (_devices.FirstOrDefault((d) => d.ID == id) != null)
                {
                    // The JSON round trip makes a separate copy, so edits do not touch the entry
                    // in _devices until a save and refresh.
                    _capture_device = JsonConvert.DeserializeObject<PWACaptureDevice>(JsonConvert.SerializeObject(_devices.FirstOrDefault((d) => d.ID == id)));
                    _capture_type = _capture_device.CaptureType.ToString();
                    _recording_type = _capture_device.RecordingOption.ToString();
                    _prerecord_seconds = _capture_device.PreRecordSeconds.ToString();
                    _postrecord_seconds = _capture_device.PostRecordSeconds.ToString();
                    _fps = _capture_device.FPS.ToString();

                    // The snapshot is taken before the option texts below are put in place, to
                    // match the stored form that _GetUIValues produces.
                    _current_device_state_json = JsonConvert.SerializeObject(_capture_device);

                    if (string.IsNullOrEmpty(_capture_device.DecodeResolution))
                    {
                        _capture_device.DecodeResolution = TEXT_USECAMERASETTINGS;
                    }
                    if (string.IsNullOrEmpty(_capture_device.DisplayResolution))
                    {
                        _capture_device.DisplayResolution = TEXT_USEDECODED;
                    }
                    if (string.IsNullOrEmpty(_capture_device.RecordResolution))
                    {
                        _capture_device.RecordResolution = TEXT_USEDECODED;
                    }

                    this.StateHasChanged();
                }
            }

            // The defaults here are mirrored into the bound strings. The snapshot is taken while
            // the resolutions are still empty, so a new camera left unchanged does not trigger the
            // continue prompt.
            if (id == CAMERA_ID_ADDNEWCAMERA)
            {
                _capture_device = new PWACaptureDevice();

                _capture_device.Name = "New Camera";
                _capture_device.Active = true;
                _capture_device.ID = CAMERA_ID_ADDNEWCAMERA;
                _capture_device.HideFromLiveDisplay = false;
                _capture_device.DisplayResolution = string.Empty;
                _capture_device.URL = string.Empty;
                _capture_device.FPS = 5;
                _capture_device.CaptureType = PWACaptureType.IPCamera;

                _capture_device.DecodeResolution = string.Empty;
                _capture_device.MaintainAspectRatio = true;
                _capture_device.PostRecordSeconds = 10;
                _capture_device.PreRecordSeconds = 1.0;
                _capture_device.RecordingOption = ImageSaveType.SaveOnMotion;
                _capture_device.RecordResolution = string.Empty;
                _capture_type = _capture_device.CaptureType.ToString();
                _recording_type = _capture_device.RecordingOption.ToString();
                _prerecord_seconds = _capture_device.PreRecordSeconds.ToString();
                _postrecord_seconds = _capture_device.PostRecordSeconds.ToString();
                _fps = _capture_device.FPS.ToString();

                _current_device_state_json = JsonConvert.SerializeObject(_capture_device);
                _capture_device.DecodeResolution = TEXT_USECAMERASETTINGS;
                _capture_device.DisplayResolution = TEXT_USEDECODED;
                _capture_device.RecordResolution = TEXT_USEDECODED;

                StateHasChanged();
            }
        }
        /// <summary>
        /// Reloads _devices from the server behind a pending indicator. When selected_device is 0
        /// or more, it also begins selecting that device. The default -1 only reloads.
        /// </summary>
        private async System.Threading.Tasks.Task _RefreshDevices(int selected_device = -1)
        {
            await Dialogs.ShowActionPending("Loading Devices...");

            await System.Threading.Tasks.Task.Delay(500);
            _devices = await SGRemoteCalls.GetPWADevices(Connection, this.CacheStorage);

            if (selected_device > -1)
            {
                _BeginSetSelectedDevice(selected_device);
            }

            await Dialogs.CloseActionPending();
        }

        /// <summary>
        /// Sequence numbers must be fixed literals for Blazor's diffing. Every call to a row helper
        /// is wrapped in its own region, so the helpers can restart their numbering at 0 without
        /// clashing with the numbers here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMarkupContent(1, "<h3>Camera Management</h3>");

            //camera card, tap to select another camera
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card mb-3");
            builder.AddAttribute(4, "style", "width:100%;max-height:140px");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _SelectCamera()));
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row g-0 flex-nowrap");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col");
            if (_camera == null)
            {
                builder.AddMarkupContent(10, "<img style=\"max-height:240px;max-width:240px;\" src=\"/images/loading_bars_narrow.gif\" class=\"img-fluid rounded-start\">");
            }
            else
            {
                builder.OpenElement(11, "img");
                builder.AddAttribute(12, "style", "max-height:140px;max-width:240px;");
                builder.AddAttribute(13, "src", _camera.ImageURL);
                builder.AddAttribute(14, "class", "img-fluid rounded-start");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card-body");
            builder.OpenElement(19, "h5");
            builder.AddAttribute(20, "class", "card-title");
            builder.AddContent(21, _camera == null ? _wait_message : _camera.CameraName);
            builder.CloseElement();
            builder.AddMarkupContent(22, "<p>Tap to change</p>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The setting rows appear only after a camera has been chosen. Before that, only the
            // card, the selector and the dialog body are rendered.
            if (_camera != null)
            {
                builder.OpenRegion(23);
                _RenderCheckBoxRow(builder, "Active", _capture_device.Active, "active");
                builder.CloseRegion();

                builder.OpenRegion(24);
                _RenderTextRow(builder, "Camera Name", _capture_device.Name, (string value) => _capture_device.Name = value, false);
                builder.CloseRegion();

                builder.OpenRegion(25);
                // Channel type is shown read-only. Its value still reaches the device through
                // _capture_type in _GetUIValues.
                _RenderTextRow(builder, "Channel Type", _capture_device.CaptureType, (PWACaptureType value) => _capture_device.CaptureType = value, true);
                builder.CloseRegion();

                builder.OpenRegion(26);
                _RenderTextRow(builder, "Stream URL", _capture_device.URL, (string value) => _capture_device.URL = value, false);
                builder.CloseRegion();

                builder.OpenRegion(27);
                // _NumberOptions(1.0, 31.0, 1.0) offers 1 to 30, because the end value is
                // excluded.
                _RenderSelectRow(builder, "Maximum FPS", _fps, () => _fps, (string value) => _fps = value, _NumberOptions(1.0, 31.0, 1.0));
                builder.CloseRegion();

                builder.OpenRegion(28);
                _RenderSelectRow(builder, "Decode Resolution", _capture_device.DecodeResolution, () => _capture_device.DecodeResolution, (string value) => _capture_device.DecodeResolution = value, _resolutions_decode);
                builder.CloseRegion();

                builder.OpenRegion(29);
                _RenderSelectRow(builder, "Display Resolution", _capture_device.DisplayResolution, () => _capture_device.DisplayResolution, (string value) => _capture_device.DisplayResolution = value, _resolutions_other);
                builder.CloseRegion();

                builder.OpenRegion(30);
                _RenderSelectRow(builder, "Recording Resolution", _capture_device.RecordResolution, () => _capture_device.RecordResolution, (string value) => _capture_device.RecordResolution = value, _resolutions_other);
                builder.CloseRegion();

                builder.OpenRegion(31);
                _RenderSelectRow(builder, "Recording Option", _recording_type, () => _recording_type, (string value) => _recording_type = value, _recording_types);
                builder.CloseRegion();

                builder.OpenRegion(32);
                _RenderCheckBoxRow(builder, "Maintain Aspect Ratio", _capture_device.MaintainAspectRatio, "aspect");
                builder.CloseRegion();

                builder.OpenRegion(33);
                _RenderCheckBoxRow(builder, "Hide Live Display", _capture_device.HideFromLiveDisplay, "hide");
                builder.CloseRegion();

                builder.OpenRegion(34);
                // Offers "0", "0.5", "1", "1.5" and "2". These are the only values allowed here,
                // and double.Parse in _GetUIValues reads them back.
                _RenderSelectRow(builder, "Pre-Record Seconds", _prerecord_seconds, () => _prerecord_seconds, (string value) => _prerecord_seconds = value, _NumberOptions(0.0, 2.5, 0.5));
                builder.CloseRegion();

                builder.OpenRegion(35);
                _RenderSelectRow(builder, "Post-Record Seconds", _postrecord_seconds, () => _postrecord_seconds, (string value) => _postrecord_seconds = value, _NumberOptions(1.0, 31.0, 1.0));
                builder.CloseRegion();
            }

            builder.OpenComponent<CameraSelector>(36);
            builder.AddComponentParameter(37, "RetrieveDatabaseCameras", true);
            builder.AddComponentParameter(38, "OnCameraSelected", EventCallback.Factory.Create<CameraSelector.CameraSelectedEventArgs>(this, OnCameraSelected));
            builder.AddComponentParameter(39, "SpecialSelectionItems", _addnew_camera_selection);
            // Captures the selector so that _SelectCamera and OnAfterRenderAsync can call Show on
            // it.
            builder.AddComponentReferenceCapture(40, (object reference) => camera_selection = (CameraSelector)reference);
            builder.CloseComponent();

            //content of the "Continue ?" dialog
            builder.OpenComponent<NavigationUI.DialogContent>(41);
            // The dialog body shows the camera that _camera still points to, which is the one
            // being left, while Dialogs.Show asks whether to continue.
            builder.AddComponentParameter(42, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(43, "div");
                content.AddAttribute(44, "class", "card mb-3");
                content.AddAttribute(45, "style", "width:100%;max-height:140px");
                content.OpenElement(46, "div");
                content.AddAttribute(47, "class", "row g-0 flex-nowrap");
                content.OpenElement(48, "div");
                content.AddAttribute(49, "class", "col");
                content.OpenElement(50, "img");
                content.AddAttribute(51, "style", "max-height:140px;max-width:240px;");
                content.AddAttribute(52, "src", _camera == null ? "" : _camera.ImageURL);
                content.AddAttribute(53, "class", "img-fluid rounded-start");
                content.CloseElement();
                content.CloseElement();
                content.OpenElement(54, "div");
                content.AddAttribute(55, "class", "col");
                content.OpenElement(56, "div");
                content.AddAttribute(57, "class", "card-body");
                content.OpenElement(58, "h5");
                content.AddAttribute(59, "class", "card-title");
                content.AddContent(60, _camera == null ? "No Camera" : _camera.CameraName);
                content.CloseElement();
                content.AddMarkupContent(61, "<p>(Select No, to save first)</p>");
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(62, (object reference) => _dialog_content = (NavigationUI.DialogContent)reference);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Writes the caption span that starts an input group. It uses the shared width from
        /// ConditionalInputTitleAttributes.
        /// </summary>
        private void _RenderTitle(RenderTreeBuilder builder, string title)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "input-group-text");
            builder.AddAttribute(2, "id", "inputGroup-sizing-default");
            builder.AddMultipleAttributes(3, ConditionalInputTitleAttributes());
            builder.AddContent(4, title);
            builder.CloseElement();
        }

        /// <summary>
        /// The checkbox's onchange carries name to CheckBoxChanged, which uses it to choose the
        /// device field to set. The caption is shown in a read-only text input next to it.
        /// </summary>
        private void _RenderCheckBoxRow(RenderTreeBuilder builder, string caption, bool value, string name)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "readonly", true);
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "value", caption);
            builder.AddAttribute(6, "class", "form-control");
            builder.AddAttribute(7, "aria-label", "Text input with checkbox");
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "input-group-text");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "checked", value);
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => CheckBoxChanged(e, name)));
            builder.AddAttribute(13, "class", "form-check-input mt-0");
            builder.AddAttribute(14, "type", "checkbox");
            builder.AddAttribute(15, "aria-label", "Checkbox for following text input");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Two-way text row for any T. BindConverter formats the value for display, and
        /// CreateBinder parses the changed text back into T and passes it to setter. read_only adds
        /// the readonly attribute, and the binder is still attached.
        /// </summary>
        private void _RenderTextRow<T>(RenderTreeBuilder builder, string title, T value, Action<T> setter, bool read_only)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");
            builder.OpenRegion(2);
            _RenderTitle(builder, title);
            builder.CloseRegion();
            builder.OpenElement(3, "input");
            if (read_only)
            {
                builder.AddAttribute(4, "readonly", true);
            }
            builder.AddAttribute(5, "type", "text");
            builder.AddAttribute(6, "class", "form-control");
            builder.AddAttribute(7, "aria-label", "Sizing example input");
            builder.AddAttribute(8, "aria-describedby", "inputGroup-sizing-default");
            builder.AddAttribute(9, "value", BindConverter.FormatValue<T>(value));
            builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<T>(this, setter, value));
            // Tells the renderer that the browser can change "value", so diffing stays in step
            // with what the user types.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Select row built on InputSelect&lt;string&gt;. InputSelect needs ValueExpression as well
        /// as Value and ValueChanged. Each option uses the same text for its value and its label.
        /// </summary>
        private void _RenderSelectRow(RenderTreeBuilder builder, string title, string value, Expression<Func<string>> value_expression, Action<string> setter, IEnumerable<string> options)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-group mb-3");
            builder.OpenRegion(2);
            _RenderTitle(builder, title);
            builder.CloseRegion();
            builder.OpenComponent<InputSelect<string>>(3);
            builder.AddComponentParameter(4, "class", "form-control");
            builder.AddComponentParameter(5, "Value", value);
            builder.AddComponentParameter(6, "ValueExpression", value_expression);
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                // Reusing sequence numbers 9 to 11 on each pass of the loop is allowed because
                // they are fixed literals inside a single fragment.
                foreach (var option in options)
                {
                    content.OpenElement(9, "option");
                    content.AddAttribute(10, "value", option);
                    content.AddContent(11, option);
                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Returns the values from start up to but not including end, in steps of step, as
        /// current-culture strings. Example: (0, 2.5, 0.5) gives 0, 0.5, 1, 1.5 and 2. Halves add
        /// up exactly in binary floating point, so no value is skipped or repeated.
        /// </summary>
        private List<string> _NumberOptions(double start, double end, double step)
        {
            var l = new List<string>();
            for (double value = start; value < end; value += step)
            {
                l.Add(value.ToString());
            }
            return l;
        }
    }
}
