/*
 * Runs the /login page, which handles sign-in, sign-out, account creation with an emailed code,
 * password reset and account deletion, all driven by one flag-valued state field. BuildRenderTree
 * reads _dialog_state and the stored user ID to pick which inputs and buttons to draw. Each
 * in-page button calls OnButtonClick with a string key; OnButtonClick awaits any LoginManager
 * call, sets the title, message texts and next state, and then calls StateHasChanged to redraw.
 * Text boxes write _username, _password, _password2 and _code_entered through onchange binders, so
 * the handlers read whatever value was last committed. OnAfterRenderAsync loads the remember-me
 * setting on first render and rebuilds the bottom navigation bar after every render, and that
 * bar's callbacks also switch the state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SGAzure;
using SafeGuardWebApp;
using SafeGuard.Core.Utilities.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using NavigationUI;

namespace SafeGuardWebApp.Pages.Login
{
    /// <summary>
    /// Makes the component reachable at /login; it takes no parameters, so all of its state lives
    /// in the private fields below and starts fresh each time the page is created.
    /// </summary>
    [Route("/login")]
    public class LoginDialog : ComponentBase
	{
        /// <summary>
        /// Shows the confirmation box before an account is deleted; the pressed button comes back
        /// through dialog_buttonclick.
        /// </summary>
        [Inject] private IDialogHelper SGDialog { get; set; }
        [Inject] private ILogger Logger { get; set; }
        [Inject] private RemoteCalls SGRemoteCalls { get; set; }
        /// <summary>
        /// Holds the live user ID and name and loads and saves app settings; whether the stored
        /// user ID is empty decides between the login forms and the logged-in view, both here and
        /// in the bottom bar.
        /// </summary>
        [Inject] private ISafeGuardConfiguration SGConfig { get; set; }
        /// <summary>
        /// Used to leave for the site list after login or Cancel, and to get this page's name for
        /// the navigation bar.
        /// </summary>
        [Inject] private PageManager SGPageManager { get; set; }
        [Inject] private JavascriptHelper JSHelper { get; set; }
        /// <summary>
        /// Owns the fixed bottom bar, which this page clears and refills after each render.
        /// </summary>
        [Inject] private FixedNavigationUI NavUI { get; set; }
        private List<FixedNavigationUI.FixedNavigationSelectionButton>? buttons = new List<FixedNavigationUI.FixedNavigationSelectionButton>();

        // The dialog state helps the dialog recognize which box is being displayed
        [Flags]
        enum LoginDialogState
        {
            /// <summary>
            /// Each value is its own bit, so a form state can be combined with Error or Message;
            /// for example Login | Message is 1 + 32 = 33, and the render code tests each bit with
            /// HasFlag. None is never tested, and it could not be, because HasFlag with a zero flag
            /// is true for any value.
            /// </summary>
            None = 0,
            Login = 1,
            ForgotPassword = 2,
            SendVerification = 4,
            CreateAccount = 8,
            /// <summary>
            /// Error and Message are overlay bits: they add the red ERROR line or the green Alert
            /// line above whatever form bit is also set, and the handlers always pair them with one
            /// form bit.
            /// </summary>
            Error = 16,
            Message = 32,
            /// <summary>
            /// Set once a forgot-password code has been sent; it draws the same code entry as
            /// SendVerification, but its Verify button sends "verifyforgot" instead of "verify".
            /// </summary>
            SendVerificationForgot = 64,
            /// <summary>
            /// Password entry after a reset code was accepted; it reuses the create-account rows,
            /// and its Reset button runs the same "verify" path as account creation.
            /// </summary>
            CreateAccountPasswordReset = 128,
            /// <summary>
            /// Shows a red title and keeps the forms visible even when a user ID is stored, so a
            /// signed-in user can re-enter the password to confirm deletion.
            /// </summary>
            DeleteAccount = 256
        };
        /// <summary>
        /// Heading text; each handler sets it together with the state, and the initial value
        /// matches the initial Login state.
        /// </summary>
        string _title = "Login";
        string _username = string.Empty;
        string _password = string.Empty;
        /// <summary>
        /// The re-entered password, compared with _password before a code is sent and again before
        /// an account is created or a password reset.
        /// </summary>
        string _password2 = string.Empty;
        /// <summary>
        /// Drawn only while the Error bit is set, so an old text stays in the field until a handler
        /// writes a new one.
        /// </summary>
        string _error_message = string.Empty;
        string _green_message = string.Empty; // message to display in green

        /// <summary>
        /// Filled from the string returned by a successful send; both _VerifyCode and
        /// _ValidateNewAccount receive it as the expected code.
        /// </summary>
        string _verification_code = ""; // to send to user via email
        string _code_entered = "";

        /// <summary>
        /// Starts at Login and is set to Login again on first render, so a fresh visit always opens
        /// on the login form.
        /// </summary>
        LoginDialogState _dialog_state = LoginDialogState.Login;
        /// <summary>
        /// Mirrors the saved RememberLogin setting; when true, a successful login also stashes the
        /// user key and name.
        /// </summary>
        bool _remember_me;

        /// <summary>
        /// Draws the page from _dialog_state and the stored user ID and runs on each
        /// StateHasChanged. The integer in each builder call is the sequence number the renderer
        /// uses to match elements between renders, so every position keeps its own fixed, unique
        /// number.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "page");
            __builder.AddAttribute(2, "style", "max-width:600px;margin: 0px auto;");
            // The delete state draws the heading in red; every other state uses the plain heading.
            if (_dialog_state.HasFlag(LoginDialogState.DeleteAccount))
            {
                __builder.OpenElement(3, "h3");
                __builder.AddAttribute(4, "style", "color:red");
                __builder.AddContent(5, _title);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(6, "h3");
                __builder.AddContent(7, _title);
                __builder.CloseElement();
            }

            __builder.AddMarkupContent(8, "<p></p>");
            // The forms appear when no user ID is stored or while deleting; otherwise only the
            // stored name and a Logout button are shown.
            if (string.IsNullOrEmpty(SGConfig.GetUserID()) || _dialog_state.HasFlag(LoginDialogState.DeleteAccount))
            {
                // The error text is set as the placeholder of a read-only input, so it looks like
                // a filled field but cannot be edited.
                if (_dialog_state.HasFlag(LoginDialogState.Error))
                {
                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "class", "input-group mb-3");
                    __builder.AddMarkupContent(11, @"<span class=""input-group-text"" id=""inputGroup-sizing-default"" style=""color:red;font-weight:bold"">ERROR</span>
                ");
                    __builder.OpenElement(12, "input");
                    __builder.AddAttribute(13, "type", "text");
                    __builder.AddAttribute(14, "class", "form-control");
                    __builder.AddAttribute(15, "aria-label", "The Error Message");
                    __builder.AddAttribute(16, "placeholder", _error_message);
                    __builder.AddAttribute(17, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(18, "readonly");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                if (_dialog_state.HasFlag(LoginDialogState.Message))
                {
                    __builder.OpenElement(19, "div");
                    __builder.AddAttribute(20, "class", "input-group mb-3");
                    __builder.AddMarkupContent(21, @"<span class=""input-group-text"" id=""inputGroup-sizing-default"" style=""color:green;font-weight:bold"">Alert</span>
                ");
                    __builder.OpenElement(22, "input");
                    __builder.AddAttribute(23, "type", "text");
                    __builder.AddAttribute(24, "class", "form-control");
                    __builder.AddAttribute(25, "aria-label", "The Error Message");
                    __builder.AddAttribute(26, "placeholder", _green_message);
                    __builder.AddAttribute(27, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(28, "readonly");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The address row is drawn in every form state; only its read-only flag changes.
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "input-group mb-3");
                __builder.OpenElement(31, "span");
                __builder.AddAttribute(32, "class", "input-group-text");
                __builder.AddAttribute(33, "id", "inputGroup-sizing-default");
                // ConditionalAttributes gives every label a 150px width, so the inputs in the
                // different rows line up.
                __builder.AddMultipleAttributes(34, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>(ConditionalAttributes()));
                __builder.AddContent(35, "eMail");
                __builder.CloseElement();
                // In the code-entry, reset and delete states the address box is read-only, keeping
                // the address a code was sent to, or the account being deleted, fixed for the rest
                // of that flow.
                if (_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset) || _dialog_state.HasFlag(LoginDialogState.SendVerification) || _dialog_state.HasFlag(LoginDialogState.SendVerificationForgot) || _dialog_state.HasFlag(LoginDialogState.DeleteAccount))
                {
                    __builder.OpenElement(36, "input");
                    __builder.AddAttribute(37, "type", "text");
                    __builder.AddAttribute(38, "class", "form-control");
                    __builder.AddAttribute(39, "aria-label", "Sizing example input");
                    __builder.AddAttribute(40, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(41, "readonly");
                    __builder.AddAttribute(42, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_username));
                    // The binder writes _username on the change event, which fires when the box
                    // loses focus or Enter is pressed, not on each key.
                    __builder.AddAttribute(43, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _username = __value, _username));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(44, "input");
                    __builder.AddAttribute(45, "type", "text");
                    __builder.AddAttribute(46, "class", "form-control");
                    __builder.AddAttribute(47, "aria-label", "Sizing example input");
                    __builder.AddAttribute(48, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(49, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_username));
                    __builder.AddAttribute(50, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _username = __value, _username));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                // The password row appears for login, both new-password states and delete, the
                // states whose actions send a password.
                if (_dialog_state.HasFlag(LoginDialogState.Login) || _dialog_state.HasFlag(LoginDialogState.CreateAccount) || _dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset) || _dialog_state.HasFlag(LoginDialogState.DeleteAccount))
                {
                    __builder.OpenElement(51, "div");
                    __builder.AddAttribute(52, "class", "input-group mb-3");
                    __builder.OpenElement(53, "span");
                    __builder.AddAttribute(54, "class", "input-group-text");
                    __builder.AddAttribute(55, "id", "inputGroup-sizing-default");
                    __builder.AddMultipleAttributes(56, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>(ConditionalAttributes()));
                    __builder.AddContent(57, "Password");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(58, "\r\n                ");
                    __builder.OpenElement(59, "input");
                    __builder.AddAttribute(60, "type", "password");
                    __builder.AddAttribute(61, "class", "form-control");
                    __builder.AddAttribute(62, "aria-label", "Sizing example input");
                    __builder.AddAttribute(63, "placeholder", "Min. 6 characters");
                    __builder.AddAttribute(64, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(65, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_password));
                    __builder.AddAttribute(66, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _password = __value, _password));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // The second password row appears only when a new password is being chosen.
                if (_dialog_state.HasFlag(LoginDialogState.CreateAccount) || _dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                {
                    __builder.OpenElement(67, "div");
                    __builder.AddAttribute(68, "class", "input-group mb-3");
                    __builder.OpenElement(69, "span");
                    __builder.AddAttribute(70, "class", "input-group-text");
                    __builder.AddAttribute(71, "id", "inputGroup-sizing-default");
                    __builder.AddMultipleAttributes(72, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>(ConditionalAttributes()));
                    __builder.AddContent(73, "Re-enter Password");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(74, "\r\n                ");
                    __builder.OpenElement(75, "input");
                    __builder.AddAttribute(76, "type", "password");
                    __builder.AddAttribute(77, "class", "form-control");
                    __builder.AddAttribute(78, "aria-label", "Sizing example input");
                    __builder.AddAttribute(79, "placeholder", "Min. 6 characters");
                    __builder.AddAttribute(80, "aria-describedby", "inputGroup-sizing-default");
                    __builder.AddAttribute(81, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_password2));
                    __builder.AddAttribute(82, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _password2 = __value, _password2));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Login state: a Forgot Password button and a Login button, then the remember-me
                // checkbox.
                if (_dialog_state.HasFlag(LoginDialogState.Login))
                {
                    __builder.OpenElement(83, "div");
                    __builder.AddAttribute(84, "class", "input-group");
                    __builder.OpenElement(85, "button");
                    __builder.AddAttribute(86, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(87, "type", "button");
                    __builder.AddAttribute(88, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("forgotpassword")));
                    __builder.AddContent(89, "Forgot Password");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(90, "\r\n                    <input type=\"text\" class=\"form-control\" readonly aria-label=\"spacer\">\r\n                    ");
                    __builder.OpenElement(91, "button");
                    __builder.AddAttribute(92, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(93, "type", "button");
                    __builder.AddAttribute(94, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("giveaccess")));
                    __builder.AddContent(95, "Login");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(96, "\r\n            <br>\r\n            ");
                    __builder.OpenElement(97, "div");
                    __builder.AddAttribute(98, "class", "input-group mb-3");
                    __builder.OpenElement(99, "div");
                    __builder.AddAttribute(100, "class", "input-group-text");
                    __builder.OpenElement(101, "input");
                    // The checked value only flows from _remember_me to the box; user changes come
                    // back through CheckBoxChanged, which also saves them.
                    __builder.AddAttribute(102, "checked", _remember_me);
                    __builder.AddAttribute(103, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => CheckBoxChanged(e)));
                    __builder.AddAttribute(104, "class", "form-check-input mt-0");
                    __builder.AddAttribute(105, "type", "checkbox");
                    __builder.AddAttribute(106, "aria-label", "Checkbox for following text input");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(107, "\r\n                <input readonly type=\"text\" value=\"Remember Me\" class=\"form-control\" aria-label=\"Text input with checkbox\">");
                    __builder.CloseElement();
                }

                // Delete state: back to login, or "giveaccessdelete", which checks the password
                // before asking for confirmation.
                if (_dialog_state.HasFlag(LoginDialogState.DeleteAccount))
                {
                    __builder.OpenElement(108, "div");
                    __builder.AddAttribute(109, "class", "input-group");
                    __builder.OpenElement(110, "button");
                    __builder.AddAttribute(111, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(112, "type", "button");
                    __builder.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("login")));
                    __builder.AddContent(114, "Back To Login");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(115, "\r\n\r\n                <input type=\"text\" class=\"form-control\" readonly aria-label=\"spacer\">\r\n                ");
                    __builder.OpenElement(116, "button");
                    __builder.AddAttribute(117, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(118, "type", "button");
                    __builder.AddAttribute(119, "style", "color:red");
                    __builder.AddAttribute(120, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("giveaccessdelete")));
                    __builder.AddContent(121, "Delete Account");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Forgot-password state: "send" mails a code to the typed address without asking
                // for a password.
                if (_dialog_state.HasFlag(LoginDialogState.ForgotPassword))
                {
                    __builder.OpenElement(122, "div");
                    __builder.AddAttribute(123, "class", "input-group");
                    __builder.OpenElement(124, "button");
                    __builder.AddAttribute(125, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(126, "type", "button");
                    __builder.AddAttribute(127, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("login")));
                    __builder.AddContent(128, "Back To Login");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(129, "\r\n                <input type=\"text\" class=\"form-control\" placeholder=\"Send Verification eMail\" readonly aria-label=\"spacer\">\r\n                ");
                    __builder.OpenElement(130, "button");
                    __builder.AddAttribute(131, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(132, "type", "button");
                    __builder.AddAttribute(133, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("send")));
                    __builder.AddContent(134, "Send Code");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Code-entry row shared by the new-account and forgot-password flows; the Verify
                // key is chosen from the state.
                if (_dialog_state.HasFlag(LoginDialogState.SendVerification) || _dialog_state.HasFlag(LoginDialogState.SendVerificationForgot))
                {
                    __builder.OpenElement(135, "div");
                    __builder.AddAttribute(136, "class", "input-group");
                    __builder.OpenElement(137, "input");
                    __builder.AddAttribute(138, "type", "text");
                    __builder.AddAttribute(139, "class", "form-control");
                    __builder.AddAttribute(140, "placeholder", "Enter code here");
                    __builder.AddAttribute(141, "aria-label", "spacer");
                    __builder.AddAttribute(142, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_code_entered));
                    __builder.AddAttribute(143, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _code_entered = __value, _code_entered));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(144, "\r\n                ");
                    __builder.OpenElement(145, "button");
                    __builder.AddAttribute(146, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(147, "type", "button");
                    __builder.AddAttribute(148, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("resend")));
                    __builder.AddContent(149, "Re-Send Code");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(150, "\r\n                ");
                    __builder.OpenElement(151, "button");
                    __builder.AddAttribute(152, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(153, "type", "button");
                    // The ternary is evaluated at click time, so it uses the state at that moment:
                    // "verifyforgot" while SendVerificationForgot is set, otherwise "verify".
                    __builder.AddAttribute(154, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick(_dialog_state.HasFlag(LoginDialogState.SendVerificationForgot) ? "verifyforgot" : "verify")));
                    __builder.AddContent(155, "Verify");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(156, "\r\n            <br>\r\n            ");
                    __builder.OpenElement(157, "div");
                    __builder.AddAttribute(158, "class", "input-group");
                    __builder.OpenElement(159, "button");
                    __builder.AddAttribute(160, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(161, "type", "button");
                    __builder.AddAttribute(162, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("login")));
                    __builder.AddContent(163, "Back To Login");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(164, "\r\n                <input type=\"text\" class=\"form-control\" readonly aria-label=\"backspacer\">");
                    __builder.CloseElement();
                }
                // Create and reset states share a Back button and one action button, whose label
                // and key depend on the reset bit.
                if (_dialog_state.HasFlag(LoginDialogState.CreateAccount) || _dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                {
                    __builder.OpenElement(165, "div");
                    __builder.AddAttribute(166, "class", "input-group");
                    __builder.OpenElement(167, "button");
                    __builder.AddAttribute(168, "class", "btn btn-outline-secondary");
                    __builder.AddAttribute(169, "type", "button");
                    __builder.AddAttribute(170, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("login")));
                    __builder.AddContent(171, "Back To Login");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(172, "\r\n            <input type=\"text\" class=\"form-control\" readonly aria-label=\"spacer\">");
                    // In the reset state the button sends "verify", so a reset goes through the
                    // same password match and _ValidateNewAccount call as a new account.
                    if (_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                    {
                        __builder.OpenElement(173, "button");
                        __builder.AddAttribute(174, "class", "btn btn-outline-secondary");
                        __builder.AddAttribute(175, "type", "button");
                        __builder.AddAttribute(176, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("verify")));
                        __builder.AddContent(177, "Reset");
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(178, "button");
                        __builder.AddAttribute(179, "class", "btn btn-outline-secondary");
                        __builder.AddAttribute(180, "type", "button");
                        __builder.AddAttribute(181, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("createaccount")));
                        __builder.AddContent(182, "Create Account");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // The hint below the form appears in the Login state only.
                if (_dialog_state.HasFlag(LoginDialogState.Login))
                {
                    __builder.AddMarkupContent(183, @"<p>
                An account is only required if you wish to share your sites between devices
            </p>");
                }
            }
            else
            {
                // Logged-in view; the name heading is skipped when no name is stored, but Logout
                // is always offered.
                if (!string.IsNullOrEmpty(SGConfig.GetUserName()))
                {
                    __builder.OpenElement(184, "h4");
                    __builder.AddContent(185, SGConfig.GetUserName());
                    __builder.CloseElement();
                }
                __builder.OpenElement(186, "div");
                __builder.AddAttribute(187, "class", "input-group");
                __builder.AddMarkupContent(188, "<input type=\"text\" class=\"form-control\" placeholder=\"Logged In\" readonly aria-label=\"spacer\">\r\n        ");
                __builder.OpenElement(189, "button");
                __builder.AddAttribute(190, "class", "btn btn-outline-secondary");
                __builder.AddAttribute(191, "type", "button");
                __builder.AddAttribute(192, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnButtonClick("logout")));
                __builder.AddContent(193, "Logout");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(194, "\r\n");
            __builder.AddMarkupContent(195, @"<div><p>&nbsp;</p>
    <p>&nbsp;</p></div>");
        }

        /// <summary>
        /// Reads the checkbox value, loads the app settings, sets RememberLogin and saves them
        /// back, so the choice holds for later visits and is read again in OnAfterRenderAsync.
        /// </summary>
        private async void CheckBoxChanged(ChangeEventArgs e)
        {
            // For a checkbox the change event carries a boolean, which this cast relies on.
            _remember_me = (bool)e.Value;
            var config = await SGConfig.LoadAppSettings();
            config.RememberLogin = _remember_me;
            await SGConfig.SaveAppSettings(config);
        }

        /// <summary>
        /// Returns a new one-entry dictionary on each call; it is spread onto every label span as
        /// extra attributes.
        /// </summary>
        public Dictionary<string, object> ConditionalAttributes()
        {
            return new Dictionary<string, object>() { { "style", "width:150px" } };
        }

        /// <summary>
        /// Called on most transitions so that a typed password is not carried into another form or
        /// kept after a login attempt.
        /// </summary>
        private void _ClearPassword()
        {
            _password = string.Empty;
            _password2 = string.Empty;
        }
        /// <summary>
        /// Single dispatcher for every in-page button, keyed by string. Each case awaits any remote
        /// call first, then sets the title, message text and _dialog_state, and the StateHasChanged
        /// at the end redraws. A key with no case skips straight to that redraw without changing
        /// anything.
        /// </summary>
        private async void OnButtonClick(string name)
        {
            switch (name)
            {
                // Logout clears the stashed ID and then the live one; once the live ID is empty
                // the render shows the login form again and the bar offers New Account.
                case "logout":
                    _ClearPassword();
                    await SGConfig.StashUserID(string.Empty, string.Empty);

                    _dialog_state = LoginDialogState.Login;
                    SGConfig.SetUserID(string.Empty, string.Empty);
                    break;
                case "login":
                    _title = "Login";
                    _dialog_state = LoginDialogState.Login;
                    _ClearPassword();
                    break;
                case "forgotpassword":
                    _ClearPassword();
                    _title = "Change Password";
                    _dialog_state = LoginDialogState.ForgotPassword;
                    break;
                // Handles both the Verify button during account creation and the Reset button; a
                // password mismatch builds a failure tuple directly, without calling
                // _ValidateNewAccount.
                case "verify":
                    _title = "eMail Verification";
                    // In SendVerification state the password rows are hidden, so this compares the
                    // values still held from the create form; for example "abc123" and "abc124"
                    // give (false, "Passwords do not match.").
                    var resultd = _password == _password2 ? await _ValidateNewAccount(_GetUsernameFromUI(), _password, _verification_code, _code_entered) : (false, "Passwords do not match.");
                    if (resultd.Item1)
                    {
                        _code_entered = string.Empty;
                        _ClearPassword();

                        _title = "Login";
                        _green_message = "Account created, please login.";
                        // The reset bit is read before the state is replaced, which is what lets
                        // the success message differ for a reset.
                        if (_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                            _green_message = "Password reset, please login.";
                        _dialog_state = LoginDialogState.Login | LoginDialogState.Message;
                    }
                    else if (_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                    {
                        _title = "Reset Password";
                        _error_message = resultd.Item2;
                        _dialog_state = LoginDialogState.CreateAccountPasswordReset | LoginDialogState.Error;
                    }
                    else
                    {
                        _code_entered = string.Empty;
                        _error_message = resultd.Item2;
                        _dialog_state = LoginDialogState.SendVerification | LoginDialogState.Error;
                    }
                    break;
                // Passwords are cleared first; the code is compared here, and on a match
                // ResetEmailAsync is awaited for the lowercased address before the new-password
                // form opens.
                case "verifyforgot":
                    _ClearPassword();
                    if (_VerifyCode(_verification_code, _code_entered))
                    {
                        await LoginManager.ResetEmailAsync(_GetUsernameFromUI());
                        _title = "Reset Password";
                        _dialog_state = LoginDialogState.CreateAccountPasswordReset;
                    }
                    else
                    {
                        _code_entered = string.Empty;
                        _error_message = "Invalid Code";
                        // A wrong code keeps the forgot-password code entry, so Verify still sends
                        // "verifyforgot".
                        _dialog_state = LoginDialogState.Error | LoginDialogState.SendVerificationForgot;
                    }
                    break;
                // Three keys share one path. The title is "Create New Account" for
                // "createaccount", "eMail verification" for "send" or "resend", and "Reset
                // Password" overrides both in the reset state.
                case "resend":
                case "createaccount":
                case "send":
                    _title = "Create New Account";
                    if (name == "send" || name == "resend")
                        _title = "eMail verification";
                    if (_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                        _title = "Reset Password";
                    // The entered code is kept only in the reset state; otherwise a send starts
                    // with an empty code box.
                    if (!_dialog_state.HasFlag(LoginDialogState.CreateAccountPasswordReset))
                        _code_entered = string.Empty;

                    var result = (false, "");
                    // Forgot-password flows send by address alone; account creation also checks
                    // the two passwords before sending.
                    if (_dialog_state.HasFlag(LoginDialogState.ForgotPassword) || _dialog_state.HasFlag(LoginDialogState.SendVerificationForgot))
                        result = await _SendVerification(_GetUsernameFromUI());
                    else
                        result = await _SendVerification(_GetUsernameFromUI(), _password, _password2);

                    if (result.Item1)
                    {
                        // The string returned by a successful send becomes the expected code for
                        // the next Verify.
                        _verification_code = result.Item2;
                        _green_message = "Code sent, check your email.";
                        // "hh:mm tt" gives a 12-hour time with an AM/PM marker, for example 03:07
                        // PM, so repeated resends show distinct messages.
                        if (name == "resend")
                            _green_message = "Code send again, " + DateTime.Now.ToString("hh:mm tt");
                        // From ForgotPassword (2) a success gives SendVerificationForgot | Message
                        // = 64 + 32 = 96; from CreateAccount (8) it gives SendVerification |
                        // Message = 4 + 32 = 36.
                        _dialog_state = (_dialog_state.HasFlag(LoginDialogState.ForgotPassword) || _dialog_state.HasFlag(LoginDialogState.SendVerificationForgot) ? LoginDialogState.SendVerificationForgot : LoginDialogState.SendVerification) | LoginDialogState.Message;
                    }
                    else
                    {
                        // The same fixed text is shown for every send failure, whatever reason
                        // _SendVerification returned.
                        _error_message = "Email or password invalid.";
                        // A failed forgot-password send drops back to Login, any other failed send
                        // to CreateAccount, and Error is added to either.
                        _dialog_state = (_dialog_state.HasFlag(LoginDialogState.ForgotPassword)|| _dialog_state.HasFlag(LoginDialogState.SendVerificationForgot))  ? LoginDialogState.Login : LoginDialogState.CreateAccount;
                        _dialog_state |= LoginDialogState.Error;
                    }
                    break;
                case "giveaccessdelete":
                case "giveaccess":
                    // Both keys authorize with the lowercased address and the typed password; the
                    // password is cleared right after, whatever the result.
                    var _result = await LoginManager.AuthorizeAsync(_GetUsernameFromUI(), _password);
                    _ClearPassword();
                    if (_result.IsAuthorized)
                    {
                        if (name == "giveaccess")
                        {
                            // SetUserID sets the live session. StashUserID then stores either the
                            // key and name or empty values, so an unchecked box also wipes an
                            // earlier stash.
                            SGConfig.SetUserID(_result.UserKey, _GetUsernameFromUI());
                            if (_remember_me)
                                await SGConfig.StashUserID(_result.UserKey, _GetUsernameFromUI());
                            else
                                await SGConfig.StashUserID(string.Empty, string.Empty);
                            
                            SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                        }
                        else
                        {
                            // No deletion happens here: the dialog hands the pressed button's name
                            // to dialog_buttonclick, which performs it.
                            await SGDialog.Show("Confirm Account Delete", _GetUsernameFromUI(), null, FixedNavigationUI.DialogButtons.OK | FixedNavigationUI.DialogButtons.Cancel, dialog_buttonclick, false, true);
                        }
                    }
                    else
                    {
                        _error_message = _result.Message;
                        // A failed check keeps the user on the form they came from, the delete
                        // form or the login form, with the returned message.
                        _dialog_state = (name == "giveaccessdelete" ? LoginDialogState.DeleteAccount : LoginDialogState.Login) | LoginDialogState.Error;
                    }
                    break;
            }
            // Runs after every key, including the login that has already asked to navigate away.
            StateHasChanged();
        }

        /// <summary>
        /// Lowercases the typed address so differently cased entries reach the same account, for
        /// example "Ab" becomes "ab"; an empty value is returned as is, which also avoids calling
        /// ToLower on null.
        /// </summary>
        private string _GetUsernameFromUI()
        {
            if (string.IsNullOrEmpty(_username))
                return _username;
            return _username.ToLower();
        }
        /// <summary>
        /// Acts only on "Ok"; any other button name leaves the delete form unchanged. On success it
        /// clears the stashed and live IDs and the address, then returns to login with a green
        /// message; on failure it stays on the delete form with an error. It calls StateHasChanged
        /// itself to redraw.
        /// </summary>
        private async void dialog_buttonclick(string name)
        {
            if (name == "Ok")
            {
                if(await LoginManager.DeleteAsync(_GetUsernameFromUI()))
                {
                    await SGConfig.StashUserID(string.Empty, string.Empty);
                    SGConfig.SetUserID(string.Empty, string.Empty);
                    _title = "Login";
                    _green_message = "Account Deleted";
                    _username = string.Empty;
                    _dialog_state = LoginDialogState.Login | LoginDialogState.Message;
                }
                else
                {
                    _error_message = "Failed to delete account";
                    _dialog_state = LoginDialogState.Error | LoginDialogState.DeleteAccount;
                }
                StateHasChanged();
            }
        }
        /// <summary>
        /// True only when both codes are non-empty and equal by exact, case-sensitive comparison;
        /// two empty strings fail, so leaving the box blank never matches a code that was never
        /// sent.
        /// </summary>
        private bool _VerifyCode(string validation_code, string user_submitted_code)
        {
            return !string.IsNullOrEmpty(validation_code) && 
                !string.IsNullOrEmpty(user_submitted_code) && 
                validation_code.Equals(user_submitted_code);
        }
        /// <summary>
        /// Runs the credential's own Validate first, which may write a reason into result; only if
        /// that passes is AddNewAsync called with both codes, and an empty returned string counts
        /// as success. The tuple is (success, message), with the message empty on success.
        /// </summary>
        private async Task<(bool, string)> _ValidateNewAccount(string email, string password, string verification_code, string user_submitted_code)
        {
            var cred = new LoginManager.LoginCredential();
            cred.EmailAddress = email;
            cred.Password = password;

            string result = string.Empty;
            bool valid = cred.Validate(ref result);
            if (valid)
            {
                result = await LoginManager.AddNewAsync(cred, verification_code, user_submitted_code);
                valid = string.IsNullOrEmpty(result);
            }
            return (valid, result);
        }

        /// <summary>
        /// Requires both passwords non-blank, the first at least 6 characters and equal to the
        /// second, before sending; "abcde"/"abcde" fails on length and "abcdef"/"abcdeF" fails on
        /// Equals.
        /// </summary>
        private async Task<(bool, string)> _SendVerification(string email, string password1, string password2)
        {
            (bool, string) result = (true,"");

            if (!string.IsNullOrWhiteSpace(password1) && !string.IsNullOrWhiteSpace(password2) && password1.Length >= 6 && password1.Equals(password2))
                result = await _SendVerification(email);
            else
                result = (false, "Invalid Password");
            return result;
        }
        /// <summary>
        /// Checks the address format with IsValidEmail and then sends. A non-empty returned string
        /// counts as success and is passed back as Item2, which OnButtonClick stores as the
        /// expected code.
        /// </summary>
        private async Task<(bool, string)> _SendVerification(string email)
        {
            (bool, string) result = (true, "");
            if (LoginManager.LoginCredential.IsValidEmail(email))
            {
                string subject = await LoginManager.SendVerificationEmailAsync(email);
                var worked = !string.IsNullOrEmpty(subject);
                result = (worked, worked ? subject : "Failed To Send Code");
            }
            else
                result = (false, "eMail Invalid");
            return result;
        }

        /// <summary>
        /// On first render it tells the nav UI the page is rendering, reads RememberLogin, resets
        /// the state to Login and redraws; that redraw brings another call here with firstRender
        /// false. The bottom bar is rebuilt after every render, so it follows changes in the stored
        /// user ID.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                NavUI.NotifyPageRendering(SGPageManager.PageName(PageManager.AppPages.Login), false);
                var config = await SGConfig.LoadAppSettings();
                _remember_me = config.RememberLogin;

                _dialog_state = LoginDialogState.Login;
                StateHasChanged();
            }

            _DrawBottomBarButtons();
        }

        /// <summary>
        /// Clears the bar and builds a new button list: Cancel always, then New Account or Delete
        /// Account, chosen by two checks that test opposite conditions on the stored user ID. The
        /// callbacks capture this component and change its fields directly, then redraw.
        /// </summary>
        private void _DrawBottomBarButtons()
        {
            NavUI.ClearBottomBar();
            FixedNavigationUI.UpdateNavigationBottomBarEventArgs bottombar = new FixedNavigationUI.UpdateNavigationBottomBarEventArgs();
            FixedNavigationUI.FixedNavigationSelectionButton btn = new FixedNavigationUI.FixedNavigationSelectionButton("Cancel", null, null,null,true);
            btn.ClosesDialog = false;
            btn.ButtonVariant = "success";
            // Cancel leaves for the site list without touching any login state.
            btn.Callback = new Action<string>((string text) =>
            {
                SGPageManager.NavigateTo(PageManager.AppPages.SiteList);
                
            });
            bottombar.SelectionButtons.Add(btn);
            if (string.IsNullOrEmpty(SGConfig.GetUserID()))
            {
                btn = new FixedNavigationUI.FixedNavigationSelectionButton("New Account", null, null, null, true);
                btn.ClosesDialog = false;
                btn.ButtonVariant = "success";
                // New Account only switches the form and title; fields are not cleared, so an
                // address already typed stays in the box.
                btn.Callback = new Action<string>((string text) =>
                {
                    _title = "Create New Account";
                    _dialog_state = LoginDialogState.CreateAccount;
                    StateHasChanged();
                });
                bottombar.SelectionButtons.Add(btn);
            }
            if (!string.IsNullOrEmpty(SGConfig.GetUserID()))
            {
                btn = new FixedNavigationUI.FixedNavigationSelectionButton("Delete Account", null, null, null, true);
                btn.ClosesDialog = false;
                btn.ButtonVariant = "danger";
                // Delete Account fills in the stored name, which is read-only in this state, and
                // clears the password so it must be typed again; with no stored name it shows an
                // error and puts ERROR in the address box.
                btn.Callback = new Action<string>((string text) =>
                {
                    _title = "Delete Account";
                    _username = SGConfig.GetUserName();
                    _password = string.Empty;
                    if (string.IsNullOrEmpty(_username))
                    {
                        _username = "ERROR";
                        _error_message = "Username Not Found";
                        _dialog_state = LoginDialogState.Error | LoginDialogState.DeleteAccount;
                    }
                    else
                        _dialog_state = LoginDialogState.DeleteAccount;
                    StateHasChanged();
                });
                bottombar.SelectionButtons.Add(btn);
            }


            
            // Hands the finished bar to the nav UI under this page's name.
            NavUI.UpdateBottomBar(SGPageManager.PageName(PageManager.AppPages.Login), bottombar);
        }
    }
}
