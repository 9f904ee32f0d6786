/*
 * Provides a Blazor settings panel that loads users and camera names from the remote service and
 * lets the operator edit one user at a time: authority flags, authority level, camera access and
 * the default-user flag. Loading waits for the first render, which also sends the host the Save,
 * Exit and Delete button names that BottomButtonClicked handles. Edits go to _selected_user, a
 * JSON deep copy of an entry in _users, so the list is untouched until a save or delete and a
 * refresh. _original_username keeps the name the copy was loaded under: empty means a new user,
 * otherwise updates are keyed by it so a rename still finds the stored user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static SafeGuardWebApp.BaseRemoteCalls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.JSInterop;

namespace SafeGuardWebApp.Shared
{
    public partial class UserManager : ISettingsUIComponent
    {
        #region Injected
        [Inject]
        private SafeGuard.Core.Utilities.Logging.ILogger Logger { get; set; } = default!;
        [Inject]
        private IDialogHelper Dialogs { get; set; } = default!;
        [Inject]
        private RemoteCalls SGRemoteCalls { get; set; } = default!;

        #endregion
        #region Parameters
        /// <summary>
        /// Every remote call uses this with the null-forgiving operator, so it has to be set before
        /// the first render starts loading users.
        /// </summary>
        [Parameter]
        public ConnectionInformation? Connection { get; set; }
        /// <summary>
        /// Called once after the first render with the button names that BottomButtonClicked
        /// compares against.
        /// </summary>
        [Parameter]
        public Action<List<string>> SetupBottomButtonsCallback { get; set; } = default!;

        [Parameter]
        public Func<Task> ExitRequestAsyncCallback { get; set; } = default!;

        [Parameter] public Action ExitRequestCallback { get; set; } = default!;

        #endregion

        #region Members

        /// <summary>
        /// Replaced wholesale by each _RefreshUsers call and used to look up users by name for
        /// selection and the default swap.
        /// </summary>
        private List<UserInformation> _users = new List<UserInformation>();
        /// <summary>
        /// Password confirmation field, seeded with the loaded password so saving an existing user
        /// without retyping passes the match check.
        /// </summary>
        private string _password2 = string.Empty;
        private string _original_username = string.Empty;
        /// <summary>
        /// Sentinel username from the user list that _SelectedUserChanged turns into a blank new
        /// user instead of a lookup.
        /// </summary>
        private const string TEXT_NEW_USER = "ADD NEW USER";
        private List<string> _tabs = new List<string>();
        private string _selected_tab = string.Empty;
        private List<string> _authorities = new List<string>();
        private List<string> _user_level = new List<string>();
        /// <summary>
        /// Camera id to name map, fetched with the users; select-all builds camera access from its
        /// keys.
        /// </summary>
        private Dictionary<int, string> _camera_names = new Dictionary<int, string>();
        /// <summary>
        /// Working copy being edited, always set through _SetNewSelectedUser so the confirmation
        /// and original name match it.
        /// </summary>
        private UserInformation _selected_user = default!;
        private string _pending_message = "Getting users...";
        private DialogContentPending dialog_pending = default!;

        #endregion

        #region Authorization
        /// <summary>
        /// An id with no entry counts as not selected, the same as an entry set to false.
        /// </summary>
        private bool _CameraSelected(int cameraid)
        {
            var selected = _selected_user.CameraAccess.Where(c => c.Key == cameraid && c.Value == true);
            return selected.Count() > 0;
        }
        /// <summary>
        /// Rebuilds the list from _camera_names keys only, so ids not in the map are dropped; for
        /// example names {1,3} with the box checked give [(1,true),(3,true)].
        /// </summary>
        public void _OnCameraSelectAllChanged(ChangeEventArgs e)
        {
            _selected_user.CameraAccess = new List<KeyValuePair<int, bool>>();
            foreach (var c in _camera_names)
            {
                _selected_user.CameraAccess.Add(new KeyValuePair<int, bool>(c.Key, (bool)e.Value!));
            }
        }
        /// <summary>
        /// Unchecking is refused because a default must always exist. Otherwise the flag moves in
        /// two saves: it is cleared on the current default first, then set on the selected user
        /// under its original name. If the second save fails, the old default is restored. Nothing
        /// is sent when no current default is found.
        /// </summary>
        public async void _OnDefaultUserChanged(ChangeEventArgs e)
        {
            if ((bool)e.Value! == false)
            {
                await Dialogs.Show("Alert", "Set another user as default first");
                return;
            }

            await Dialogs.ShowActionPending("Please Wait...");
            //remove default on current default
            var current_default_user = _users.FirstOrDefault(u => u.DefaultUser == true);
            if (current_default_user != null)
            {
                current_default_user.DefaultUser = false;
                // current_default_user is the entry in _users itself, not a copy, so its flag
                // changes before the server confirms.
                if (await SGRemoteCalls.UpdateUser(Connection!, current_default_user.Username, current_default_user) == true)
                {
                    _selected_user.DefaultUser = true;
                    var success = await SGRemoteCalls.UpdateUser(Connection!, _original_username, _selected_user);
                    if (success == false)
                    {
                        //fallback
                        current_default_user.DefaultUser = true;
                        // Fallback restore; its result is not checked, and the refresh below shows
                        // whatever the server now holds.
                        await SGRemoteCalls.UpdateUser(Connection!, current_default_user.Username, current_default_user);

                    }
                    // Reloading re-selects this user from a fresh copy, which also replaces any
                    // other unsaved edits on the working copy.
                    await _RefreshUsers(_selected_user.Username);
                    StateHasChanged();
                }
            }
            await Dialogs.CloseActionPending();
        }

        public void _SetCameraAccess(ChangeEventArgs e, int cameraid)
        {
            _SetCameraAccess(_selected_user, cameraid, (bool)e.Value!);
        }
        /// <summary>
        /// An empty list is first seeded with ids 0 to 127, all false, so any id in that range can
        /// be found. The matching pair is replaced, not edited, because KeyValuePair is immutable;
        /// an id outside the list changes nothing. Example: empty list, camera 5, access true gives
        /// 128 entries with (5,true).
        /// </summary>
        private void _SetCameraAccess(UserInformation user, int cameraid, bool access)
        {
            int index = -1;
            if (user.CameraAccess.Count == 0) //not initialized
            {
                for (int i = 0; i < 128; i++)
                {
                    user.CameraAccess.Add(new KeyValuePair<int, bool>(i, false));
                }
            }
            for (int i = 0; i < user.CameraAccess.Count; i++)
            {
                if (user.CameraAccess[i].Key == cameraid)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                user.CameraAccess[index] = new KeyValuePair<int, bool>(cameraid, access);
            }
        }

        /// <summary>
        /// name is a UserAuthority member name taken from _authorities.
        /// </summary>
        public void _SetUserAuthority(ChangeEventArgs e, string name)
        {
            var authprity = _UserAuthorityFrom(name);
            _SetAuthority(_selected_user, authprity, (bool)e.Value!);
        }

        /// <summary>
        /// Authorization is an int bitmask: disabling clears the flag's bit with &amp; ~, enabling
        /// ORs it in. With a flag of value 2, 6 becomes 4 when disabled and stays 6 when enabled.
        /// </summary>
        private void _SetAuthority(UserInformation user, UserAuthority authority, bool enable)
        {
            user.Authorization = enable == false ? user.Authorization & ~(int)authority : user.Authorization |= (int)authority;
        }
        /// <summary>
        /// Names that do not parse as UserLevel fall back to Standard.
        /// </summary>
        private int _AuthorityLevelFrom(string name)
        {
            int level = (int)UserLevel.Standard;
            if(Enum.TryParse(name, out UserLevel parsed))
            {
                level = (int)parsed;
            }
            return level;
        }
        /// <summary>
        /// Same mapping as _AuthorityLevelFrom; the event argument is not read.
        /// </summary>
        private int _OnChangeAuthorityLevelFrom(ChangeEventArgs e, string name)
        {
            int level = (int)UserLevel.Standard;
            if (Enum.TryParse(name, out UserLevel parsed))
            {
                level = (int)parsed;
            }
            return level;
        }
        private UserAuthority _UserAuthorityFrom(string name)
        {
            UserAuthority authority = UserAuthority.LiveView;
            Enum.TryParse(name, out authority);
            return authority;
        }
        #endregion
        #region Callbacks

        /// <summary>
        /// All is left out of the per-flag checkboxes because Save assigns it as a whole, and only
        /// to administrators. The first tab starts selected.
        /// </summary>
        protected override void OnInitialized()
        {
            _authorities = _GetEnumList<UserAuthority>();
            _authorities.Remove(UserAuthority.All.ToString());
            _user_level = _GetEnumList<UserLevel>();
            _tabs.Add("Authority");
            _tabs.Add("Cameras");
            _tabs.Add("System");
            _selected_tab = _tabs[0];
        }
        private List<string> _GetEnumList<T>()
        {
            // Enum.GetValues returns the members ordered by underlying value, so the UI lists
            // follow that order.
            var list = new List<T>((T[])Enum.GetValues(typeof(T)));
            return list.Select(e => e!.ToString()).ToList();
        }
        private void _TabClicked(string tab)
        {
            _selected_tab = tab;
        }
        /// <summary>
        /// Loading happens after the first render, so StateHasChanged is needed to show the fetched
        /// users.
        /// </summary>
        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await _RefreshUsers("");
                SetupBottomButtonsCallback(new List<string>() { "Save", "Exit", "Delete" });
                StateHasChanged();
            }
        }
        private void _WriteToLog(string message)
        {
            Logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Info, "UserManager", message);
        }
        /// <summary>
        /// Looks for the requested username and falls back to index 0 when the name is empty or
        /// missing. For example, users [a,b] with "c" select a. Camera names are only fetched when
        /// users exist. With no users, a blank UserInformation is selected, and its empty username
        /// makes the next Save an add.
        /// </summary>
        private async Task _RefreshUsers(string select_user = "")
        {

            _users.Clear();
            _WriteToLog("refreshing users");
            _users = await SGRemoteCalls.GetUsers(Connection!);
            if (_users != null && _users.Count > 0)
            {
                _camera_names = await SGRemoteCalls.GetCameraNames(Connection!);
                string json_user = string.Empty;
                int index = -1;
                if (string.IsNullOrEmpty(select_user) == false)
                {
                    index = _users.FindIndex(s => s.Username == select_user);
                }
                index = index == -1 ? 0 : index;
                // The serialize and deserialize round trip makes a deep copy, so edits leave the
                // _users entry unchanged until it is saved and reloaded.
                json_user = Newtonsoft.Json.JsonConvert.SerializeObject(_users[index]);

                _SetNewSelectedUser(Newtonsoft.Json.JsonConvert.DeserializeObject<UserInformation>(json_user)!);
            }
            else
            {
                _SetNewSelectedUser(new UserInformation());
            }
        }
        /// <summary>
        /// Names not found in _users are ignored and keep the current selection.
        /// </summary>
        private void _SelectedUserChanged(MouseEventArgs name, string username)
        {
            _WriteToLog("Selected user changed : " + username);

            if (username == TEXT_NEW_USER)
            {
                _SetNewSelectedUser(new UserInformation());
                return;
            }

            var index = _users.FindIndex(u => u.Username == username);
            if (index > -1)
            {
                var json_user = Newtonsoft.Json.JsonConvert.SerializeObject(_users[index]);
                _SetNewSelectedUser(Newtonsoft.Json.JsonConvert.DeserializeObject<UserInformation>(json_user)!);
                StateHasChanged();
            }

        }
        /// <summary>
        /// Resets the confirmation and original name together with the working copy; skipping this
        /// would let a stale _original_username send an add as an update.
        /// </summary>
        private void _SetNewSelectedUser(UserInformation user)
        {
            _selected_user = user;
            _password2 = _selected_user.Password;
            _original_username = _selected_user.Username;
            _WriteToLog($"_SetNewSelectedUser:{_selected_user.Username}, CameraAccess:{String.Join(',', _selected_user.CameraAccess.Select(k => $"{k.Key}:{k.Value}").ToList())}, Deafule User:{_selected_user.DefaultUser}");
        }
        #endregion

        #region Styling

        private Dictionary<string, object> ConditionalAttributes()
        {
            return new Dictionary<string, object>()
            {
                {"style","width:150px"}
            };
        }
        /// <summary>
        /// A user who is already the default gets a disabled checkbox; _OnDefaultUserChanged also
        /// refuses unchecking.
        /// </summary>
        private Dictionary<string, object> ConditionalDefaultUserAttributes(bool default_user)
        {
            Dictionary<string, object> attribs = new Dictionary<string, object>();

            if (default_user)
            {
                attribs.Add("disabled", "disabled");
            }
            return attribs;
        }

        /// <summary>
        /// Administrators get disabled per-item checkboxes because Save grants them every authority
        /// and camera anyway.
        /// </summary>
        private Dictionary<string, object> CheckBoxAttributes()
        {
            Dictionary<string, object> attribs = new Dictionary<string, object>();

            if (_selected_user.AuthorityLevel == (int)UserLevel.Administrator)
            {
                attribs.Add("disabled", "disabled");
            }
            return attribs;
        }
        #endregion

        /// <summary>
        /// Each button name is checked in turn; unknown names do nothing.
        /// </summary>
        public async Task BottomButtonClicked(string name)
        {
            if (name == "Delete")
            {
                if (string.IsNullOrWhiteSpace(_selected_user.Username) == false)
                {
                    if (_selected_user.DefaultUser == false)
                    {
                        // The callback acts only on "Ok"; any other choice closes without changes.
                        // The default user never reaches this dialog.
                        await Dialogs.Show("Confirm", $"Delete : {_selected_user.Username}", null, NavigationUI.FixedNavigationUI.DialogButtons.OkCancel, new Action<string>(async d =>
                        {
                            string error_message = string.Empty;
                            if (d == "Ok")
                            {
                                bool success = false;
                                await Dialogs.ShowActionPending("Please wait...", dialog_pending.Content);
                                success = await SGRemoteCalls.RemoveUser(Connection!, _selected_user.Username);
                                if (success == true)
                                {
                                    error_message = $"User deleted successfully";
                                }
                                else
                                {
                                    error_message = $"Failed to deleted user.";
                                }
                                await Dialogs.CloseActionPending();
                                await Dialogs.Show("User Manager", error_message);
                                // _users still holds the list from before the deletion. If its
                                // first entry was the deleted user, the lookup misses and
                                // _RefreshUsers falls back to the first remaining user.
                                await _RefreshUsers(success ? _users[0].Username : _selected_user.Username);
                                StateHasChanged();
                            }
                        }), true);
                    }
                    else
                    {
                        await Dialogs.Show("User Manager", "Cannot delete default user, set another user as the default.");
                    }
                }
            }
            if (name == "Save")
            {
                string error_message = string.Empty;

                if (string.IsNullOrWhiteSpace(_selected_user.Username) == false)
                {
                    // The password must be non-empty and equal the confirmation; an empty password
                    // also gets the mismatch message.
                    if (string.IsNullOrEmpty(_selected_user.Password) == false && _selected_user.Password == _password2)
                    {
                        // Administrators are forced to every authority and every camera, but only
                        // existing camera entries are switched on, so an empty list stays empty.
                        if (_selected_user.AuthorityLevel == (int)UserLevel.Administrator)
                        {
                            _selected_user.Authorization = (int)UserAuthority.All;
                            _selected_user.CameraAccess = _selected_user.CameraAccess.Select(c => new KeyValuePair<int, bool>(c.Key, true)).ToList();
                        }
                        // An empty original name means the working copy never came from the
                        // server.
                        if (string.IsNullOrEmpty(_original_username) == true) //this is a new user entry
                        {
                            if (await SGRemoteCalls.AddUser(Connection!, _selected_user) == true)
                            {
                                error_message = $"User {_selected_user.Username} added";
                            }
                            else
                            {
                                error_message = $"Failed to add user {_selected_user.Username}";
                            }
                        }
                        else
                        {

                            // Keyed by the original name, so a username changed in the form
                            // renames the stored user rather than adding one.
                            if (await SGRemoteCalls.UpdateUser(Connection!, _original_username, _selected_user) == true)
                            {
                                error_message = $"User {_selected_user.Username} updated successfully";
                            }
                            else
                            {
                                error_message = $"Failed to updated user {_selected_user.Username}";
                            }
                        }
                        await Dialogs.Show("User Manager", error_message);
                        // Refreshes by the new name so the saved user stays selected.
                        await _RefreshUsers(_selected_user.Username);
                        StateHasChanged();
                    }
                    else
                    {
                        error_message = "Passwords do not match";
                        await Dialogs.Show("User Manager", error_message);
                    }
                }
                else
                {
                    error_message = "Please enter a username";
                    await Dialogs.Show("User Manager", error_message);
                }
            }
            if (name == "Exit")
            {

                // Either callback, or both, may be set; the synchronous one runs first.
                if (ExitRequestCallback != null)
                {
                    ExitRequestCallback();
                }

                if (ExitRequestAsyncCallback != null)
                {
                    await ExitRequestAsyncCallback();
                }
            }
        }
    }
}
