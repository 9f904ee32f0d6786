/*
 * Runs connect and save operations against a remote site while showing a modal progress dialog.
 * Its render tree holds only a DialogContent with a loading animation, captured into
 * dialog_connecting, which stays null until this component has rendered and is what
 * _ShowPendingDialog passes to the dialog helper. Connect logs in under a cancellable timeout, may
 * retry a serial-number connection through a gateway, then gathers the authorized camera ids. A
 * failure ends in an error dialog whose OK button runs the callback stored by the latest Connect
 * call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NavigationUI;
using SafeGuard.Core.Utilities.Logging;

namespace SafeGuardWebApp.Shared
{
    public class RemoteCallsUI : ComponentBase
    {
        [Inject]private ISafeGuardConfiguration SGConfig { get; set; }

        [Inject] private PageManager SGPageManager { get; set; } = null;

         [Inject] private SafeGuard.Core.Utilities.Logging.ILogger Logger { get; set; }
        [Inject] private IDialogHelper Dialogs { get; set; }

        [Inject] private RemoteCalls SGRemoteCalls { get; set; }
        DialogContent dialog_connecting;
        /// <summary>
        /// Holds the callback from the most recent Connect call; a later Connect replaces it.
        /// </summary>
        Action _connection_failed_cb;
        private void _WriteToDebugLog(string message)
        {
            Logger?.Write(Loglevel.Info, "RemoteCallsUI", message);
        }

        /// <summary>
        /// With a cancel reason, the Cancel button flags a user cancel and cancels whichever token
        /// source the reason holds at that moment; without one the button only logs.
        /// </summary>
        private async Task _ShowPendingDialog(BaseRemoteCalls.ConnectionInformation connection, string message, DialogCancelReason cancel_reason = default)
        {
           await Dialogs.Show(connection.SiteName, string.Empty, dialog_connecting, FixedNavigationUI.DialogButtons.Cancel, (x) =>
            {
                 _WriteToDebugLog("dialog button clicked " + x);
                if (cancel_reason != null)
                {
                    cancel_reason.UserCancelled = true;
                    cancel_reason.CTS.Cancel();
                }
            });
            
        }

        private async Task _ClosePendingDialog()
        {
            await Task.Delay(500);
            await Dialogs.Close();
        }

        /// <summary>
        /// Connect to the Requested Site
        /// </summary>
        /// <param name="search_mode">Devices in Search mode contain any devices that have records, but are not currently on line so they can be searched</param>
        public async Task<(bool success, List<int> cameraids)> Connect(BaseRemoteCalls.ConnectionInformation connection, Action connection_failed_cb=null, bool show_error_dialog=true, bool search_mode=false)
        {
            _connection_failed_cb = connection_failed_cb;
            bool loggedin = false;
            var devices = new List<int>();
            if (connection != null)
            {
                // The login gets 3 seconds before the token source cancels it, and the same token
                // is cancelled at once if the user presses Cancel.
                DialogCancelReason cancel_reason = new DialogCancelReason(new System.Threading.CancellationTokenSource(3000));
                await _ShowPendingDialog(connection, "Connecting...", cancel_reason);
                string result = string.Empty;

                if (!loggedin)
                {
                    var token = cancel_reason.CTS.Token;
                    result = await SGRemoteCalls.Login(connection, token);
                    loggedin = true;
                    _WriteToDebugLog(connection.ToString() + ", Login result :" + result);
                    // A user cancel skips the gateway retry; otherwise a network error or a
                    // cancelled result, including the 3-second timeout, leads to one retry when
                    // the host is a serial number.
                    if (!cancel_reason.UserCancelled)
                    {
                      if(SGRemoteCalls.IsNetworkError(result) || SGRemoteCalls.IsCancelled(result))
                        {
                            if(connection.IsSerialNumber())
                            {                       
                                // The retry gets a fresh 10-second token source, and storing it in
                                // cancel_reason lets the dialog's Cancel button stop this attempt
                                // too.
                                cancel_reason.CTS = new System.Threading.CancellationTokenSource(10000);
                                token = cancel_reason.CTS.Token;
                                _WriteToDebugLog(connection.ToString() + ", trying gateway");
                                // The suffix stays on the connection, so the later
                                // GetAuthorizedDevices calls in this method also use the gateway
                                // host.
                                connection.Host+= "@gateway";
                                result = await SGRemoteCalls.Login(connection,token);
                                _WriteToDebugLog(connection.ToString() + ", Login result :" + result);
                            }
                        }
                    }
                    // Success is decided by IsAuthorized on the last login result, replacing the
                    // provisional true set above.
                    loggedin = SGRemoteCalls.IsAuthorized(result);
                }
                if (loggedin)
                {
                    devices = await SGRemoteCalls.GetAuthorizedDevices(connection, SGConfig);
                    // In search mode, an empty live device list falls back to the devices stored
                    // in the database; a login that yields no cameras at all counts as a failure.
                    if (devices.Count == 0 & search_mode)
                    {
                        devices = await SGRemoteCalls.GetAuthorizedDevicesFromDatabase(connection,SGConfig);
                    }
                    if (devices.Count == 0)
                    {
                         loggedin = false;
                        result = $"Not Authorized For Any Cameras.";
                    }
                }
                await _ClosePendingDialog();
                // The error dialog appears after a further 500 ms pause; its OK callback closes it
                // and invokes the stored failure callback. A null connection skips all of this and
                // returns false with an empty list.
                if (!loggedin & show_error_dialog)
                {
                    await Task.Delay(500);

                    await Dialogs.Show("~Connection Failed", connection.SiteName + "\r" + result, null, FixedNavigationUI.DialogButtons.OK, _dialog_connect_failed_cb);
                }
            }
            return (loggedin, devices);
        }

        private async void _dialog_connect_failed_cb(string text)
        {
            await _ClosePendingDialog();
            _connection_failed_cb?.Invoke();
        }
        /// <summary>
        /// Shows the pending dialog without a cancel reason, so Cancel only logs and the save goes
        /// on; a null or empty string from SetCameraNames means success, anything else is shown as
        /// an error.
        /// </summary>
        public async Task SaveCameraNames(BaseRemoteCalls.ConnectionInformation connection, Dictionary<int, string> camera_names)
        {

            await _ShowPendingDialog(connection, "Saving...");
            var error = await SGRemoteCalls.SetCameraNames(connection, camera_names);
            var result = string.IsNullOrEmpty(error);

            await _ClosePendingDialog();

            if (!result)
            {
                await Task.Delay(500);

                await Dialogs.Show("Error", error);
            }

        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DialogContent>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content_builder =>
            {
                content_builder.AddMarkupContent(2, "<div style=\"background-color:black\"><img src=\"/images/loading_dialog.gif\" style=\"height: 100%;width: 100%;object-fit: cover;\"></div>");
            }));
            builder.AddComponentReferenceCapture(3, (value) =>
            {
                dialog_connecting = (DialogContent)value;
            });
            builder.CloseComponent();
        }

        /// <summary>
        /// Shared between Connect and the Cancel button callback: UserCancelled tells Connect the
        /// cancel came from the user, and CTS can be replaced so Cancel reaches the current login
        /// attempt.
        /// </summary>
        private class DialogCancelReason
        {
            public bool UserCancelled { get; set; }
            public System.Threading.CancellationTokenSource CTS { get; set; }

            public DialogCancelReason(System.Threading.CancellationTokenSource cts)
            {
                CTS = cts;

            }
        }

    }
}
